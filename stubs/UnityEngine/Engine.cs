// Stand-in for the Unity player loop, with Time, Input, Application, coroutines and Debug.
// One Engine.Frame() call is one frame at a fixed step of 1/60 s: Awake for components not yet
// awoken on active objects (all Awakes before any Start), Start, trigger contacts, Update,
// coroutines after `yield return null` or a finished WaitForSecondsRealtime, LateUpdate,
// coroutines on WaitForEndOfFrame, then destroyed objects are removed (OnDestroy). Each phase
// runs by [DefaultExecutionOrder], then creation order. An exception in a callback is logged and
// the frame goes on. Coroutines stop when their object is deactivated or destroyed.
// Members for the host only: Engine.Frame, Engine.Reset, Engine.HasQuit, Input.Press, the
// setter of Application.persistentDataPath. Time is simulated, WaitForSecondsRealtime included.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static long nextId;
        internal static int frameCount;
        internal static bool inFrame, inEndOfFrame;

        /// <summary>True once Application.Quit has run.</summary>
        public static bool HasQuit { get; internal set; }

        /// <summary>Destroys every object at once and clears time, input and the quit flag.</summary>
        public static void Reset()
        {
            objects.Clear();
            components.ForEach(c => c.destroyed = true);
            components.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            frameCount = 0;
            Time.time = 0;
            Input.Clear();
            HasQuit = false;
            Physics.contacts.Clear();
        }

        internal static void Register(Component c)
        {
            c.id = nextId++;
            components.Add(c);
        }

        public static void Frame()
        {
            Application.isPlaying = true;
            frameCount++;
            inFrame = true;
            Input.BeginFrame();
            bool more = true;
            while (more)
            {
                more = false;
                // Awake waits here for the next Engine.Frame, for every component created or
                // activated since the previous frame, while Unity calls Awake at once when an
                // active object is instantiated or activated.
                foreach (var b in Behaviours().Where(b => !b.awoken && b.gameObject.activeInHierarchy).ToList())
                {
                    if (!b.gameObject.activeInHierarchy || b.destroyed) continue;
                    b.awoken = more = true;
                    Call(b, "Awake");
                }
                foreach (var b in Behaviours().Where(b => b.awoken && !b.started).ToList())
                {
                    if (!Runs(b)) continue;
                    b.started = more = true;
                    Call(b, "Start");
                }
            }
            Physics.UpdateContacts();
            RunPhase("Update");
            ResumeCoroutines(false);
            RunPhase("LateUpdate");
            inEndOfFrame = true;
            ResumeCoroutines(true);
            inEndOfFrame = false;
            DestroyPending();
            inFrame = false;
            Input.EndFrame();
            Time.time += Time.deltaTime;
        }

        private static IEnumerable<MonoBehaviour> Behaviours() =>
            components.OfType<MonoBehaviour>().Where(b => !b.destroyed).OrderBy(Order).ThenBy(b => b.id);

        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        private static int Order(Component c)
        {
            if (!orders.TryGetValue(c.GetType(), out int order))
                orders[c.GetType()] = order = c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        internal static bool Runs(Behaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        private static void RunPhase(string method)
        {
            foreach (var b in Behaviours().ToList())
                if (b.started && Runs(b)) Call(b, method);
        }

        internal static MethodInfo Find(Type type, string name, int parameters)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters);
            return methods[(type, name)] = found;
        }

        internal static void Call(Component target, string name, params object[] args)
        {
            var method = Find(target.GetType(), name, args.Length);
            if (method == null) return;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            Step(co);
            if (!co.stopped) coroutines.Add(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            try
            {
                if (!co.routine.MoveNext()) { co.stopped = true; return; }
            }
            catch (Exception e)
            {
                co.stopped = true;
                Debug.LogException(e);
                return;
            }
            co.wait = co.routine.Current;
            co.readyFrame = co.wait is WaitForEndOfFrame && inFrame && !inEndOfFrame ? frameCount : frameCount + 1;
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.stopped || co.readyFrame > frameCount) continue;
                if (endOfFrame != co.wait is WaitForEndOfFrame) continue;
                if (co.wait is WaitForSecondsRealtime w && Time.time < w.until) continue;
                Step(co);
            }
            coroutines.RemoveAll(c => c.stopped);
        }

        internal static void StopCoroutines(Predicate<Coroutine> which)
        {
            foreach (var co in coroutines)
                if (which(co)) co.stopped = true;
        }

        internal static void StopInactiveCoroutines() =>
            StopCoroutines(c => c.owner.destroyed || !c.owner.gameObject.activeInHierarchy);

        internal static void MarkDestroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroyPending) return;
            obj.destroyPending = true;
            pendingDestroy.Add(obj);
        }

        private static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                var obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (obj is GameObject go) DestroyTree(go);
                else if (obj is Component c) DestroyComponent(c);
                else obj.destroyed = true;
            }
            StopInactiveCoroutines();
            coroutines.RemoveAll(c => c.stopped);
        }

        private static void DestroyTree(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var c in go.components.ToList())
                if (c is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
            foreach (Transform child in go.transform) DestroyTree(child.gameObject);
            foreach (var c in go.components) { c.destroyed = true; components.Remove(c); }
            go.destroyed = true;
            go.transform.Attach(null);
            objects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
            c.gameObject.components.Remove(c);
        }

        internal static void Quit()
        {
            foreach (var b in Behaviours().Where(b => b.awoken).ToList()) Call(b, "OnApplicationQuit");
            HasQuit = true;
        }

        /// <summary>
        /// Copies a component's serialized state as Instantiate does: engine components whole, the
        /// scripts' public and [SerializeField] fields, with references into the cloned hierarchy
        /// pointing at the clones.
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Engine).Assembly && from is Component;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (TryClone(f.GetValue(from), f.FieldType, map, out object value)) f.SetValue(to, value);
                }
            }
        }

        private static bool TryClone(object value, Type type, Dictionary<Object, Object> map, out object result)
        {
            result = value;
            if (value == null || value is string || type.IsPrimitive || type.IsEnum || type.IsValueType) return true;
            if (value is Object o)
            {
                if (map.TryGetValue(o, out var mapped)) result = mapped;
                return true;
            }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (TryClone(array.GetValue(i), type.GetElementType(), map, out var item)) copy.SetValue(item, i);
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                Type element = type.GetGenericArguments()[0];
                foreach (var item in (IList)value)
                    list.Add(TryClone(item, element, map, out var copied) ? copied : null);
                result = list;
                return true;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                result = Activator.CreateInstance(value.GetType());
                CopyFields(value, result, map);
                return true;
            }
            return false;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal int readyFrame;
        internal bool stopped;
    }

    public sealed class WaitForEndOfFrame { }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float until;
        /// <summary>
        /// The deadline is taken from the simulated Time.time, which grows by 1/60 s per
        /// Engine.Frame, whereas Unity's WaitForSecondsRealtime counts real, unscaled time.
        /// </summary>
        public WaitForSecondsRealtime(float time) { until = Time.time + time; }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame has a fixed 1/60 s step, unlike Unity, where deltaTime is the measured
        /// duration of the previous frame.
        /// </summary>
        public static float deltaTime => 1f / 60f;
        public static float time { get; internal set; }
    }

    /// <summary>
    /// Only five of Unity's key codes are declared, so any other key does not compile.
    /// </summary>
    public enum KeyCode { None = 0, Return = 13, Space = 32, KeypadEnter = 271, JoystickButton0 = 330 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>The key is down during the next frame (host only).</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        internal static void BeginFrame() { down.UnionWith(pressed); pressed.Clear(); }
        internal static void EndFrame() => down.Clear();
        internal static void Clear() { pressed.Clear(); down.Clear(); }
    }

    public static class Application
    {
        private static string _persistentDataPath;

        public static bool isPlaying { get; internal set; }

        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                    _persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.Create), "mirror-therapy");
                Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
            // The setter is for the host; in Unity persistentDataPath is read-only.
            set => _persistentDataPath = value;
        }

        public static void Quit() => Engine.Quit();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[log] " + message);
        public static void Log(object message, Object context) => Console.WriteLine("[log] " + message + " (" + context?.name + ")");
        public static void LogWarning(object message) => Console.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[error] " + message);

        public static void LogException(Exception exception)
        {
            // Only the first stack-trace line is printed, where Unity's console keeps the whole
            // trace.
            string at = exception.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            Console.WriteLine($"[exception] {exception.GetType().Name}: {exception.Message} {at}");
        }
    }
}
