/*
 * Gives every test a new scene on a temporary folder. Start writes a session file and optional
 * fake USB device files, loads the scene and runs one frame; Until, Find and Capture help drive
 * and inspect that scene. Folder, Application.persistentDataPath and the USB_DEVICES_PATH variable
 * are process-wide, so each Start replaces what the previous one set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>Starts the scene on a session file of its own, with a fresh persistent data folder.</summary>
public static class Run
{
    /// <summary>
    /// Sets and clears the variable in the native process environment through libc.
    /// </summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    public static string Folder;
    public const string Leap = "2936:1206";

    public static Scene Start(int project = 0, string parameters = "\"mainHand\": 1",
        string language = "EN", string translations = "", string usb = null)
    {
        Folder = Path.Combine(Path.GetTempPath(), "mirror-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Application.persistentDataPath = Folder;
        // The device directory holds idVendor and idProduct files split from the "vendor:product"
        // string, each ending in a newline. Without a device the variable is removed, so an
        // earlier run's device does not carry over.
        if (usb != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "usb", "1-1"));
            File.WriteAllText(Path.Combine(Folder, "usb", "1-1", "idVendor"), usb.Split(':')[0] + "\n");
            File.WriteAllText(Path.Combine(Folder, "usb", "1-1", "idProduct"), usb.Split(':')[1] + "\n");
            setenv("USB_DEVICES_PATH", Path.Combine(Folder, "usb"), 1);
        }
        else unsetenv("USB_DEVICES_PATH");
        string session = Path.Combine(Folder, "session.json");
        // parameters and translations are inserted inside braces as raw JSON members, so callers
        // pass comma-separated members without braces; results starts empty.
        File.WriteAllText(session, $"{{\"project\": {project}, \"language\": \"{language}\", \"parameters\": {{ {parameters} }}, "
            + $"\"translations\": {{ {translations} }}, \"results\": {{}} }}");
        var scene = Scene.Load(session);
        scene.Frames(1);
        return scene;
    }

    /// <summary>Runs frames until the condition holds, at most max; false when it never did.</summary>
    public static bool Until(this Scene scene, Func<bool> condition, int max = 300)
    {
        // The condition is checked before each frame and once more after the last, so up to max
        // frames run and a condition met on the final frame still counts.
        for (int i = 0; i < max; i++)
        {
            if (condition()) return true;
            scene.Frames(1);
        }
        return condition();
    }

    public static GameObject Find(string path) => GameObject.Find(path);

    public static string Capture(Action action)
    {
        // Console output is restored in finally, even when the action throws.
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); } finally { Console.SetOut(previous); }
        return writer.ToString();
    }
}
