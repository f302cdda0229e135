/*
 * Checks the thresholds and branches both exercises depend on: hand side detection, the bounce
 * sequence, bounce range and height, the settings fallback, hand scaling, elbow fade, mirror
 * contact, stillness under OpenXR, technology selection, the serializable dictionary and mirrored
 * object pairing. Most tests start a scene with exact parameters and read one value back; the
 * dictionary test works on the object alone. Theory data sit on both sides of a threshold, so a
 * shifted boundary fails one of the cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Solvira.Device.Leap;
using Solvira.PatientManager;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths the jobs rest on, through the program's own code.</summary>
public class BallRuleTests
{
    /// <summary>
    /// The extra parameters are appended after the handScale member, so any extra text must begin
    /// with a comma.
    /// </summary>
    private static Scene BallUp(string parameters = "")
    {
        var scene = Run.Start(usb: Run.Leap, parameters: "\"mainHand\": 1, \"handScale\": 100" + parameters);
        scene.ReportHand(false, "palm");
        scene.Frames(2);
        return scene;
    }

    /// <summary>
    /// Rotates the Leap right elbow by the given degrees about world forward, starting from the
    /// "side" pose. The elbow is placed 0.25 below the wrist along the rotated up axis, so the
    /// wrist keeps its position and only the hand's tilt changes.
    /// </summary>
    private static void Tilt(float degrees)
    {
        Transform elbow = Run.Find("LeapRightHand/Elbow").transform;
        Vector3 wrist = elbow.GetChild(0).position;
        Quaternion rotation = Quaternion.AngleAxis(degrees, Vector3.forward) * Scene.PoseRotation("side");
        elbow.SetPositionAndRotation(wrist - rotation * Vector3.up * 0.25f, rotation);
    }

    [Theory]
    [InlineData(20, HandOrientation.NotDefined)]
    [InlineData(25, HandOrientation.Palm)]
    [InlineData(-25, HandOrientation.Back)]
    public void TheHandSideComesFromTheSpawnersRightAxisWithADeadZone(float tilt, HandOrientation expected)
    {
        // A 20° tilt stays inside the dead zone and gives NotDefined. Tilts of ±25° leave it:
        // positive gives Palm and negative gives Back.
        var scene = BallUp();
        Tilt(tilt);
        scene.Frames(1);
        Assert.Equal(expected, scene.Game.GetHandOrientation());
    }

    [Theory]
    [InlineData(0, 2, 1, "Palm Palm Back Palm")]
    [InlineData(0, 0, 0, "Back Back Back")]
    [InlineData(1, 1, 1, "alternate")]
    public void TheWantedSideFollowsTheSequenceCounts(int sequenceType, int palm, int back, string expected)
    {
        // sequenceType 0 with 2 palm and 1 back gives Palm Palm Back Palm, and counts of 0 and 0
        // give Back every time. sequenceType 1 with counts 1 and 1 must alternate over four wanted
        // sides.
        var scene = BallUp($", \"sequenceType\": {sequenceType}, \"sequencePalmCount\": {palm}, \"sequenceBackCount\": {back}");
        // The first wanted side is read before Return launches the ball.
        var wanted = new List<string> { scene.Game.GetWantedHandOrientation().ToString() };
        Input.Press(KeyCode.Return);
        int count = expected == "alternate" ? 4 : expected.Split(' ').Length;
        while (wanted.Count < count)
        {
            int before = Variables.PalmBounces + Variables.BackBounces;
            Assert.True(scene.Until(() =>
            {
                // The hand is turned to the wanted side on every frame, so no bounce error should
                // arise. Each bounce gets up to 200 frames.
                scene.ReportHand(false, scene.Game.GetWantedHandOrientation() == HandOrientation.Palm ? "palm" : "back");
                return Variables.PalmBounces + Variables.BackBounces > before;
            }, 200));
            wanted.Add(scene.Game.GetWantedHandOrientation().ToString());
        }
        Assert.Equal(0, Variables.BounceErrors);
        if (expected != "alternate") Assert.Equal(expected, string.Join(" ", wanted));
        else for (int i = 1; i < count; i++) Assert.NotEqual(wanted[i - 1], wanted[i]);
    }

    [Theory]
    [InlineData(0.07f, true)]
    [InlineData(0.08f, false)]
    public void ABallBouncesOnlyWithinItsSizeAndTwoAndAHalfCentimetresOfTheHand(float offset, bool bounces)
    {
        // loop is off and ballCantFall is false, so each case ends with either one palm bounce or
        // one fall.
        var scene = BallUp(", \"ballCantFall\": false, \"loop\": false");
        Input.Press(KeyCode.Return);
        scene.Frames(35);
        // After 35 frames the hand moves 7 or 8 cm right of its rest. At 7 cm the ball still
        // bounces; at 8 cm it misses.
        scene.ReportHand(false, "palm", Scene.RightRest + new Vector3(offset, 0, 0));
        Assert.True(scene.Until(() => Variables.PalmBounces + Variables.Falls > 0, 400));
        Assert.Equal(bounces ? 1 : 0, Variables.PalmBounces);
    }

    [Fact]
    public void TheBallWaitsAtTheBounceHeightAndABounceRelaunchesItBackThere()
    {
        var scene = BallUp(", \"bounceHeight\": 0.4");
        Transform target = scene.Hands.GetMainHandSpawnerTarget(), ball = scene.Game.ballRight.transform;
        // Before launch the ball waits bounceHeight (0.4) above the spawner target.
        Assert.Equal(target.position.y + 0.4f, ball.position.y, 4);
        GPv3.TrySetParameter("bounceHeight", 0.3f);
        Input.Press(KeyCode.Return);
        Assert.True(scene.Until(() => Variables.PalmBounces == 1));
        float peak = 0;
        // bounceHeight is set to 0.3 before launch. The peak over 60 frames after the first bounce
        // must land within 2 cm of that new height.
        for (int i = 0; i < 60; i++, scene.Frames(1)) peak = Math.Max(peak, ball.position.y);
        Assert.InRange(peak, target.position.y + 0.28f, target.position.y + 0.32f);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void AMissingOrUnreadableSettingsFileKeepsTheDefaultTableHeight(string settings)
    {
        Run.Start(parameters: "");
        // null writes no settings file, and "{ not json" writes an unreadable one. Run.Start only
        // creates the folder that Scene.Load(null) reads from.
        if (settings != null) File.WriteAllText(Path.Combine(Run.Folder, "settings.json"), settings);
        var scene = Scene.Load(null);
        scene.Frames(2);
        // In both cases the table stays at its 0.76 default.
        Assert.Equal(0.76f, scene.Table.position.y, 4);
    }
}

public class HandRuleTests
{
    [Fact]
    public void InversionAndSettingDividesByTheTrackedScaleAndMultipliesByTheSetting()
    {
        var scene = Run.Start(parameters: "\"mainHand\": 1, \"handScale\": 150");
        // The tracked hand is scaled by 2 and handScale is 150, so 1.5 / 2 = 0.75. That factor
        // applies both to the index length ratio and to the shown hand's scale.
        Run.Find("OpenXRRightHand").transform.localScale = Vector3.one * 2;
        scene.ReportHand(false, "palm");
        scene.Frames(2);
        Vector3 Tip(string hand) => Run.Find(hand + "/Elbow/Wrist/Index1/Index2/Index3").transform.position
            - Run.Find(hand + "/Elbow/Wrist").transform.position;
        Assert.Equal(0.75f * Tip("OpenXRRightHand").magnitude, Tip("RightHand").magnitude, 4);
        Assert.Equal(0.75f, Run.Find("RightHand").transform.localScale.z, 4);
    }

    [Theory]
    [InlineData(60, 0.1f)]
    [InlineData(100, 0.2f)]
    [InlineData(200, 0.3f)]
    public void TheElbowFadeFollowsTheHandScaleClampedOutside80To120(float handScale, float fade)
    {
        // A handScale of 60 gives 0.1 and 200 gives 0.3, the same 0.3 that 120 gives in the hand
        // materials test; 100 gives 0.2.
        var scene = Run.Start(parameters: $"\"mainHand\": 1, \"handScale\": {handScale}");
        scene.ReportHand(false, "palm");
        scene.Frames(2);
        Assert.Equal(fade, Run.Find("RightHand/HandMesh").GetComponent<Renderer>().sharedMaterial.GetFloat("_startElbowFade"), 4);
    }

    [Theory]
    [InlineData(1, 0.0505f, 0.0495f, -0.1f)]
    [InlineData(0, -0.0305f, -0.0295f, 0.1f)]
    public void MirrorContactIsTheMainHandWithinACentimetreOnItsOwnSide(int mainHand, float clear, float touching, float otherHand)
    {
        var scene = Run.Start(usb: Run.Leap, parameters: $"\"mainHand\": {mainHand}, \"handScale\": 100");
        // With the right hand as main, a wrist at x 0.0505 is clear and one at 0.0495 touches; for
        // the left hand the boundary lies between -0.0305 and -0.0295. A wrist past the mirror
        // (-clear) also counts as contact, while the other hand near the mirror does not.
        bool left = mainHand == 0;
        scene.ReportHand(left, "palm");
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        scene.ReportHand(left, "palm", new Vector3(clear, 0.95f, 0.3f));
        scene.ReportHand(!left, "palm", new Vector3(otherHand, 0.95f, 0.3f));
        scene.Frames(2);
        Assert.False(scene.Hands.MirrorCollisionDetected());
        scene.ReportHand(left, "palm", new Vector3(touching, 0.95f, 0.3f));
        scene.Frames(1);
        Assert.True(scene.Hands.MirrorCollisionDetected());
        scene.ReportHand(left, "palm", new Vector3(-clear, 0.95f, 0.3f));
        scene.Frames(1);
        Assert.True(scene.Hands.MirrorCollisionDetected());
    }

    [Theory]
    [InlineData(0.00005f, false)]
    [InlineData(0.0002f, true)]
    public void UnderOpenXRAWristMovingLessThanATenthOfAMillimetreCountsAsStill(float step, bool tracked)
    {
        var scene = Run.Start();
        // 200 frames of 0.05 mm steps hide the hand, while 0.2 mm steps keep it tracked.
        for (int i = 0; i < 200; i++)
        {
            scene.ReportHand(false, "palm", Scene.RightRest + new Vector3(i * step, 0, 0));
            scene.Frames(1);
        }
        Assert.Equal(tracked, scene.Hands.rightHand.gameObject.activeSelf);
    }

    [Theory]
    [InlineData("f182:0003", HandTrackingTechnology.Leap)]
    [InlineData("046d:c52b", HandTrackingTechnology.SteamVR)]
    public void EitherLeapVendorAndProductPairSelectsLeap(string usb, HandTrackingTechnology expected)
    {
        // Both vendor:product pairs in Run.Leap and this data select Leap, and the other pair here
        // gives SteamVR.
        Assert.Equal(expected, Run.Start(usb: usb).Hands.detectedTechnology);
    }
}

public class ObjectRuleTests
{
    [Fact]
    public void SerializableDictionaryKeepsTheFirstDuplicateAndItsListsInStep()
    {
        var dictionary = new SerializableDictionary<int, string>();
        // Key 1 appears twice in the serialized lists. InitRuntime keeps the first value, "a", and
        // counts two keys.
        Scene.Set(dictionary, "keys", new List<int> { 1, 1, 2 });
        Scene.Set(dictionary, "values", new List<string> { "a", "b", "c" });
        dictionary.InitRuntime();
        Assert.Equal("a", dictionary[1]);
        Assert.Equal(2, dictionary.Count);

        dictionary.Add(3, "d");
        Assert.True(dictionary.Remove(2));
        Assert.False(dictionary.Remove(7));
        // Add appends to both lists, and Remove drops the pair for key 2. The second duplicate
        // pair (1, "b") stays in the lists. Adding a key that already exists throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => dictionary.Add(3, "e"));
        var keys = (List<int>)typeof(SerializableDictionary<int, string>).GetField("keys", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dictionary);
        var values = (List<string>)typeof(SerializableDictionary<int, string>).GetField("values", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dictionary);
        Assert.Equal(new[] { 1, 1, 3 }, keys);
        Assert.Equal(new[] { "a", "b", "d" }, values);
        Assert.True(dictionary.TryGetValue(3, out string three) && three == "d");

        // Values set through the indexer survive a reload from the serialized lists
        dictionary[1] = "x";
        dictionary[4] = "y";
        dictionary.InitRuntime();
        Assert.Equal("x", dictionary[1]);
        Assert.Equal("y", dictionary[4]);
    }

    [Fact]
    public void MirroredChildrenPairByIndexAndTakeTheReflectedRotation()
    {
        // The mirror is on at x = 0 with the right hand as main, and each Right child is checked
        // against its Left twin reflected across x.
        var scene = Run.Start(project: 1, parameters: "\"mainHand\": 1, \"miniGame\": 0");
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        Run.Find("RightSphere").transform.position = new Vector3(0.3f, 0.9f, 0.2f);
        Run.Find("RightCylinder").transform.position = new Vector3(0.2f, 0.85f, 0.5f);
        Run.Find("RightCube").transform.rotation = Quaternion.AngleAxis(30, Vector3.up);
        scene.Frames(1);
        Assert.Equal(0, Vector3.Distance(new Vector3(-0.3f, 0.9f, 0.2f), Run.Find("LeftSphere").transform.position), 4);
        Assert.Equal(0, Vector3.Distance(new Vector3(-0.2f, 0.85f, 0.5f), Run.Find("LeftCylinder").transform.position), 4);
        // A 30° turn about up on RightCube shows on LeftCube as a -30° turn.
        Vector3 forward = Run.Find("LeftCube").transform.forward, mirrored = Quaternion.AngleAxis(-30, Vector3.up) * Vector3.forward;
        Assert.Equal(0, Vector3.Distance(mirrored, forward), 4);
    }
}
