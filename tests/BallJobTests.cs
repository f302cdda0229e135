/*
 * Drives the ball exercise through Run.Start, simulated key presses, reported hand poses and
 * counted frames, then checks scene objects, the static Variables counters and the UI text. Most
 * tests follow the same order: report a hand, press Space to raise the mirror when it is needed,
 * press Return to launch the ball, then wait with Until for a counter to move. Each test starts
 * its own scene.
 */
using Solvira.PatientManager;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The ball exercise, run through the scene and the frame loop.</summary>
public class BallJobTests
{
    /// <summary>
    /// ballRight is the main ball here because Run.Start defaults to "mainHand": 1; the left-handed
    /// case in the mirror test swaps the two balls.
    /// </summary>
    private static Transform Ball(Scene scene) => scene.Game.ballRight.transform;
    /// <summary>
    /// The colour is read from ballLeft's shared material and compared with palmColor or backColor
    /// to tell which side is wanted next.
    /// </summary>
    private static Color BallColor(Scene scene) => scene.Game.ballLeft.GetComponent<Renderer>().sharedMaterial.GetColor("_mainColor");

    [Fact]
    public void SpaceAndTheButtonsStartAndPauseTheMirror()
    {
        // Run.Leap writes the fake USB device files, so the Leap technology is selected; Space and
        // Return are pressed only after a hand is reported.
        var scene = Run.Start(usb: Run.Leap);
        scene.ReportHand(false, "palm");
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        Assert.True(scene.Hands.mirrorEnabled);
        Assert.False(Run.Find("StartButton").activeSelf);
        Assert.True(Run.Find("PauseButton").activeSelf);
        // The mirror is placed at the camera and faces world forward, both checked to four decimal
        // places.
        Assert.Equal(0, Vector3.Distance(Camera.main.transform.position, scene.Hands.mirror.position), 4);
        Assert.Equal(0, Vector3.Distance(Vector3.forward, scene.Hands.mirror.forward), 4);

        Input.Press(KeyCode.Return);
        scene.Frames(2);
        Assert.True(scene.Game.ballEnabled);
        // A second Space pauses the whole exercise: mirror and ball both switch off and the start
        // button comes back.
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        Assert.False(scene.Hands.mirrorEnabled);
        Assert.False(scene.Game.ballEnabled);
        Assert.True(Run.Find("StartButton").activeSelf);

        var buttons = Run.Find("ActionButtons").GetComponent<ManualStartPauseStopButtons>();
        // StartAction and PauseAction take effect with no frame run in between, unlike the key
        // presses above.
        buttons.StartAction();
        Assert.True(scene.Hands.mirrorEnabled);
        buttons.PauseAction();
        Assert.False(scene.Hands.mirrorEnabled);
    }

    [Fact]
    public void ReturnSpawnsTheBallAboveTheHandAndABounceOnThePalmCounts()
    {
        // No USB device and no Space press, so the ball is launched without the mirror.
        var scene = Run.Start();
        scene.ReportHand(false, "palm");
        scene.Frames(2);
        Input.Press(KeyCode.Return);
        scene.Frames(3);
        Transform target = scene.Hands.GetMainHandSpawnerTarget();
        // The ball spawns more than 10 cm above the hand's spawner target, smaller than half a
        // unit and in the palm colour.
        Assert.True(Ball(scene).position.y > target.position.y + 0.1f);
        Assert.True(Ball(scene).localScale.x < 0.5f);
        Assert.Equal(scene.Game.palmColor, BallColor(scene));

        // The first palm bounce gets up to 85 frames, and one more frame lets the score text
        // refresh. One good bounce out of one attempt gives "1 / 1" and a score of 100, and the
        // ball turns to the back colour.
        Assert.True(scene.Until(() => Variables.PalmBounces == 1, 85));
        scene.Frames(1);
        Assert.Equal("1 / 1", Run.Find("ScoreText").GetComponent<Text>().text);
        Assert.Equal(100, Variables.Score);
        Assert.Equal(scene.Game.backColor, BallColor(scene));
    }

    [Fact]
    public void AWrongSideIsAnErrorUntilTheHandTurnsAndTheNextGoodSideCountsARotation()
    {
        var scene = Run.Start(usb: Run.Leap);
        scene.ReportHand(false, "palm");
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        Input.Press(KeyCode.Return);
        // Until runs up to its default 300 frames; after a palm bounce the wanted side is Back.
        Assert.True(scene.Until(() => Variables.PalmBounces == 1));
        Assert.Equal(HandOrientation.Back, scene.Game.GetWantedHandOrientation());

        // The hand stays palm up, so the next contact is a bounce error; one good bounce and one
        // error bring the score down to 50.
        Assert.True(scene.Until(() => Variables.BounceErrors == 1));
        scene.Frames(1);
        Transform arrow = Run.Find("RightHand/Elbow/Wrist/HandArrows/ToBack").transform;
        Assert.True(arrow.gameObject.activeSelf);
        // The arrow swings: its z angle 20 frames later differs from this reading by more than the
        // one-decimal tolerance.
        float swing = arrow.localEulerAngles.z;
        scene.Frames(20);
        Assert.NotEqual(swing, arrow.localEulerAngles.z, 1);
        Assert.False(Run.Find("RightHand/Elbow/Wrist/HandArrows/ToPalm").activeSelf);
        Assert.True(Run.Find("RightMirroredHand/Elbow/Wrist/HandArrows/ToBack").activeInHierarchy);
        // Each hand's arrows clip on its own side of the mirror
        Assert.Equal(-1, arrow.GetComponent<Renderer>().sharedMaterial.GetVector("_mirrorNormal").x, 4);
        Assert.Equal(1, Run.Find("RightMirroredHand/Elbow/Wrist/HandArrows/ToBack").GetComponent<Renderer>().sharedMaterial.GetVector("_mirrorNormal").x, 4);
        Assert.Equal(50, Variables.Score);

        // Turning the hand onto its back clears the error state, and the next back bounce counts
        // one hand rotation.
        scene.ReportHand(false, "back");
        scene.Frames(2);
        Assert.False(scene.Game.IsCollisionError());
        Assert.True(scene.Until(() => Variables.BackBounces == 1));
        Assert.Equal(1, Variables.HandRotations);
    }

