// Stand-in for the patient-manager platform that launches the exercise: one session held in
// memory, loaded from and saved to a JSON file:
//   { "project": 0, "language": "EN", "parameters": { "mainHand": 1 },
//     "translations": { "start_button_label": "GO" }, "results": { } }
// GPv3 reads and writes parameters, results and translations; Communication writes them back to
// the session file (when one was loaded) and prints them; ExerciseState carries the platform's
// special event; the UI blocks are the practitioner panel's controls.
// Members for the host only: GPv3.Load, GPv3.Project (the practitioner switches exercise) and
// GPv3.Parameters / Results.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.Events;

namespace Solvira
{
    public enum Language { EN, FR }

    public static class ExerciseState
    {
        public static UnityEvent onSpecialEventHandled = new UnityEvent();
    }
}

namespace Solvira.PatientManager
{
    public static class GPv3
    {
        public static int Project { get; set; }
        internal static string language = "EN";
        internal static string sessionPath;
        private static Dictionary<string, object> parameters = new Dictionary<string, object>();
        private static Dictionary<string, object> results = new Dictionary<string, object>();
        private static Dictionary<string, string> translations = new Dictionary<string, string>();

        public static IReadOnlyDictionary<string, object> Parameters => parameters;
        public static IReadOnlyDictionary<string, object> Results => results;

        /// <summary>Loads a session file; null starts an empty session (Mirror_Ball, English).</summary>
        public static void Load(string path)
        {
            sessionPath = path;
            Project = 0;
            language = "EN";
            parameters = new Dictionary<string, object>();
            results = new Dictionary<string, object>();
            translations = new Dictionary<string, string>();
            if (path == null) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = document.RootElement;
            if (root.TryGetProperty("project", out var p)) Project = p.GetInt32();
            if (root.TryGetProperty("language", out var l)) language = l.GetString();
            if (root.TryGetProperty("parameters", out var ps)) parameters = Read(ps);
            if (root.TryGetProperty("results", out var rs)) results = Read(rs);
            if (root.TryGetProperty("translations", out var ts))
                translations = ts.EnumerateObject().ToDictionary(e => e.Name, e => e.Value.GetString());
        }

        private static Dictionary<string, object> Read(JsonElement obj) => obj.EnumerateObject().ToDictionary(e => e.Name, e =>
            e.Value.ValueKind switch
            {
                JsonValueKind.Number => (object)e.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => e.Value.ToString(),
            });

        private static bool TryConvert<T>(object value, out T result)
        {
            try
            {
                result = value is T t ? t : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                result = default;
                return false;
            }
        }

        public static T TryGetParameter<T>(string name, T defaultValue) =>
            parameters.TryGetValue(name, out var value) && TryConvert(value, out T result) ? result : defaultValue;

        public static bool TrySetParameter<T>(string name, T value)
        {
            parameters[name] = value;
            return true;
        }

        public static T GetResult<T>(string name)
        {
            if (!results.TryGetValue(name, out var value) || !TryConvert(value, out T result))
                throw new KeyNotFoundException("No result " + name);
            return result;
        }

        public static bool TrySetResult<T>(string name, T value)
        {
            results[name] = value;
            return true;
        }

        public static string GetTranslation(string key) =>
            translations.TryGetValue(key, out var text) && text != null ? text : key;

        internal static void Save()
        {
            if (sessionPath == null) return;
            var session = new Dictionary<string, object>
            {
                ["project"] = Project, ["language"] = language, ["parameters"] = parameters,
                ["translations"] = translations, ["results"] = results,
            };
            File.WriteAllText(sessionPath, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public static class Communication
    {
        public static void UpdateAllParameters()
        {
            GPv3.Save();
            Console.WriteLine("[platform] parameters " + JsonSerializer.Serialize(GPv3.Parameters));
        }

        public static void UpdateAllResults()
        {
            GPv3.Save();
            Console.WriteLine("[platform] results " + JsonSerializer.Serialize(GPv3.Results));
        }
    }
}

namespace Solvira.PatientManager.Settings
{
    public static class CommonSettings
    {
        public static Language GetLanguage() => GPv3.language == "FR" ? Language.FR : Language.EN;
    }
}

namespace Solvira.Tools
{
    public static class Tools
    {
        public static class Projects
        {
            public static int GetProjectIndex() => PatientManager.GPv3.Project;
        }
    }
}

namespace Solvira.Utility.UI
{
    public class SliderBlock : MonoBehaviour { public bool interactable = true; }
    public class DropdownBlock : MonoBehaviour { }
    public class ButtonBlock : MonoBehaviour { public bool interactable = true; }
}
