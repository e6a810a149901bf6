// Stand-in of Unity's physics and camera: Ray, RaycastHit, LayerMask, the colliders (box, sphere, capsule),
// Rigidbody, Physics (rays, overlaps and casts tested against the colliders of the active objects in the
// scene) and Camera (perspective projection onto the 1920x1080 screen, origin bottom left).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        /// <summary>The layers of the game's project settings, by index.</summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
            "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke" };

        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string n) => string.IsNullOrEmpty(n) ? -1 : Array.IndexOf(names, n);

        public static int GetMask(params string[] layers)
        {
            int m = 0;
            foreach (var n in layers) { int i = NameToLayer(n); if (i >= 0) m |= 1 << i; }
            return m;
        }
    }

    /// <summary>An oriented box: centre, rotation and half extents.</summary>
    internal struct Box
    {
        public Vector3 c, h;
        public Quaternion q;
        public Box(Vector3 c, Quaternion q, Vector3 h) { this.c = c; this.q = q; this.h = h; }

        public Vector3 ClosestPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(q) * (p - c);
            return c + q * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        }

        public Bounds Bounds
        {
            get
            {
                Vector3 a = q * new Vector3(h.x, 0f, 0f), b = q * new Vector3(0f, h.y, 0f), d = q * new Vector3(0f, 0f, h.z);
                return new Bounds(c, 2f * new Vector3(Math.Abs(a.x) + Math.Abs(b.x) + Math.Abs(d.x),
                    Math.Abs(a.y) + Math.Abs(b.y) + Math.Abs(d.y), Math.Abs(a.z) + Math.Abs(b.z) + Math.Abs(d.z)));
            }
        }

        /// <summary>Slab test in the box's frame; a ray starting inside does not hit, as in Unity.</summary>
        public bool Raycast(Ray ray, float max, out float t, out Vector3 n)
        {
            var iq = Quaternion.Inverse(q);
            Vector3 o = iq * (ray.origin - c), d = iq * ray.direction, ln = Vector3.zero;
            float lo = 0f, hi = max;
            t = 0f; n = Vector3.zero;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(d[a]) < 1e-9f) { if (o[a] < -h[a] || o[a] > h[a]) return false; continue; }
                float t1 = (-h[a] - o[a]) / d[a], t2 = (h[a] - o[a]) / d[a], s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > lo) { lo = t1; ln = Vector3.zero; ln[a] = s; }
                hi = Math.Min(hi, t2);
                if (lo > hi) return false;
            }
            if (ln == Vector3.zero) return false;
            t = lo; n = q * ln;
            return true;
        }
    }

    /// <summary>
    /// A collider. Shapes answer ClosestPoint; the ray, overlap and cast tests are virtual so that a shape
    /// (the terrain's height field, say) can answer them its own way.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The point of the collider nearest p; p itself when it is inside.</summary>
        public virtual Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        /// <summary>Marches the ray by the distance to the shape until it touches (sphere tracing, exact for convex shapes).</summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float t = 0f;
            var p = ray.origin;
            if ((ClosestPoint(p) - p).sqrMagnitude < 1e-10f) return false;
            for (int i = 0; i < 96 && t <= maxDistance; i++)
            {
                var c = ClosestPoint(p);
                float d = (c - p).magnitude;
                if (d < 1e-4f)
                {
                    var o = ray.GetPoint(t - 0.002f);
                    hit = new RaycastHit { point = c, normal = (o - ClosestPoint(o)).normalized, distance = t, collider = this };
                    return true;
                }
                t += d;
                p = ray.GetPoint(t);
            }
            return false;
        }

        /// <summary>Whether the collider comes within r of the segment a-b (a sphere when a == b).</summary>
        public virtual bool OverlapCapsule(Vector3 a, Vector3 b, float r) => Distance(p => Segment(a, b, p)) <= r + 1e-4f;

        /// <summary>Whether the collider overlaps the box of centre c, half extents half and rotation rot.</summary>
        public virtual bool OverlapBox(Vector3 c, Vector3 half, Quaternion rot) => Distance(new Box(c, rot, half).ClosestPoint) <= 1e-3f;

        /// <summary>Distance to a convex set given by its projection, by alternating projections between the two.</summary>
        protected float Distance(Func<Vector3, Vector3> project)
        {
            Vector3 q = project(bounds.center), p = q;
            for (int i = 0; i < 48; i++)
            {
                p = ClosestPoint(q);
                var q2 = project(p);
                bool still = (q2 - q).sqrMagnitude < 1e-10f;
                q = q2;
                if (still) break;
            }
            return (p - q).magnitude;
        }

        internal static Vector3 Segment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        internal static Bounds CapsuleBounds(Vector3 a, Vector3 b, float r)
        {
            var bb = new Bounds(a, Vector3.zero);
            bb.Encapsulate(b);
            bb.size += Vector3.one * (2f * r);
            return bb;
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        internal Box Box => new Box(transform.TransformPoint(center), transform.rotation, Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f);
        public override Bounds bounds => Box.Bounds;
        public override Vector3 ClosestPoint(Vector3 p) => Box.ClosestPoint(p);

        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!Box.Raycast(ray, maxDistance, out float t, out var n)) return false;
            hit = new RaycastHit { point = ray.GetPoint(t), normal = n, distance = t, collider = this };
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        Vector3 C => transform.TransformPoint(center);
        float R { get { var s = Abs(transform.lossyScale); return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        public override Bounds bounds => new Bounds(C, Vector3.one * (2f * R));

        public override Vector3 ClosestPoint(Vector3 p)
        {
            var d = p - C;
            return d.magnitude <= R ? p : C + d.normalized * R;
        }
    }

    /// <summary>A capsule along the local axis of direction (0 x, 1 y, 2 z); its ray test is the base's sphere tracing.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;

        void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            var s = Abs(transform.lossyScale);
            r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            float half = Math.Max(0f, height * s[direction] / 2f - r);
            var c = transform.TransformPoint(center);
            var w = transform.rotation * axis * half;
            a = c - w; b = c + w;
        }

        public override Bounds bounds { get { Shape(out var a, out var b, out float r); return CapsuleBounds(a, b, r); } }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Shape(out var a, out var b, out float r);
            var s = Segment(a, b, p);
            var d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
    }

    /// <summary>A body: its position and rotation are its transform's; its velocity is kept for whoever moves it.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool isKinematic;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => position = p;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers = true;
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        /// <summary>Every enabled collider on an active object in a layer of the mask, hit by the ray.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q))
                if (c.Raycast(ray, out var h, maxDistance)) hits.Add(h);
            return hits.ToArray();
        }

        /// <summary>The nearest hit of the ray.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            bool any = false;
            foreach (var h in RaycastAll(ray, maxDistance, layerMask, q))
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, dir), out hit, maxDistance, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 p, float r, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(layerMask, q, new Bounds(p, Vector3.one * (2f * r)), c => c.OverlapCapsule(p, p, r));

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion rot, int layerMask = ~0,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(layerMask, q, new Box(center, rot, halfExtents).Bounds, c => c.OverlapBox(center, halfExtents, rot));

        public static bool CheckCapsule(Vector3 a, Vector3 b, float r, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(layerMask, q, Collider.CapsuleBounds(a, b, r), c => c.OverlapCapsule(a, b, r)).Length > 0;

        /// <summary>
        /// Sweeps a sphere along the ray: the nearest collider it touches, found by stepping a fraction of the
        /// radius and then halving the step; colliders the sphere overlaps at its start are not hit, as in Unity.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            var dir = direction.normalized;
            float len = Math.Min(maxDistance, 10000f), step = Math.Max(radius * 0.5f, 0.05f);
            bool any = false;
            bool At(Collider c, float s) => c.OverlapCapsule(origin + dir * s, origin + dir * s, radius);
            foreach (var c in Overlap(layerMask, q, Collider.CapsuleBounds(origin, origin + dir * len, radius), c => !At(c, 0f)))
            {
                float free = 0f, t = -1f;
                for (float s = step; free < len; s += step)
                {
                    s = Math.Min(s, len);
                    if (At(c, s)) { t = s; break; }
                    free = s;
                }
                if (t < 0f || (any && free >= hit.distance)) continue;
                for (int i = 0; i < 12; i++)
                {
                    float m = (free + t) / 2f;
                    if (At(c, m)) t = m; else free = m;
                }
                var at = origin + dir * free;
                var p = c.ClosestPoint(at);
                hit = new RaycastHit { point = p, normal = (at - p).normalized, distance = free, collider = c };
                any = true;
            }
            return any;
        }

        /// <summary>Remembers that two colliders do not collide with each other.</summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) throw new ArgumentNullException(a == null ? nameof(a) : nameof(b));
            var k = Key(a, b);
            if (ignore) ignored.Add(k); else ignored.Remove(k);
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => a != null && b != null && ignored.Contains(Key(a, b));

        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        static Collider[] Overlap(int mask, QueryTriggerInteraction q, Bounds near, Func<Collider, bool> test)
        {
            var res = new List<Collider>();
            foreach (var c in Colliders(mask, q))
                if (c.bounds.Intersects(near) && test(c)) res.Add(c);
            return res.ToArray();
        }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.components)
                    if (c is Collider col && col.enabled && (triggers || !col.isTrigger)) yield return col;
            }
        }
    }

    /// <summary>
    /// A perspective camera. It is a MonoBehaviour here so that the engine's OnEnable and OnDisable keep the
    /// list of enabled cameras, whose first is Camera.main.
    /// </summary>
    public class Camera : MonoBehaviour
    {
        static readonly List<Camera> enabledCameras = new List<Camera>();
        public static Camera main => enabledCameras.Count > 0 ? enabledCameras[0] : null;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        /// <summary>The screen's size: the stand-in's window is 1920x1080.</summary>
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;
        public float aspect => (float)pixelWidth / pixelHeight;
        float TanHalf => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        void OnEnable() { if (!enabledCameras.Contains(this)) enabledCameras.Add(this); }
        void OnDisable() => enabledCameras.Remove(this);

        /// <summary>The ray from the near plane through a screen pixel (origin bottom left).</summary>
        public Ray ScreenPointToRay(Vector3 s)
        {
            float t = TanHalf;
            var d = transform.rotation * new Vector3((s.x / pixelWidth * 2f - 1f) * t * aspect, (s.y / pixelHeight * 2f - 1f) * t, 1f);
            return new Ray(transform.position + d * nearClipPlane, d);
        }

        /// <summary>Screen pixel of a world point (origin bottom left); z is its depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            var l = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            float t = TanHalf, z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3((l.x / (z * t * aspect) + 1f) / 2f * pixelWidth, (l.y / (z * t) + 1f) / 2f * pixelHeight, l.z);
        }
    }
}
