// Stand-in for Unity's physics without dynamics: colliders have a world box (the axis-aligned
// bounds of their local box through the object's transform); each frame, overlapping pairs of
// enabled colliders on active objects, one of them a trigger, get OnTriggerEnter / Stay / Exit on
// the behaviours of both objects; RaycastAll returns the colliders whose box the ray enters
// within the distance. Rigidbody only holds its values: nothing falls or collides by itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        internal static readonly HashSet<(Collider, Collider)> contacts = new HashSet<(Collider, Collider)>();

        private static List<Collider> Live() => Engine.components.OfType<Collider>()
            .Where(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy).ToList();

        internal static void UpdateContacts()
        {
            var live = Live();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider a = live[i], b = live[j];
                    // No Rigidbody is needed here, and the test uses axis-aligned world boxes
                    // rather than collider shapes, whereas Unity sends trigger messages only when
                    // one of the pair has a Rigidbody.
                    if ((a.isTrigger || b.isTrigger) && a.gameObject != b.gameObject && a.Bounds().Overlaps(b.Bounds()))
                        now.Add(a.id < b.id ? (a, b) : (b, a));
                }
            foreach (var pair in now)
                Notify(pair, contacts.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in contacts.Where(p => !now.Contains(p)).ToList())
                Notify(pair, "OnTriggerExit");
            contacts.Clear();
            contacts.UnionWith(now);
        }

        private static void Notify((Collider a, Collider b) pair, string message)
        {
            Send(pair.a, pair.b, message);
            Send(pair.b, pair.a, message);
        }

        private static void Send(Collider to, Collider other, string message)
        {
            if (to.destroyed || !to.gameObject.activeInHierarchy) return;
            foreach (var b in to.gameObject.components.OfType<MonoBehaviour>().ToList())
                if (b.started && Engine.Runs(b)) Engine.Call(b, message, other);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Live())
                if (c.Bounds().Enter(ray, out float distance) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = c });
            return hits.ToArray();
        }
    }

    internal struct Box
    {
        public Vector3 min, max;

        public bool Overlaps(Box o) => min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y
            && min.z <= o.max.z && max.z >= o.min.z;

        /// <summary>Distance along the ray to where it enters the box; false from inside or when missed.</summary>
        public bool Enter(Ray ray, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) { distance = 0; return false; }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far && near >= 0;
        }
    }

    /// <summary>
    /// This holds only the collider, while Unity's RaycastHit also gives the point, normal and
    /// distance of the hit.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal abstract (Vector3 center, Vector3 size) LocalBox();

        internal Box Bounds()
        {
            var (center, size) = LocalBox();
            var box = new Box { min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue, float.MinValue) };
            for (int i = 0; i < 8; i++)
            {
                var corner = center + new Vector3(((i & 1) - 0.5f) * size.x, (((i >> 1) & 1) - 0.5f) * size.y, (((i >> 2) & 1) - 0.5f) * size.z);
                Vector3 p = transform.TransformPoint(corner);
                box.min = new Vector3(Math.Min(box.min.x, p.x), Math.Min(box.min.y, p.y), Math.Min(box.min.z, p.z));
                box.max = new Vector3(Math.Max(box.max.x, p.x), Math.Max(box.max.y, p.y), Math.Max(box.max.z, p.z));
            }
            return box;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        internal override (Vector3, Vector3) LocalBox() => (center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2;
        public int direction = 1;

        internal override (Vector3, Vector3) LocalBox()
        {
            float along = Math.Max(height, 2 * radius), across = 2 * radius;
            return (center, new Vector3(direction == 0 ? along : across, direction == 1 ? along : across, direction == 2 ? along : across));
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }
}
