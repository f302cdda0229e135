// Stand-in for Unity's rendering data, with no rendering: Renderer (enabled, sharedMaterial, and
// `material`, which gives the renderer its own copy on first use), Material (colour and named
// properties), SkinnedMeshRenderer.bones, Light, Camera (main is the first active camera), and
// Gizmos, which draws nothing. Members for the host only: the Material constructors taking a name
// and the property getters GetColor, GetVector, GetInt, GetFloat and Properties.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(string name) { this.name = name; }
        public Material(Material source)
        {
            name = source.name;
            foreach (var p in source._properties) _properties[p.Key] = p.Value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetVector(string name, Vector4 value) => _properties[name] = value;
        public void SetInt(string name, int value) => _properties[name] = value;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public Color GetColor(string name) => _properties.TryGetValue(name, out var v) && v is Color c ? c : new Color(1, 1, 1);
        public Vector4 GetVector(string name) => _properties.TryGetValue(name, out var v) && v is Vector4 c ? c : default;
        public int GetInt(string name) => _properties.TryGetValue(name, out var v) && v is int c ? c : 0;
        public float GetFloat(string name) => _properties.TryGetValue(name, out var v) && v is float c ? c : 0;
        public IReadOnlyDictionary<string, object> Properties => _properties;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material _shared;
        private bool _instanced;

        public Material sharedMaterial { get => _shared; set { _shared = value; _instanced = false; } }

        public Material material
        {
            get
            {
                if (!_instanced && _shared != null)
                {
                    _shared = new Material(_shared) { name = _shared.name + " (Instance)" };
                    _instanced = true;
                }
                return _shared;
            }
            set => sharedMaterial = value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public class Camera : Behaviour
    {
        public static Camera main => Engine.components.OfType<Camera>()
            .FirstOrDefault(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy);
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
