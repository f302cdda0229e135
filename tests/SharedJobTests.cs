/*
 * Covers behaviour common to both exercises: tracking technology, the mirror and mirrored hand,
 * hand scaling, poses and visibility, hand materials, contact popups, button labels, the
 * practitioner panel, finger calibration, saved settings, quitting and the tracker config file.
 * Each test starts a scene and reads back scene objects, materials, GPv3 parameters, files in
 * Run.Folder or captured console lines. Several tests call scene components such as UIManager or
 * GameManager directly.
 */
using System.IO;
using Solvira.Device.Leap;
using Solvira.PatientManager;
using Solvira.Utility.UI;
using UnityEngine;
using Xunit;

/// <summary>What both exercises share, run through the scene and the frame loop.</summary>
public class SharedJobTests
{
    private static Transform Wrist(string hand) => Run.Find(hand + "/Elbow/Wrist").transform;
    /// <summary>
    /// Drops w so that a shader vector can be compared as a position.
    /// </summary>
    private static Vector3 V(Vector4 v) => new Vector3(v.x, v.y, v.z);
    private static Material HandMaterial(string hand) => Run.Find(hand + "/HandMesh").GetComponent<Renderer>().sharedMaterial;

    [Fact]
    public void TheTechnologyFollowsTheUsbDevicesAndTheHandsFollowItsSkeleton()
    {
        var position = new Vector3(0.2f, 1, 0.3f);
        // Runs once per technology. The shown RightHand and the selected skeleton both reach the
        // reported wrist, while the other skeleton stays away from it.
        foreach (bool leap in new[] { false, true })
        {
            var scene = Run.Start(usb: leap ? Run.Leap : null);
            Assert.Equal(leap ? HandTrackingTechnology.Leap : HandTrackingTechnology.SteamVR, scene.Hands.detectedTechnology);
            scene.ReportHand(false, "palm", position);
            scene.Frames(2);
            Assert.Equal(0, Vector3.Distance(position, Wrist("RightHand").position), 4);
            Assert.Equal(0, Vector3.Distance(position, Wrist(leap ? "LeapRightHand" : "OpenXRRightHand").position), 4);
            Assert.NotEqual(0, Vector3.Distance(position, Wrist(leap ? "OpenXRRightHand" : "LeapRightHand").position), 2);
        }
    }

    [Fact]
    public void WithTheMirrorOnlyTheMainHandShowsAndItsTwinIsReflected()
    {
        var scene = Run.Start(usb: Run.Leap);
        // Both hands are reported. Without the mirror both show, and the mirrored copy is hidden.
        scene.ReportHand(true, "palm");
        scene.ReportHand(false, "palm");
        scene.Frames(2);
        Assert.True(scene.Hands.leftHand.gameObject.activeSelf && scene.Hands.rightHand.gameObject.activeSelf);
        Assert.False(scene.Hands.rightMirroredHand.gameObject.activeSelf);

        // Space hides the left hand and shows the right hand's reflection. The reflection's signed
        // distance to the mirror plane is negated, and y and z are kept.
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        Assert.False(scene.Hands.leftHand.gameObject.activeSelf);
        Assert.True(scene.Hands.rightMirroredHand.gameObject.activeSelf);
        Vector3 wrist = Wrist("RightHand").position, twin = Wrist("RightMirroredHand").position;
        Vector3 mirror = scene.Hands.MirrorPosition, normal = scene.Hands.MirrorDirection;
        Assert.Equal(-Vector3.Dot(wrist - mirror, normal), Vector3.Dot(twin - mirror, normal), 4);
        Assert.Equal(wrist.y, twin.y, 4);
        Assert.Equal(wrist.z, twin.z, 4);
        // The off side is served by the main hand's mirrored copy
        Assert.Same(scene.Hands.rightMirroredHand, scene.Hands.GetLeftHand());

        // A mirrored hand with no target stays at the mirror without failing
        scene.Hands.rightMirroredHand.GetComponent<MirroredHand>().targetHand = null;
        // Captured output must contain no "[exception]", and the mirrored hand sits at
        // MirrorPosition.
        Assert.DoesNotContain("[exception]", Run.Capture(() => scene.Frames(2)));
        Assert.Equal(0, Vector3.Distance(scene.Hands.MirrorPosition, scene.Hands.rightMirroredHand.position), 4);
    }

