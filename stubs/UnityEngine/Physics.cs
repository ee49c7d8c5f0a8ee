// Stand-in for the Unity engine (headless): Physics queries and the fixed step, RaycastHit, PhysicsMaterial, Rigidbody.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Approximates Unity physics without an engine. Raycast and SphereCast sweep a ray or sphere
    /// over the enabled, active colliders and keep the nearest hit. Step moves each Rigidbody as a
    /// swept sphere, with up to four contacts per step, bouncing and rubbing by the combined
    /// materials, then pushes it out of any overlap. The live collider list is cached per epoch, so
    /// it is rebuilt at most once per query or step.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum CollisionDetectionMode { ContinuousDynamic = 2 }
    public enum RigidbodyInterpolation { Interpolate = 1 }
    public enum PhysicsMaterialCombine { Average = 0, Maximum = 3 }

    public struct RaycastHit
    {
        internal Collider c;
        internal Vector3 p, n;
        /// <summary>
        /// distance is internal here, while Unity exposes RaycastHit.distance publicly.
        /// </summary>
        internal float distance;
        public Collider collider => c;
        public Vector3 point => p;
        public Vector3 normal => n;
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { this.name = name; }
        public float bounciness { internal get; set; }
        public float dynamicFriction { internal get; set; } = 0.6f;
        public float staticFriction { internal get; set; } = 0.6f;
        public PhysicsMaterialCombine bounceCombine { internal get; set; }
        public PhysicsMaterialCombine frictionCombine { internal get; set; }

        internal static readonly PhysicsMaterial Default = new PhysicsMaterial("Default");

        // The mode of higher precedence wins: Average < Minimum (2) < Multiply (1) < Maximum.
        internal static float Combine(float a, PhysicsMaterialCombine ma, float b, PhysicsMaterialCombine mb)
        {
            int Rank(PhysicsMaterialCombine m) => (int)m == 1 ? 2 : (int)m == 2 ? 1 : (int)m;
            switch ((int)(Rank(ma) >= Rank(mb) ? ma : mb))
            {
                case 1: return a * b;
                case 2: return Math.Min(a, b);
                case 3: return Math.Max(a, b);
                default: return (a + b) / 2f;
            }
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        /// <summary>
        /// Gravity is fixed here and cannot be changed from outside, whereas Unity lets
        /// Physics.gravity be set.
        /// </summary>
        internal static readonly Vector3 gravity = new Vector3(0, -9.81f, 0);
        internal const float Gap = 0.002f;   // contact offset kept between moving shapes and colliders
        // Bumped before each query, step and Move: within one, no game code runs, so the live list and the
        // colliders' transforms are looked at once.
        internal static int epoch;
        static int liveAt = -1;
        static List<Collider> live;

        /// <summary>
        /// queryTriggerInteraction is ignored here, while Unity uses it to decide whether trigger
        /// colliders can be hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, null, true);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, null, true);

        internal static List<Collider> Live()
        {
            if (liveAt == epoch) return live;
            live = new List<Collider>();
            foreach (var c in colliders) if (!c.destroyed && c.enabled && c.gameObject.activeInHierarchy) live.Add(c);
            liveAt = epoch;
            return live;
        }

        // Nearest hit of a ray (r = 0) or a swept sphere. Colliders the sphere starts inside are missed, as in Unity.
        internal static bool Cast(Vector3 o, float r, Vector3 dir, out RaycastHit hit, float max, int mask, Func<Collider, bool> skip, bool fresh = false)
        {
            if (fresh) epoch++;
            hit = default;
            float len = dir.magnitude;
            if (len < 1e-9f || max <= 0) return false;
            Vector3 d = dir / len;
            float best = Math.Min(max, 1e6f);
            foreach (var c in Live())
                if ((mask & (1 << c.gameObject.layer)) != 0 && (skip == null || !skip(c))) c.Cast(o, d, r, ref best, ref hit);
            return (object)hit.c != null;
        }

        // Pushes a sphere out of every collider it overlaps; `touched` gets each push-out normal.
        internal static void Unstick(ref Vector3 p, float r, Func<Collider, bool> skip, Action<Vector3> touched)
        {
            foreach (var c in Live())
            {
                if (skip != null && skip(c)) continue;
                Vector3 n = default;
                if (c.Push(ref p, r, ref n)) touched?.Invoke(n);
            }
        }

        // Called by the frame loop after each FixedUpdate.
        internal static void Step(float dt)
        {
            epoch++;
            foreach (var b in bodies.ToArray()) if (!b.destroyed && b.gameObject.activeInHierarchy) b.Step(dt);
        }

        // ---- geometry (d is a unit direction)
        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float R)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), k = Vector3.Dot(oc, oc) - R * R, h = b * b - k;
            if (k < 0 || b > 0 || h < 0) return -1;
            return -b - MathF.Sqrt(h);
        }

        internal static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R)
        {
            if ((o - ClosestSeg(o, a, b)).sqrMagnitude < R * R) return -1;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard, qb = baba * Vector3.Dot(d, oa) - baoa * bard;
            float qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - R * R * baba, h = qb * qb - qa * qc;
            if (qa > 1e-9f && h >= 0)
            {
                float t = (-qb - MathF.Sqrt(h)) / qa, y = baoa + t * bard;
                if (t >= 0 && y > 0 && y < baba) return t;
            }
            float t1 = RaySphere(o, d, a, R), t2 = RaySphere(o, d, b, R);
            return t1 < 0 ? t2 : t2 < 0 ? t1 : Math.Min(t1, t2);
        }

        // Ray (r = 0) or swept sphere against a two-sided triangle: the distance or -1, with contact point and normal.
        internal static float RayTri(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, out Vector3 p, out Vector3 n)
        {
            Vector3 n0 = Vector3.Cross(b - a, c - a);
            p = default; n = default;
            float nl = n0.magnitude;
            if (nl < 1e-12f) return -1;
            Vector3 f = n0 / nl;
            float s = Vector3.Dot(o - a, f);
            if (s < 0) { f = f * -1f; s = -s; }
            float dn = Vector3.Dot(d, f);
            if (s >= r && dn < 0)
            {
                float t = (s - r) / -dn;
                Vector3 q = o + d * t - f * r;
                if (InTri(q, a, b, c, n0)) { p = q; n = f; return t; }
            }
            if (r <= 0 || s < r && InTri(o - f * s, a, b, c, n0)) return -1;
            float best = -1;
            for (int i = 0; i < 3; i++)
            {
                Vector3 e0 = i == 0 ? a : i == 1 ? b : c, e1 = i == 0 ? b : i == 1 ? c : a;
                float t = RayCapsule(o, d, e0, e1, r);
                if (t < 0 || best >= 0 && t >= best) continue;
                best = t;
                Vector3 at = o + d * t;
                p = ClosestSeg(at, e0, e1); n = (at - p).normalized;
            }
            return best;
        }

        static bool InTri(Vector3 q, Vector3 a, Vector3 b, Vector3 c, Vector3 n0) =>
            Vector3.Dot(Vector3.Cross(b - a, q - a), n0) >= 0 && Vector3.Dot(Vector3.Cross(c - b, q - b), n0) >= 0 &&
            Vector3.Dot(Vector3.Cross(a - c, q - c), n0) >= 0;

        internal static Vector3 ClosestSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = Vector3.Dot(p - a, ab) / Math.Max(Vector3.Dot(ab, ab), 1e-12f);
            return a + ab * Math.Clamp(t, 0f, 1f);
        }

        // Closest point on triangle abc to p (Voronoi regions of the vertices, edges and face).
        internal static Vector3 ClosestTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    public class Rigidbody : Component
    {
        internal Vector3 v, w, force;
        internal Rigidbody() { }

        public float mass { internal get; set; } = 1f;
        public Vector3 linearVelocity { get => v; set => v = value; }
        public Vector3 angularVelocity { get => w; set => w = value; }
        public float linearDamping { internal get; set; }
        public float angularDamping { internal get; set; } = 0.05f;
        public float maxAngularVelocity { internal get; set; } = 7f;
        public Vector3 position { internal get => transform.position; set => transform.position = value; }
        /// <summary>
        /// interpolation is only stored and never applied here; Unity uses it to smooth the drawn
        /// pose between physics steps.
        /// </summary>
        public RigidbodyInterpolation interpolation { internal get; set; }
        public CollisionDetectionMode collisionDetectionMode { internal get; set; }   // motion is always swept

        public void AddForce(Vector3 f) => force += f;

        internal override void OnAttached() { if (!Physics.bodies.Contains(this)) Physics.bodies.Add(this); }
        internal override void Detached() => Physics.bodies.Remove(this);

        // One fixed step: gravity, forces, damping, then the move along the path as a swept sphere (the body's
        // SphereCollider, else a small point), bouncing off what it meets.
        internal void Step(float dt)
        {
            // The body always moves as a single sphere here and all of its own colliders are
            // skipped, whereas Unity moves a body using every collider attached to it.
            var sc = GetComponent<SphereCollider>();
            float r = sc != null ? sc.WorldRadius : 0.05f;
            var mat = sc != null && sc.material != null ? sc.material : PhysicsMaterial.Default;
            Func<Collider, bool> mine = c => c.attachedRigidbody == this;
            v += (Physics.gravity + force / Math.Max(mass, 1e-4f)) * dt;
            force = Vector3.zero;
            v *= 1f / (1f + dt * linearDamping);
            w *= 1f / (1f + dt * angularDamping);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;

            Vector3 p = transform.position;
            float left = dt;
            for (int k = 0; k < 4 && left > 0; k++)
            {
                Vector3 move = v * left;
                float len = move.magnitude;
                if (len < 1e-7f) break;
                Vector3 d = move / len;
                if (!Physics.Cast(p, r, d, out RaycastHit h, len + Physics.Gap, ~0, mine)) { p += move; break; }
                float go = Math.Max(0f, h.distance - Physics.Gap);
                p += d * go;
                left *= 1f - go / len;
                Bounce(h.n, r, mat, h.c.material ?? PhysicsMaterial.Default);
            }
            Physics.Unstick(ref p, r, mine, n => { float vn = Vector3.Dot(v, n); if (vn < 0) v -= n * vn; });
            transform.position = p;
            float wm = w.magnitude;
            if (wm > 1e-4f) transform.rotation = Quaternion.AngleAxis(wm * dt * 57.29578f, w / wm) * transform.rotation;
        }

        // Contact with surface normal n: the normal speed is reflected (bounciness above Unity's 2 m/s threshold),
        // friction acts on the contact point's slip, at most until the sphere rolls.
        void Bounce(Vector3 n, float r, PhysicsMaterial a, PhysicsMaterial b)
        {
            float vn = Vector3.Dot(v, n);
            if (vn >= 0) return;
            float e = -vn > 2f ? PhysicsMaterial.Combine(a.bounciness, a.bounceCombine, b.bounciness, b.bounceCombine) : 0f;
            float mu = PhysicsMaterial.Combine(a.dynamicFriction, a.frictionCombine, b.dynamicFriction, b.frictionCombine);
            v -= n * ((1f + e) * vn);
            Vector3 rc = n * -r, u = v + Vector3.Cross(w, rc), slip = u - n * Vector3.Dot(u, n);
            float sl = slip.magnitude;
            if (sl < 1e-6f || r <= 0) return;
            float j = Math.Min(mu * (1f + e) * -vn, sl / 3.5f);   // a solid sphere: I = 2/5 m r^2
            Vector3 J = slip * (-j / sl);
            v += J;
            w += Vector3.Cross(rc, J) * (2.5f / (r * r));
        }
    }
}
