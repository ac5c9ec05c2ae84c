// Stand-in of the engine's physics (Rigidbody, colliders, raycasts, collisions), written from the plug-in's callers (not the real engine).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Acceleration and Impulse; this stub knows only Force and VelocityChange.
    /// </summary>
    public enum ForceMode { Force, VelocityChange }
    /// <summary>
    /// Unity also has Collide; here only UseGlobal and Ignore exist, and UseGlobal always lets
    /// triggers be hit.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public partial struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // Unity stores the force and applies it during the next physics step; this stub
            // changes linearVelocity at once, as velocity += force × fixedDeltaTime / mass.
            linearVelocity += mode == ForceMode.VelocityChange ? force : force * (Time.fixedDeltaTime / Mathf.Max(mass, 1e-4f));
        }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World box of the collider's local box (lo..hi) through the transform.
        public virtual Bounds bounds => Box(new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f));

        internal Bounds Box(Vector3 lo, Vector3 hi) => Box(transform, lo, hi);

        internal static Bounds Box(Transform transform, Vector3 lo, Vector3 hi)
        {
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < 8; i++)
            {
                var p = transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        // Ray test in world space; box-like colliders are tested as their local box.
        internal virtual bool Hit(Vector3 o, Vector3 d, float max, out RaycastHit hit) => BoxHit(new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f), o, d, max, out hit);

        internal bool BoxHit(Vector3 lo, Vector3 hi, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3 localOrigin = transform.InverseTransformPoint(o), localDir = transform.InverseTransformPoint(o + d) - localOrigin;
            // t0 starts at 0, so a ray starting inside the box hits at distance 0; Unity's
            // raycasts do not detect a collider that contains the ray's origin.
            float t0 = 0f, t1 = float.MaxValue;
            int axis = -1;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? localOrigin.x : a == 1 ? localOrigin.y : localOrigin.z, da = a == 0 ? localDir.x : a == 1 ? localDir.y : localDir.z;
                float mn = a == 0 ? lo.x : a == 1 ? lo.y : lo.z, mx = a == 0 ? hi.x : a == 1 ? hi.y : hi.z;
                if (Math.Abs(da) < 1e-9f) { if (oa < mn || oa > mx) return false; continue; }
                float ta = (mn - oa) / da, tb = (mx - oa) / da;
                if (ta > tb) (ta, tb) = (tb, ta);
                if (ta > t0) { t0 = ta; axis = a; }
                t1 = Math.Min(t1, tb);
                if (t0 > t1) return false;
            }
            if (t0 > max) return false;
            Vector3 n = axis < 0 ? -d : axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            if (axis >= 0) { n = transform.rotation * n; if (Vector3.Dot(n, d) > 0f) n = -n; }
            hit = new RaycastHit(this, o + d * t0, n.normalized, t0);
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Box(center - size * 0.5f, center + size * 0.5f);
        internal override bool Hit(Vector3 o, Vector3 d, float max, out RaycastHit hit) => BoxHit(center - size * 0.5f, center + size * 0.5f, o, d, max, out hit);
    }

    public partial class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// Unity tests a true capsule with its own center and axis direction; this stub has neither
        /// and treats the capsule as its local box, radius by max(height/2, radius) by radius, so
        /// radius 0.5 and height 2 give a 1×2×1 box.
        /// </summary>
        Vector3 Half => new Vector3(radius, Mathf.Max(height / 2f, radius), radius);
        public override Bounds bounds => Box(-Half, Half);
        internal override bool Hit(Vector3 o, Vector3 d, float max, out RaycastHit hit) => BoxHit(-Half, Half, o, d, max, out hit);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Math.Abs(s.x), Mathf.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        public override Bounds bounds { get { float r = WorldRadius; return new Bounds(transform.TransformPoint(center), new Vector3(2 * r, 2 * r, 2 * r)); } }

        internal override bool Hit(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center), m = o - c;
            float r = WorldRadius, b = Vector3.Dot(m, d), q = m.sqrMagnitude - r * r;
            if (q > 0f && b > 0f) return false;
            float disc = b * b - q;
            if (disc < 0f) return false;
            // An origin inside the sphere likewise gives a hit at distance 0, where Unity reports
            // none.
            float t = Mathf.Max(0f, -b - MathF.Sqrt(disc));
            if (t > max) return false;
            Vector3 p = o + d * t;
            hit = new RaycastHit(this, p, (p - c).normalized, t);
            return true;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh is null || sharedMesh.vertices.Count == 0) return new Bounds(transform.position, Vector3.zero);
                var b = sharedMesh.bounds;
                return Box(b.min, b.max);
            }
        }

        internal override bool Hit(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh is null) return false;
            var v = sharedMesh.vertices;
            var tr = sharedMesh.triangles;
            float best = max;
            bool any = false;
            for (int i = 0; i + 2 < tr.Count; i += 3)
            {
                Vector3 a = transform.TransformPoint(v[tr[i]]), b = transform.TransformPoint(v[tr[i + 1]]), c = transform.TransformPoint(v[tr[i + 2]]);
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-9f) continue;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, qv) / det, t = Vector3.Dot(e2, qv) / det;
                if (w < 0f || u + w > 1f || t < 0f || t > best) continue;
                var n = Vector3.Cross(e1, e2).normalized;
                // Triangles are hit from both sides here; Unity's mesh raycasts skip back faces
                // unless Physics.queriesHitBackfaces is set.
                if (Vector3.Dot(n, d) > 0f) n = -n;
                best = t; any = true;
                hit = new RaycastHit(this, o + d * t, n, t);
            }
            return any;
        }
    }

    public partial struct RaycastHit
    {
        internal RaycastHit(Collider c, Vector3 p, Vector3 n, float d) { collider = c; point = p; normal = n; distance = d; }
        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public partial class Collision
    {
        // Built by the physics step (public so a host or test may send one too).
        public Collision(Collider collider, Vector3 relativeVelocity) { this.collider = collider; this.relativeVelocity = relativeVelocity; }
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public GameObject gameObject => collider?.gameObject;
    }

    public static partial class Physics
    {
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, Func<Collider, bool> skip = null)
        {
            var d = direction.normalized;
            if (d.sqrMagnitude < 1e-12f) yield break;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (skip != null && skip(c)) continue;
                if (c.Hit(origin, d, maxDistance, out var h)) yield return h;
            }
        }

        /// <summary>
        /// Unity's default mask is DefaultRaycastLayers, which leaves out the Ignore Raycast layer;
        /// this stub defaults to AllLayers, so that layer is hit too.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        static readonly HashSet<(Rigidbody, Collider)> touching = new HashSet<(Rigidbody, Collider)>();

        // One fixed step: gravity, damping, movement stopped by other colliders, OnCollisionEnter on new contacts.
        internal static void Step(float dt)
        {
            var bodies = Object.FindObjectsOfType<Rigidbody>();
            var now = new HashSet<(Rigidbody, Collider)>();
            foreach (var rb in bodies)
            {
                if (rb.destroyed || rb.isKinematic) continue;
                var v = rb.linearVelocity;
                if (rb.useGravity) v += gravity * dt;
                v *= 1f / (1f + Mathf.Max(0f, rb.linearDamping) * dt);
                Vector3 move = v * dt;
                var own = rb.GetComponentsInChildren<Collider>();
                float reach = own.Length == 0 ? 0f : own.Min(c => Mathf.Min(c.bounds.extents.x, Mathf.Min(c.bounds.extents.y, c.bounds.extents.z)));
                float len = move.magnitude;
                if (len > 1e-6f && own.Length > 0)
                {
                    RaycastHit best = default;
                    bool hit = false;
                    foreach (var h in Hits(rb.position, move, len + reach, AllLayers, QueryTriggerInteraction.Ignore, c => own.Contains(c)))
                        if (!hit || h.distance < best.distance) { best = h; hit = true; }
                    if (hit)
                    {
                        Vector3 rel = v - (best.rigidbody?.linearVelocity ?? Vector3.zero);
                        move = move.normalized * Mathf.Max(0f, best.distance - reach);
                        float into = Vector3.Dot(v, best.normal);
                        if (into < 0f) v -= best.normal * into;
                        if (now.Add((rb, best.collider)) && !touching.Contains((rb, best.collider))) Collide(rb, best.collider, rel);
                    }
                }
                rb.linearVelocity = v;
                rb.position += move;
            }
            // Contacts between bodies whose boxes overlap.
            for (int i = 0; i < bodies.Length; i++)
                for (int j = i + 1; j < bodies.Length; j++)
                {
                    var a = bodies[i].GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled && !c.isTrigger);
                    var b = bodies[j].GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled && !c.isTrigger);
                    if (a is null || b is null || !a.bounds.Intersects(b.bounds)) continue;
                    Vector3 rel = bodies[i].linearVelocity - bodies[j].linearVelocity;
                    if (now.Add((bodies[i], b)) && !touching.Contains((bodies[i], b))) Collide(bodies[i], b, rel);
                    if (now.Add((bodies[j], a)) && !touching.Contains((bodies[j], a))) Collide(bodies[j], a, -rel);
                }
            touching.Clear();
            touching.UnionWith(now);
        }

        static void Collide(Rigidbody rb, Collider other, Vector3 rel)
        {
            var c = new Collision(other, rel);
            // Only OnCollisionEnter is sent, and only to the moving body's own scripts; Unity also
            // messages the other collider's object and sends OnCollisionStay, OnCollisionExit and
            // trigger messages, none of which this stub raises.
            foreach (var m in rb.GetComponents<MonoBehaviour>()) if (m.isActiveAndEnabled) Messages.Send(m, "OnCollisionEnter", c);
        }

        internal static void Reset() => touching.Clear();
    }
}