    [Fact]
    public void ABallThatMissesTheHandFallsAndLoopSpawnsAnother()
    {
        // ballCantFall false lets the ball fall. loop keeps its default here, and with that
        // default the ball stays enabled after the fall.
        var scene = Run.Start(usb: Run.Leap, parameters: "\"mainHand\": 1, \"ballCantFall\": false");
        scene.ReportHand(false, "palm");
        scene.Frames(2);
        Input.Press(KeyCode.Return);
        scene.Frames(40);
        // Moving the wrist to x 0.5 takes the hand away from under the ball, so the ball falls.
        scene.ReportHand(false, "palm", new Vector3(0.5f, 0.95f, 0.3f));
        Assert.True(scene.Until(() => Variables.Falls == 1));
        Assert.True(scene.Game.ballEnabled);

        // With loop off, the next fall disables the ball instead of spawning another.
        GPv3.TrySetParameter("loop", false);
        scene.Frames(40);
        scene.ReportHand(false, "palm", Scene.RightRest);
        Assert.True(scene.Until(() => Variables.Falls == 2));
        Assert.False(scene.Game.ballEnabled);
    }

    [Fact]
    public void ALostHandRemovesTheBallWhichRespawnsWhenItComesBack()
    {
        var scene = Run.Start(usb: Run.Leap);
        scene.ReportHand(false, "palm");
        scene.Frames(2);
        Input.Press(KeyCode.Return);
        scene.Frames(5);
        // "off" reports no hand. The ball is removed within two frames and returns two frames
        // after the palm is reported again.
        scene.ReportHand(false, "off");
        scene.Frames(2);
        Assert.False(scene.Game.ballEnabled);
        scene.ReportHand(false, "palm");
        scene.Frames(2);
        Assert.True(scene.Game.ballEnabled);
    }

    [Fact]
    public void UnderOpenXRAWristThatStaysExactlyStillIsLost()
    {
        var scene = Run.Start();
        // No USB device is given, so the OpenXR skeleton is the one followed. A wrist reported at
        // the same spot every frame is still shown after 60 frames but hidden by frame 240.
        // Reporting Scene.RightRest moves the wrist, and the hand is back after one frame.
        scene.ReportHand(false, "palm", new Vector3(0.151f, 0.95f, 0.3f));
        scene.Frames(60);
        Assert.True(scene.Hands.rightHand.gameObject.activeSelf);
        scene.Frames(180);
        Assert.False(scene.Hands.rightHand.gameObject.activeSelf);
        scene.ReportHand(false, "palm", Scene.RightRest);
        scene.Frames(1);
        Assert.True(scene.Hands.rightHand.gameObject.activeSelf);
    }

    [Fact]
    public void TheSecondBallIsTheMirrorImageOrAShiftOverTheMirroredHandWithoutMirroredMovement()
    {
        // Runs once with the right hand as main and once with the left, each on a new scene.
        foreach (bool left in new[] { false, true })
        {
            var scene = Run.Start(usb: Run.Leap, parameters: $"\"mainHand\": {(left ? 0 : 1)}");
            scene.ReportHand(left, "palm", new Vector3(left ? -0.22f : 0.22f, 0.9f, 0.25f));
            Input.Press(KeyCode.Space);
            scene.Frames(2);
            Input.Press(KeyCode.Return);
            scene.Frames(20);
            Transform main = left ? scene.Game.ballLeft.transform : Ball(scene), second = left ? Ball(scene) : scene.Game.ballLeft.transform;
            Vector3 mirror = scene.Hands.MirrorPosition, normal = scene.Hands.MirrorDirection;
            // The second ball is reflected across the mirror plane: its signed distance to the
            // plane is the main ball's negated, and the height is the same.
            Assert.Equal(-Vector3.Dot(main.position - mirror, normal), Vector3.Dot(second.position - mirror, normal), 4);
            Assert.Equal(main.position.y, second.position.y, 4);

            // With notMirroredMovement, the second ball keeps the main ball's offset from the
            // wrist, applied at the mirrored wrist instead of reflected. The beam on the second
            // ball's side also turns on.
            GPv3.TrySetParameter("notMirroredMovement", true);
            scene.Frames(1);
            string side = left ? "Left" : "Right";
            Vector3 wrist = Run.Find(side + "Hand/Elbow/Wrist").transform.position, twin = Run.Find(side + "MirroredHand/Elbow/Wrist").transform.position;
            Assert.Equal(0, Vector3.Distance(second.position - twin, main.position - wrist), 4);
            Assert.True(Run.Find(left ? "BeamRight" : "BeamLeft").activeSelf);
        }
    }

    [Fact]
    public void TheScorePanelShowsInTheBallExerciseOnly()
    {
        Run.Start();
        // In project 0 the score panel shows "0 / 0" before any attempt; it is hidden once project
        // 1 has run a frame.
        Assert.True(Run.Find("ScoreCanvas").activeSelf);
        Assert.Equal("0 / 0", Run.Find("ScoreText").GetComponent<Text>().text);
        Run.Start(project: 1).Frames(1);
        Assert.False(Run.Find("ScoreCanvas").activeSelf);
    }
}
