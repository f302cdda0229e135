/*
 * Runs the object exercise (project 1) with the right hand as main, hands at 100 scale and a
 * chosen minigame. The tests move scene objects and reported hands directly, then check what the
 * frame loop does with them: rebuilding the minigame, mirroring, respawning, snapping, buzzers and
 * grabbing. The last test calls several small components directly inside a running scene. Objects
 * are looked up by name, so the tests rest on the names shown here.
 */
using System.Linq;
using Solvira.Device.Leap;
using Solvira.PatientManager;
using UnityEngine;
using Xunit;

/// <summary>The object exercise and the small components, run through the scene and the frame loop.</summary>
public class ObjectJobTests
{
    /// <summary>
    /// Space is pressed before the two frames, so the mirror state is already applied when the
    /// scene is returned.
    /// </summary>
    private static Scene Start(int miniGame, bool mirror = false, bool leap = false)
    {
        var scene = Run.Start(project: 1, usb: leap ? Run.Leap : null, parameters: $"\"mainHand\": 1, \"handScale\": 100, \"miniGame\": {miniGame}");
        if (mirror) Input.Press(KeyCode.Space);
        scene.Frames(2);
        return scene;
    }

    /// <summary>
    /// Single throws unless exactly one child of the table ends in "(Clone)", so each call also
    /// checks that only one minigame is built.
    /// </summary>
    private static Transform Instance(Scene scene) => scene.Table.Cast<Transform>().Single(t => t.name.EndsWith("(Clone)"));
    private static Transform Object(string name) => Run.Find(name).transform;

    [Fact]
    public void TheMinigameIsBuiltOnTheTableAndRebuiltWhenItsSettingsChange()
    {
        var scene = Start(0);
        Assert.Equal("Free_Standard(Clone)", Instance(scene).name);
        Assert.True(Run.Find("TableProtectionLeft").activeSelf);
        Assert.Equal(1.2f, Camera.main.transform.position.y, 4);
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        Assert.Equal("Free_Mirrored(Clone)", Instance(scene).name);
        // Changing miniGame swaps the prefab. Changing tableHeight rebuilds the instance even
        // though the prefab stays the same.
        GPv3.TrySetParameter("miniGame", 2);
        scene.Frames(2);
        Transform slots = Instance(scene);
        Assert.Equal("Slots_Mirrored(Clone)", slots.name);
        GPv3.TrySetParameter("tableHeight", 0.8f);
        scene.Frames(2);
        Assert.NotSame(slots, Instance(scene));
        // Unity's bool conversion is false for a destroyed object, so this checks that the old
        // instance was destroyed.
        Assert.False(slots);
        // Back in project 0, the table holds no clone and the side protection is off.
        GPv3.Project = 0;
        scene.Frames(2);
        Assert.DoesNotContain(scene.Table.Cast<Transform>(), t => t.name.EndsWith("(Clone)"));
        Assert.False(Run.Find("TableProtectionLeft").activeSelf);
    }

    [Fact]
    public void TheOtherSideFollowsReflectedAndAnObjectPushedAcrossRespawnsWithItsTwin()
    {
        var scene = Start(0, mirror: true);
        Vector3 spawn = Object("RightCube").position;
        // The mirror is at x = 0 here, so moving RightCube to x 0.1 puts LeftCube at x -0.1 after
        // one frame.
        Object("RightCube").position = new Vector3(0.1f, 0.9f, 0.3f);
        scene.Frames(1);
        Assert.Equal(0, Vector3.Distance(new Vector3(-0.1f, 0.9f, 0.3f), Object("LeftCube").position), 4);

        // x -0.05 is past the mirror. Within 20 frames the cube returns to its spawn and its twin
        // returns to the reflected spawn.
        Object("RightCube").position = new Vector3(-0.05f, 0.9f, 0.3f);
        scene.Frames(20);
        Assert.Equal(0, Vector3.Distance(spawn, Object("RightCube").position), 4);
        Assert.Equal(0, Vector3.Distance(new Vector3(-spawn.x, spawn.y, spawn.z), Object("LeftCube").position), 4);
    }

    [Fact]
    public void AnObjectDroppedOrCarriedAwayGoesBackToItsSpawnAndGrowsIn()
    {
        var scene = Start(0);
        Transform cube = Object("Cube");
        Vector3 spawn = cube.position;
        // Dropped to y 0.1, the cube is back at its spawn within two frames. It starts smaller
        // than its full 0.05 scale and reaches 0.05 twenty frames later.
        cube.position = new Vector3(0.1f, 0.1f, 0.3f);
        scene.Frames(2);
        Assert.Equal(0, Vector3.Distance(spawn, cube.position), 4);
        Assert.True(cube.localScale.x < 0.05f);
        scene.Frames(20);
        Assert.Equal(0.05f, cube.localScale.x, 4);
        // Carrying the cube 2.1 away along z also sends it back to its spawn.
        cube.position = spawn + new Vector3(0, 0, 2.1f);
        scene.Frames(2);
        Assert.Equal(0, Vector3.Distance(spawn, cube.position), 4);
    }

    [Fact]
    public void AnObjectNearItsSlotSnapsIntoItAndStaysKinematic()
    {
        var scene = Start(2);
        Transform block = Object("Block1"), slot = Object("Block1Slot");
        // An offset of 1 cm in x and in z, about 1.4 cm in all, is close enough to snap within
        // three frames.
        block.position = slot.position + new Vector3(0.01f, 0, 0.01f);
        scene.Frames(3);
        Assert.Equal(0, Vector3.Distance(slot.position, block.position), 4);
        Assert.True(block.GetComponent<Rigidbody>().isKinematic);
    }

