// The start: loads the session file given as first argument (none: Mirror_Ball, English, the
// defaults), builds the scene, then reads commands from standard input, one a line, and prints
// the screen after each `frames`. See README.md for the commands.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Leap.Unity.Interaction;
using Solvira;
using Solvira.PatientManager;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    private const string Commands = "frames N | key NAME | hand left|right palm|back|side|off [x y z] | fingers left|right open|closed"
        + " | set NAME VALUE | send OBJECT METHOD [ARG] | move OBJECT x y z | grasp OBJECT on|off | special | show OBJECT | quit";

    public static int Main(string[] args)
    {
        var scene = Scene.Load(args.Length > 0 ? args[0] : null);
        Console.WriteLine("Session: " + (args.Length > 0 ? args[0] : "none (defaults)") + ". Commands: " + Commands);
        string line;
        while (!Engine.HasQuit && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            try
            {
                Run(scene, words);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine($"? bad arguments for {words[0]} ({Commands})");
            }
        }
        return 0;
    }

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Run(Scene scene, string[] w)
    {
        switch (w[0].ToLowerInvariant())
        {
        case "frames":
            scene.Frames(w.Length > 1 ? int.Parse(w[1]) : 1);
            PrintScreen(scene);
            break;
        case "key":
            if (Enum.TryParse(w[1], true, out KeyCode key)) Input.Press(key);
            else Console.WriteLine($"? unknown key {w[1]} (keys: {string.Join(", ", Enum.GetNames(typeof(KeyCode)).Skip(1))})");
            break;
        case "hand":
            if (!IsSide(w[1]) || !new[] { "palm", "back", "side", "off" }.Contains(w[2])) throw new FormatException();
            scene.ReportHand(w[1] == "left", w[2], w.Length >= 6 ? new Vector3(F(w[3]), F(w[4]), F(w[5])) : (Vector3?)null);
            break;
        case "fingers":
            if (!IsSide(w[1]) || w[2] != "open" && w[2] != "closed") throw new FormatException();
            scene.ReportFingers(w[1] == "left", w[2] == "closed");
            break;
        case "set":
            object value = bool.TryParse(w[2], out bool b) ? b
                : double.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (object)w[2];
            if (w[1] == "project") GPv3.Project = int.Parse(w[2]);
            else GPv3.TrySetParameter(w[1], value);
            break;
        case "send":
            Send(w);
            break;
        case "move":
            if (Find(w[1]) is GameObject moved) moved.transform.position = new Vector3(F(w[2]), F(w[3]), F(w[4]));
            break;
        case "grasp":
            if (Find(w[1]) is GameObject grasped)
            {
                var behaviour = grasped.GetComponent<InteractionBehaviour>();
                if (behaviour == null) Console.WriteLine($"? {w[1]} has no InteractionBehaviour");
                else behaviour.isGrasped = w[2] == "on";
            }
            break;
        case "special":
            ExerciseState.onSpecialEventHandled.Invoke();
            break;
        case "show":
            if (Find(w[1]) is GameObject shown) Show(shown);
            break;
        case "quit":
            Application.Quit();
            break;
        default:
            Console.WriteLine($"? unknown command {w[0]} ({Commands})");
            break;
        }
    }

    private static bool IsSide(string side) => side == "left" || side == "right";

    private static GameObject Find(string name)
    {
        var found = GameObject.Find(name);
        if (found == null) Console.WriteLine($"? no object named {name}");
        return found;
    }

    /// <summary>A UI control calls a public method of a behaviour on that object (or on its parents).</summary>
    private static void Send(string[] w)
    {
        if (!(Find(w[1]) is GameObject target)) return;
        for (Transform t = target.transform; t != null; t = t.parent)
            foreach (var behaviour in t.GetComponentsInChildren<MonoBehaviour>().Where(c => c.gameObject == t.gameObject))
            {
                var method = behaviour.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == w[2] && m.GetParameters().Length == (w.Length > 3 ? 1 : 0));
                if (method == null) continue;
                object[] args = w.Length > 3
                    ? new[] { Convert.ChangeType(w[3], method.GetParameters()[0].ParameterType, CultureInfo.InvariantCulture) }
                    : new object[0];
                try { method.Invoke(behaviour, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        Console.WriteLine($"? no public method {w[2]} on {w[1]}");
    }

    private static string OnOff(bool value) => value ? "on" : "off";

    private static void PrintScreen(Scene scene)
    {
        var game = scene.Game;
        var hands = scene.Hands;
        Console.WriteLine($"== frame {scene.FrameCount} ({Time.time:F2} s) ==");
        Console.WriteLine($"exercise {Variables.CurrentExercice}, tracking {hands.detectedTechnology}, mirror {OnOff(hands.mirrorEnabled)}, main hand {Variables.MainHand}");
        Console.WriteLine($"hands shown: left {OnOff(hands.leftHand.gameObject.activeSelf)}, right {OnOff(hands.rightHand.gameObject.activeSelf)}, "
            + $"mirrored left {OnOff(hands.leftMirroredHand.gameObject.activeSelf)}, mirrored right {OnOff(hands.rightMirroredHand.gameObject.activeSelf)}");
        if (Variables.CurrentExercice == Mode.Mirror_Ball)
        {
            Console.WriteLine($"ball {OnOff(game.ballEnabled)}: left {Ball(game.ballLeft)}, right {Ball(game.ballRight)}; "
                + $"wanted {game.GetWantedHandOrientation()}, hand {(game.MainHandDetected() ? game.GetHandOrientation().ToString() : "not tracked")}, error {(game.IsCollisionError() ? "yes" : "no")}");
            Console.WriteLine($"score \"{GameObject.Find("ScoreText").GetComponent<Text>().text}\" (score {Variables.Score}; palm {Variables.PalmBounces}, back {Variables.BackBounces}, "
                + $"errors {Variables.BounceErrors}, falls {Variables.Falls}, rotations {Variables.HandRotations})");
        }
        Console.WriteLine("buttons: " + string.Join(", ", new[] { "StartButton", "PauseButton", "StopButton" }.Select(name =>
        {
            var button = GameObject.Find(name);
            return $"{name} \"{button.GetComponentInChildren<Text>().text}\" {(button.activeInHierarchy ? "shown" : "hidden")}";
        })));
        Console.WriteLine($"popup {OnOff(GameObject.Find("PatientPopup").activeSelf)}, practitioner popup {OnOff(GameObject.Find("PractitionerPopup").activeSelf)}");
        var arrows = new[] { hands.leftHand, hands.rightHand, hands.leftMirroredHand, hands.rightMirroredHand }.SelectMany(h => h.Find("Elbow").Find("Wrist").Find("HandArrows") is Transform a
            ? a.Cast<Transform>().Where(t => t.gameObject.activeInHierarchy).Select(t => h.name + " " + t.name) : new string[0]);
        Console.WriteLine("arrows: " + (arrows.Any() ? string.Join(", ", arrows) : "none"));
        var minigame = game.Table.Cast<Transform>().FirstOrDefault(t => t.name.EndsWith("(Clone)"));
        Console.WriteLine("minigame " + (minigame == null ? "none" : minigame.name + ": " + string.Join(", ",
            UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.GetComponent<Rigidbody>() || t.GetComponent<InteractableBuzzer>())
                .Select(t => t.name + " " + t.position + (t.GetComponent<Rigidbody>()?.isKinematic == true ? " kinematic" : "")
                    + (t.GetComponentInChildren<Light>()?.enabled == true ? " lit" : "")
                    + (t.parent == null ? " loose" : t.parent == game.Table ? " on the table"
                        : t.parent.GetComponent<MirroredChildObjects>() || t.parent == minigame ? "" : " held by " + t.parent.name)))));
    }

    private static string Ball(GameObject ball) => ball.activeSelf ? ball.transform.position.ToString() : "hidden";

    private static void Show(GameObject go)
    {
        var t = go.transform;
        Console.WriteLine($"{go.name}: active {go.activeSelf} (in hierarchy {go.activeInHierarchy}), position {t.position}, rotation {t.rotation.eulerAngles}, "
            + $"scale {t.localScale}, parent {(t.parent == null ? "none" : t.parent.name)}");
        Console.WriteLine("  components: " + string.Join(", ", go.GetComponentsInChildren<Component>().Where(c => c.gameObject == go).Select(c => c.GetType().Name
            + (c is Behaviour b && !b.enabled ? " (disabled)" : ""))));
        if (go.GetComponent<Text>() is Text text) Console.WriteLine($"  text \"{text.text}\"");
        if (go.GetComponent<Rigidbody>() is Rigidbody body) Console.WriteLine($"  rigidbody kinematic {body.isKinematic}, gravity {body.useGravity}, velocity {body.velocity}");
        if (go.GetComponent<Light>() is Light light) Console.WriteLine($"  light {OnOff(light.enabled)} {light.color}");
        foreach (var renderer in go.GetComponentsInChildren<Renderer>().Where(r => r.gameObject == go))
            Console.WriteLine($"  renderer {OnOff(renderer.enabled)}, material {renderer.sharedMaterial?.name}: "
                + string.Join(", ", renderer.sharedMaterial?.Properties.Select(p => $"{p.Key} {p.Value}") ?? Enumerable.Empty<string>()));
    }
}