    [Fact]
    public void TheDisplayedHandIsScaledByTheHandScaleSettingLifeSizeByDefault()
    {
        // The default handScale shows the hand at tracked size, and 150 shows it 1.5 times larger,
        // measured from wrist to index tip.
        foreach (var (handScale, factor) in new[] { ("", 1f), (", \"handScale\": 150", 1.5f) })
        {
            var scene = Run.Start(parameters: "\"mainHand\": 1" + handScale);
            scene.ReportHand(false, "palm");
            scene.Frames(2);
            float tracked = Vector3.Distance(Wrist("OpenXRRightHand").position, Run.Find("OpenXRRightHand/Elbow/Wrist/Index1/Index2/Index3").transform.position);
            float shown = Vector3.Distance(Wrist("RightHand").position, Run.Find("RightHand/Elbow/Wrist/Index1/Index2/Index3").transform.position);
            Assert.Equal(factor * tracked, shown, 4);
        }
    }

    [Fact]
    public void PosesOpenHideAndFreezeTheMainHand()
    {
        // handPose 1 holds the index finger at -12° about x in both the hand and its reflection,
        // even though closed fingers are reported.
        var scene = Run.Start(usb: Run.Leap, parameters: "\"mainHand\": 1, \"handPose\": 1");
        scene.ReportHand(false, "palm");
        scene.ReportFingers(false, true);
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        foreach (string hand in new[] { "RightHand", "RightMirroredHand" })
        {
            var index = Run.Find(hand + "/Elbow/Wrist/Index1").transform;
            Assert.Equal(0, Vector3.Distance(Quaternion.Euler(new Vector3(-12, 0, 0)) * Vector3.up, index.localRotation * Vector3.up), 4);
        }

        // Hidden turns off the main hand's renderer, while its reflection stays visible.
        GPv3.TrySetParameter("mainHandVisibility", (int)HandVisibility.Hidden);
        scene.Frames(1);
        Assert.False(Run.Find("RightHand/HandMesh").GetComponent<Renderer>().enabled);
        Assert.True(Run.Find("RightMirroredHand/HandMesh").activeInHierarchy);

        // Frozen keeps the main wrist where it was, while the reflection still follows the tracked
        // hand: a wrist at x 0.25 appears at -0.25.
        GPv3.TrySetParameter("mainHandVisibility", (int)HandVisibility.Frozen);
        scene.Frames(1);
        Vector3 frozen = Wrist("RightHand").position;
        scene.ReportHand(false, "palm", new Vector3(0.25f, 1, 0.3f));
        scene.Frames(2);
        Assert.Equal(0, Vector3.Distance(frozen, Wrist("RightHand").position), 4);
        Assert.Equal(-0.25f, Wrist("RightMirroredHand").position.x, 3);

        // A hand without a HandShader counts as left: frozen while the left hand is the main one
        GPv3.TrySetParameter("mainHand", (int)Hand.Left);
        // A hand built from scratch with CustomHandOverrides and no HandShader is frozen as the
        // left hand. Its elbow, moved to (1,1,1), is put back at the origin where it was frozen.
        var bare = new GameObject("BareHand").AddComponent<HandSkeleton>();
        Transform elbow = new GameObject("Elbow").transform;
        elbow.SetParent(bare.transform);
        new GameObject("Wrist").transform.SetParent(elbow);
        bare.arm = new HandSkeleton.Arm(elbow);
        bare.gameObject.AddComponent<CustomHandOverrides>();
        scene.Frames(1);
        elbow.position = Vector3.one;
        scene.Frames(1);
        Assert.Equal(0, Vector3.Distance(Vector3.zero, elbow.position), 4);
    }

