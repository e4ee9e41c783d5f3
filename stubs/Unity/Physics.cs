// Plain stand-in of Unity's physics (UnityEngine): box colliders on their object's layer,
// rigidbodies moved by their velocity with gravity above a ground at y = 0, and overlap, ray and
// sphere-cast queries that test the boxes. No real physics engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public static class LayerMask
    {
        static readonly List<string> s_layers = new List<string>
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character",
            "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "item", "effect"
        };

        /// <summary>
        /// Indices come from this fixed list, not from the project's layer settings as in Unity; an
        /// unknown name gives -1 in both.
        /// </summary>
        public static int NameToLayer(string name) { return s_layers.IndexOf(name); }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int i = s_layers.IndexOf(n);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    /// <summary>A box (centre and size, relative to its object's position) on the object's layer.</summary>
    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool enabled = true;

        /// <summary>
        /// The box ignores the object's rotation and scale, unlike Unity, whose bounds enclose the
        /// rotated and scaled collider in world space.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + center, size);

        internal override void OnAdded() { s_all.Add(this); }
        internal override void Remove() { s_all.Remove(this); base.Remove(); }

        internal bool Hittable(int mask)
        {
            return enabled && !m_destroyed && gameObject.activeInHierarchy && (mask & (1 << gameObject.layer)) != 0;
        }
    }

    public class Joint : Component { }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_all = new List<Rigidbody>();
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;

        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        internal override void OnAdded() { s_all.Add(this); }
        internal override void Remove() { s_all.Remove(this); base.Remove(); }

        /// <summary>
        /// Unity has no built-in ground, but here positions are clamped to y = 0; gravity is a
        /// fixed 9.81 rather than Physics.gravity, and angularVelocity is never applied.
        /// </summary>
        internal static void StepAll(float dt)
        {
            foreach (Rigidbody b in s_all.ToArray())
            {
                if (!b.gameObject.activeInHierarchy) continue;
                if (b.useGravity) b.linearVelocity.y -= 9.81f * dt;
                Vector3 p = b.transform.position + b.linearVelocity * dt;
                if (p.y < 0f)
                {
                    p.y = 0f;
                    if (b.linearVelocity.y < 0f) b.linearVelocity.y = 0f;
                }
                b.transform.position = p;
            }
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>
        /// The QueryTriggerInteraction argument is ignored here and in the other two queries,
        /// unlike Unity, where it decides whether triggers are hit.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (Collider c in Collider.s_all)
            {
                if (n >= results.Length) break;
                if (!c.Hittable(layerMask)) continue;
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            foreach (Collider c in Collider.s_all)
            {
                float d;
                // As in Unity, a ray that starts inside a box does not hit it.
                if (c.Hittable(layerMask) && Slab(origin, dir, c.bounds, out d) && d > 0f && d <= maxDistance) return true;
            }
            return false;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Collider.s_all)
            {
                if (!c.Hittable(layerMask)) continue;
                // The sphere's sweep is taken as a ray against the box grown by the radius.
                Bounds b = c.bounds;
                Bounds grown = new Bounds(b.center, b.size + Vector3.one * (2f * radius));
                float d;
                if (!Slab(origin, dir, grown, out d) || d > maxDistance) continue;
                if (d <= 0f) hits.Add(new RaycastHit { collider = c, point = Vector3.zero, distance = 0f });
                else hits.Add(new RaycastHit { collider = c, point = b.ClosestPoint(origin + dir * d), distance = d });
            }
            return hits.ToArray();
        }

        // Distance along the ray to the box, negative or zero when it starts inside.
        static bool Slab(Vector3 o, Vector3 d, Bounds b, out float dist)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z };
            float[] mins = { b.min.x, b.min.y, b.min.z }, maxs = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) { dist = 0f; return false; }
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            dist = tmin;
            return tmax >= Math.Max(tmin, 0f);
        }
    }
}