    [Fact]
    public void AHandColliderPressesABuzzerOnceAndItsTwinLightsWithIt()
    {
        var scene = Start(1, mirror: true);
        var buzzer = Object("RightBuzzer2").GetComponent<InteractableBuzzer>();
        int presses = 0;
        buzzer.OnPressed.AddListener(() => presses++);
        // A plain collider that belongs to no hand sits on the buzzer for two frames without
        // lighting it.
        var stranger = new GameObject("Stranger", typeof(BoxCollider));
        stranger.transform.position = buzzer.transform.position;
        scene.Frames(2);
        Assert.False(buzzer.light.enabled);
        UnityEngine.Object.Destroy(stranger);

        // Back up, the index fingertip lies 14 cm ahead of the wrist and 2 cm to its left
        scene.ReportHand(false, "back", buzzer.transform.position + new Vector3(0.02f, 0, -0.14f));
        // Over three frames of contact the press fires once. The twin LeftBuzzer2 lights with it,
        // and the neighbouring buzzer stays dark.
        scene.Frames(3);
        Assert.True(buzzer.light.enabled);
        Assert.True(Object("LeftBuzzer2").GetComponent<InteractableBuzzer>().light.enabled);
        Assert.False(Object("RightBuzzer1").GetComponent<InteractableBuzzer>().light.enabled);
        Assert.Equal(1, presses);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AClosingHandGrabsAnObjectAndOpeningReleasesIt(bool leap)
    {
        var scene = Start(0, leap: leap);
        var wrist = new Vector3(0.15f, 0.9f, 0.2f);
        scene.ReportHand(false, "palm", wrist);
        scene.Frames(1);
        Transform cube = Object("Cube");
        // The cube sits 2 cm right, 3.5 cm up and 9 cm ahead of the wrist, where the closing
        // fingers reach it.
        cube.position = wrist + new Vector3(0.02f, 0.035f, 0.09f);
        // A second object in the same pinch is not taken by the finger grabber
        Object("Cylinder").position = cube.position + new Vector3(0.002f, 0, 0);
        scene.ReportFingers(false, true);
        scene.Frames(2);
        var body = cube.GetComponent<Rigidbody>();
        Assert.True(body.isKinematic);
        // The grabbed cube is kinematic in both cases. Gravity stays on under Leap and is off
        // otherwise, and the cube is parented to the Thumb3 bone.
        Assert.Equal(leap, body.useGravity);
        Assert.True(Object("Cylinder").GetComponent<Rigidbody>().useGravity);
        Assert.Equal("Thumb3", cube.parent.name);

        scene.ReportHand(false, "palm", wrist + new Vector3(0, 0.05f, 0));
        scene.Frames(1);
        // Raising the wrist 5 cm carries the cube with it: 0.035 + 0.05 gives wrist.y + 0.085.
        Assert.Equal(wrist.y + 0.085f, cube.position.y, 3);
        // The wrist rises 1 cm more in the release frame. Without Leap, the released cube
        // therefore gets an upward velocity of 0.01 / deltaTime, the hand's last speed, and
        // returns under the table.
        scene.ReportHand(false, "palm", wrist + new Vector3(0, 0.06f, 0));
        scene.ReportFingers(false, false);
        scene.Frames(2);
        Assert.Same(scene.Table, cube.parent);
        Assert.False(body.isKinematic);
        if (!leap) Assert.Equal(0.01f / Time.deltaTime, body.velocity.y, 3);
    }

    [Fact]
    public void SmallComponentsRunInsideTheScene()
    {
        var scene = Start(0, mirror: true);
        // At x 0.03 the main hand is near enough the mirror to open the patient popup. The popup
        // sits at camera height, and its forward axis points at the camera.
        scene.ReportHand(false, "palm", new Vector3(0.03f, 0.9f, 0.3f));
        scene.Frames(2);
        Transform popup = Run.Find("PatientPopup").transform, camera = Camera.main.transform;
        Assert.True(popup.gameObject.activeSelf);
        Assert.Equal(camera.position.y, popup.position.y, 4);
        Assert.Equal(0, Vector3.Distance((camera.position - popup.position).normalized, popup.forward), 3);

        // SpawnObject places a RightCube clone at SpawnPoint, and the clone carries
        // RespawnableObject.
        Run.Find("Spawner").GetComponent<SpawnObjectAtPosition>().SpawnObject();
        GameObject copy = Run.Find("RightCube(Clone)");
        Assert.Equal(0, Vector3.Distance(Run.Find("SpawnPoint").transform.position, copy.transform.position), 4);
        Assert.NotNull(copy.GetComponent<RespawnableObject>());

        // With no USB device, the hand shader config is the SteamVRHandShader one.
        Assert.Equal("SteamVRHandShader", HandsManager.GetCurrentHandShaderConfig().name);
        // SetActiveIfNeeded returns false when the object already has the requested state and true
        // when it changes that state.
        Assert.False(Run.Find("PatientPopup").SetActiveIfNeeded(true));
        Assert.True(Run.Find("PatientPopup").SetActiveIfNeeded(false));
    }
}