    [Fact]
    public void HandMaterialsGetTheMirrorTheSkinAndTheElbowFadeAndTheSpecialEventSwapsMeshes()
    {
        // handScale 120 gives an elbow fade of 0.3, handSkin 3 sets a 0.7 grey main colour, and
        // skinBlending 0.5 goes to _lerpSkinTextures. With the mirror on, the material also gets
        // the mirror origin and a -x normal for the right hand.
        var scene = Run.Start(parameters: "\"mainHand\": 1, \"handScale\": 120, \"handSkin\": 3, \"skinBlending\": 0.5");
        scene.ReportHand(false, "palm");
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        Material material = HandMaterial("RightHand");
        Assert.Equal(1, material.GetInt("_mirrorEnabled"));
        Assert.Equal(0, Vector3.Distance(scene.Hands.MirrorPosition, V(material.GetVector("_mirrorOrigin"))), 4);
        Assert.Equal(-1, material.GetVector("_mirrorNormal").x, 4);
        Assert.Equal(new Color(0.7f, 0.7f, 0.7f), material.GetColor("_mainColor"));
        Assert.Equal(0.5f, material.GetFloat("_lerpSkinTextures"));
        Assert.Equal(0.3f, material.GetFloat("_startElbowFade"), 4);

        // Invoking the special event swaps HandMesh for SpecialHandMesh after one frame.
        Solvira.ExerciseState.onSpecialEventHandled.Invoke();
        scene.Frames(1);
        Assert.False(Run.Find("RightHand/HandMesh").activeSelf);
        Assert.True(Run.Find("RightHand/SpecialHandMesh").activeSelf);
    }

    [Fact]
    public void TheMainHandWithinACentimetreOfTheMirrorShowsBothPopups()
    {
        var scene = Run.Start(usb: Run.Leap);
        scene.ReportHand(false, "palm");
        Input.Press(KeyCode.Space);
        scene.Frames(2);
        Assert.False(Run.Find("PatientPopup").activeSelf);
        // x 0.045 lies inside the right hand's contact range (below 0.0495), so both popups open.
        scene.ReportHand(false, "palm", new Vector3(0.045f, 0.95f, 0.3f));
        scene.Frames(2);
        Assert.True(Run.Find("PatientPopup").activeSelf);
        Assert.True(Run.Find("PractitionerPopup").activeSelf);
    }

    [Fact]
    public void ButtonLabelsComeFromTheTranslationsOrTheLanguage()
    {
        // When translations are given, they take priority over the language.
        Run.Start(language: "FR", translations: "\"start_button_label\": \"GO\", \"pause_button_label\": \"HOLD\"");
        Assert.Equal("GO", Run.Find("StartButton/Label").GetComponent<UnityEngine.UI.Text>().text);
        Assert.Equal("HOLD", Run.Find("PauseButton/Label").GetComponent<UnityEngine.UI.Text>().text);
        // Without translations, the FR labels are used and the log names the start_button_label
        // key.
        string log = Run.Capture(() => Run.Start(language: "FR"));
        Assert.Equal("COMMENCER", Run.Find("StartButton/Label").GetComponent<UnityEngine.UI.Text>().text);
        Assert.Equal("PAUSE", Run.Find("PauseButton/Label").GetComponent<UnityEngine.UI.Text>().text);
        Assert.Contains("start_button_label", log);
        Run.Start();
        Assert.Equal("START", Run.Find("StartButton/Label").GetComponent<UnityEngine.UI.Text>().text);
    }

    [Fact]
    public void ThePractitionerPanelFollowsTheExerciseAndTheSettings()
    {
        // handSkin 1, manual hand scaling and position 0 set the first panel state. The skin
        // slider is on and the sequence sliders show. The new-ball button is off with its error
        // shown, the table height is locked, the hand scale slider shows and the camera is at 1.6.
        var scene = Run.Start(parameters: "\"mainHand\": 1, \"handSkin\": 1, \"automaticHandScaling\": false, \"position\": 0");
        Assert.True(Run.Find("BallPanel").activeSelf);
        Assert.False(Run.Find("ObjectPanel").activeSelf);
        Assert.True(Run.Find("SkinColorSlider").GetComponent<SliderBlock>().interactable);
        Assert.True(Run.Find("SequencePalmSlider").activeSelf);
        Assert.False(Run.Find("NewBallButton").GetComponent<ButtonBlock>().interactable);
        Assert.True(Run.Find("NewBallError").activeSelf);
        Assert.False(Run.Find("TableHeightSlider").GetComponent<SliderBlock>().interactable);
        Assert.True(Run.Find("HandScaleSlider").activeSelf);
        Assert.Equal(1.6f, Camera.main.transform.position.y, 4);

        GPv3.TrySetParameter("handSkin", 0);
        GPv3.TrySetParameter("sequenceType", 1);
        GPv3.TrySetParameter("automaticHandScaling", true);
        GPv3.TrySetParameter("position", 1);
        // After the parameter changes and a reported hand, each of these controls flips, and
        // position 1 lowers the camera to 1.2.
        scene.ReportHand(false, "palm");
        scene.Frames(1);
        Assert.False(Run.Find("SkinColorSlider").GetComponent<SliderBlock>().interactable);
        Assert.False(Run.Find("SequencePalmSlider").activeSelf);
        Assert.True(Run.Find("NewBallButton").GetComponent<ButtonBlock>().interactable);
        Assert.False(Run.Find("NewBallError").activeSelf);
        Assert.True(Run.Find("TableHeightSlider").GetComponent<SliderBlock>().interactable);
        Assert.False(Run.Find("HandScaleSlider").activeSelf);
        Assert.Equal(1.2f, Camera.main.transform.position.y, 4);

        // Project 1 swaps the ball panel for the object panel and hides the patient position
        // control.
        Run.Start(project: 1).Frames(1);
        Assert.False(Run.Find("BallPanel").activeSelf);
        Assert.True(Run.Find("ObjectPanel").activeSelf);
        Assert.False(Run.Find("PatientPosition").activeSelf);
    }

    [Fact]
    public void CalibrationStoresTheFiveMeasuredFingerAngles()
    {
        var scene = Run.Start();
        scene.ReportHand(false, "palm");
        scene.ReportFingers(false, true);
        scene.Frames(2);
        // With closed fingers reported, CalibrateFingers stores five nonzero angles under the
        // rest_ parameters, from thumb to pinky.
        Run.Find("UI").GetComponent<UIManager>().CalibrateFingers();
        float[] angles = Run.Find("RightHand").GetComponent<MirrorFingersGame>().GetResultAngles();
        string[] names = { "rest_thumb", "rest_index", "rest_middle", "rest_ring", "rest_pinky" };
        for (int i = 0; i < 5; i++)
        {
            Assert.NotEqual(0, angles[i], 1);
            Assert.Equal(angles[i], GPv3.TryGetParameter(names[i], 0f));
        }
    }

    [Fact]
    public void TheTableHeightIsSavedAtQuitAndRestoredAtTheNextStart()
    {
        var scene = Run.Start();
        Run.Find("UI").GetComponent<UIManager>().SetTableHeight(0.9f);
        scene.Frames(1);
        Assert.Equal(0.9f, scene.Table.position.y, 4);
        // Application.Quit writes the height to settings.json in Run.Folder, and Scene.Load(null)
        // restores it from there.
        Application.Quit();
        Assert.Contains("0.9", File.ReadAllText(Path.Combine(Run.Folder, "settings.json")));

        Scene next = Scene.Load(null);
        next.Frames(2);
        Assert.Equal(0.9f, next.Table.position.y, 4);
    }

    [Fact]
    public void QuitSendsParametersAndResultsToThePlatform()
    {
        var scene = Run.Start();
        Variables.PalmBounces = 3;
        // Quit ends the engine and prints a parameters line and a results line for the platform.
        // It also writes both back into session.json.
        string printed = Run.Capture(() => Run.Find("GameManager").GetComponent<GameManager>().Quit());
        Assert.True(UnityEngine.Engine.HasQuit);
        Assert.Contains("[platform] parameters {\"mainHand\":1", printed);
        Assert.Contains("[platform] results {\"palmBounces\":3", printed);
        string session = File.ReadAllText(Path.Combine(Run.Folder, "session.json"));
        Assert.Contains("\"palmBounces\": 3", session);
        Assert.Contains("\"mainHand\": 1", session);
    }

    [Fact]
    public void TheTrackerConfigIsForcedToHeadMountedModeAndAMissingOneOnlyWarns()
    {
        // With the config file absent, only a warning is printed. With one present, the
        // tracking_mode line is rewritten to Hmd without its leading spaces, and the other lines
        // are kept.
        string path = "C:\\ProgramData\\Ultraleap\\HandTracker\\hand_tracker_config.json";
        File.Delete(path);
        Assert.Contains("[warning] Cannot found Ultraleap config path", Run.Capture(() => Run.Start()));
        File.WriteAllLines(path, new[] { "{", "  \"tracking_mode\": \"Desktop\",", "  \"other\": 1", "}" });
        // The file is deleted afterwards, even when the check fails.
        try
        {
            Run.Start();
            Assert.Equal(new[] { "{", "\"tracking_mode\": \"Hmd\",", "  \"other\": 1", "}" }, File.ReadAllLines(path));
        }
        finally { File.Delete(path); }
    }
}
