// Stand-in for the Unity engine (headless): colliders (box, sphere, mesh) and the CharacterController.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>
    /// Carries no data here. Unity's ControllerColliderHit gives the collider, point, normal and
    /// move direction of the contact.
    /// </summary>
    public class ControllerColliderHit
    {
        internal ControllerColliderHit() { }
    }

    // Base collider. Box and mesh colliders are tested as world-space triangles, cached until the transform moves.
    public class Collider : Component
    {
        internal Collider() { }
        bool on = true;
        Vector3[] tris, key;
        Vector3 lo, hi;
        internal bool dirty;
        int seenAt = -1;
        // big meshes: triangle indices binned in an XZ grid over the bounds
        int gx, gz, mark;
        float cx, cz;
        int[][] cells;
        int[] seen;
        readonly List<int> near = new List<int>();

        public bool enabled { internal get => on; set => on = value; }
        public PhysicsMaterial material { internal get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal override void OnAttached() { if (!Physics.colliders.Contains(this)) Physics.colliders.Add(this); }
        internal override void Detached() => Physics.colliders.Remove(this);

        internal virtual Vector3[] LocalTris() => null;

        Vector3[] Tris()
        {
            if (!dirty && seenAt == Physics.epoch) return tris;
            seenAt = Physics.epoch;
            var t = transform;
            Vector3[] k = { t.TransformPoint(Vector3.zero), t.TransformPoint(Vector3.right), t.TransformPoint(Vector3.up), t.TransformPoint(Vector3.forward) };
            if (!dirty && key != null && k[0] == key[0] && k[1] == key[1] && k[2] == key[2] && k[3] == key[3]) return tris;
            key = k; dirty = false;
            var l = LocalTris();
            tris = l == null || l.Length < 3 ? null : new Vector3[l.Length - l.Length % 3];
            if (tris == null) return null;
            var m = t.localToWorldMatrix;
            lo = hi = m.MultiplyPoint3x4(l[0]);
            for (int i = 0; i < tris.Length; i++) { tris[i] = m.MultiplyPoint3x4(l[i]); lo = Min(lo, tris[i]); hi = Max(hi, tris[i]); }
            int nt = tris.Length / 3;
            gx = gz = nt < 64 ? 1 : Math.Min(128, (int)Math.Sqrt(nt / 4.0));
            cx = Math.Max((hi.x - lo.x) / gx, 1e-4f); cz = Math.Max((hi.z - lo.z) / gz, 1e-4f);
            var lists = new List<int>[gx * gz];
            for (int i = 0; i < nt; i++)
            {
                Vector3 a = tris[i * 3], b = tris[i * 3 + 1], c = tris[i * 3 + 2];
                Cells(Min(Min(a, b), c), Max(Max(a, b), c), out int x0, out int x1, out int z0, out int z1);
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++) (lists[z * gx + x] ??= new List<int>()).Add(i * 3);
            }
            cells = Array.ConvertAll(lists, q => q?.ToArray() ?? Array.Empty<int>());
            seen = new int[nt]; mark = 0;
            return tris;
        }

        void Cells(Vector3 l, Vector3 h, out int x0, out int x1, out int z0, out int z1)
        {
            x0 = Math.Clamp((int)((l.x - lo.x) / cx), 0, gx - 1); x1 = Math.Clamp((int)((h.x - lo.x) / cx), 0, gx - 1);
            z0 = Math.Clamp((int)((l.z - lo.z) / cz), 0, gz - 1); z1 = Math.Clamp((int)((h.z - lo.z) / cz), 0, gz - 1);
        }

        // First vertex index of each triangle whose box meets [l, h].
        List<int> Near(Vector3 l, Vector3 h)
        {
            near.Clear();
            if (Apart(l, h, lo, hi)) return near;
            Cells(l, h, out int x0, out int x1, out int z0, out int z1);
            if (++mark == int.MaxValue) { Array.Clear(seen); mark = 1; }
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    foreach (int i in cells[z * gx + x])
                    {
                        if (seen[i / 3] == mark) continue;
                        seen[i / 3] = mark;
                        Vector3 a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        if (!Apart(l, h, Min(Min(a, b), c), Max(Max(a, b), c))) near.Add(i);
                    }
            return near;
        }

        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        static bool Apart(Vector3 lo1, Vector3 hi1, Vector3 lo2, Vector3 hi2) =>
            hi1.x < lo2.x || hi2.x < lo1.x || hi1.y < lo2.y || hi2.y < lo1.y || hi1.z < lo2.z || hi2.z < lo1.z;

        // Ray (r = 0) or swept sphere from o along unit d; keeps the nearest hit closer than best.
        internal virtual void Cast(Vector3 o, Vector3 d, float r, ref float best, ref RaycastHit hit)
        {
            var t = Tris();
            if (t == null) return;
            Vector3 e = o + d * best, rr = new Vector3(r, r, r);
            foreach (int i in Near(Min(o, e) - rr, Max(o, e) + rr))
            {
                Vector3 a = t[i], b = t[i + 1], c = t[i + 2];
                float h = Physics.RayTri(o, d, r, a, b, c, out Vector3 p, out Vector3 n);
                if (h >= 0 && h < best) { best = h; hit = new RaycastHit { c = this, p = p, n = n, distance = h }; }
            }
        }

        // Moves a sphere (p, r) out of this collider; n is the push-out normal.
        internal virtual bool Push(ref Vector3 p, float r, ref Vector3 n)
        {
            var t = Tris();
            if (t == null) return false;
            Vector3 rr = new Vector3(r, r, r);
            bool any = false;
            foreach (int i in Near(p - rr, p + rr).ToArray())
            {
                Vector3 a = t[i], b = t[i + 1], c = t[i + 2], f = Vector3.Cross(b - a, c - a);
                if (f.sqrMagnitude < 1e-20f) continue;
                Vector3 v = p - Physics.ClosestTri(p, a, b, c);
                float dd = v.sqrMagnitude;
                if (dd >= r * r) continue;
                float dist = MathF.Sqrt(dd);
                Vector3 m = dist > 1e-6f ? v / dist : f.y < 0 ? f.normalized * -1f : f.normalized;
                p += m * (r - dist); n = m; any = true;
            }
            return any;
        }

        internal float MaxScale()
        {
            var s = transform.lossyScale;
            return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    public class BoxCollider : Collider
    {
        internal BoxCollider() { }
        Vector3 sz = Vector3.one;
        /// <summary>
        /// Internal here, so scripts outside this assembly cannot move the box off the transform's
        /// origin, while Unity lets them set BoxCollider.center.
        /// </summary>
        internal Vector3 center;
        public Vector3 size { internal get => sz; set { sz = value; dirty = true; } }

        internal override Vector3[] LocalTris()
        {
            var k = new Vector3[8];
            for (int i = 0; i < 8; i++) k[i] = center + new Vector3(((i & 1) - 0.5f) * sz.x, ((i >> 1 & 1) - 0.5f) * sz.y, ((i >> 2 & 1) - 0.5f) * sz.z);
            int[] q = { 0, 2, 6, 4, 1, 3, 7, 5, 0, 1, 5, 4, 2, 3, 7, 6, 0, 1, 3, 2, 4, 5, 7, 6 };
            var t = new Vector3[36];
            for (int f = 0; f < 6; f++)
            {
                int a = q[f * 4], b = q[f * 4 + 1], c = q[f * 4 + 2], d = q[f * 4 + 3];
                t[f * 6] = k[a]; t[f * 6 + 1] = k[b]; t[f * 6 + 2] = k[c];
                t[f * 6 + 3] = k[a]; t[f * 6 + 4] = k[c]; t[f * 6 + 5] = k[d];
            }
            return t;
        }

        // As an oriented box, so a sphere whose centre got inside is pushed out through the nearest face.
        internal override bool Push(ref Vector3 p, float r, ref Vector3 n)
        {
            var t = transform;
            Vector3 c = t.TransformPoint(center), l = Vector3.zero, q = c;
            var ax = new Vector3[3]; var e = new float[3];
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                Vector3 u = Vector3.zero; u[i] = sz[i] / 2f;
                Vector3 h = t.TransformPoint(center + u) - c;
                e[i] = h.magnitude; ax[i] = e[i] > 1e-9f ? h / e[i] : Vector3.zero;
                l[i] = Vector3.Dot(p - c, ax[i]);
                if (Math.Abs(l[i]) > e[i]) inside = false;
                q += ax[i] * Math.Clamp(l[i], -e[i], e[i]);
            }
            if (!inside)
            {
                Vector3 v = p - q;
                float dist = v.magnitude;
                if (dist >= r || dist < 1e-9f) return false;
                n = v / dist; p += n * (r - dist);
                return true;
            }
            int k = 0;
            for (int i = 1; i < 3; i++) if (e[i] - Math.Abs(l[i]) < e[k] - Math.Abs(l[k])) k = i;
            n = ax[k] * (l[k] < 0 ? -1f : 1f);
            p += n * (e[k] - Math.Abs(l[k]) + r);
            return true;
        }
    }

    /// <summary>
    /// The sphere is always centred on transform.position, with no centre offset, unlike Unity's
    /// SphereCollider.center.
    /// </summary>
    public class SphereCollider : Collider
    {
        internal SphereCollider() { }
        float rad = 0.5f;
        public float radius { internal get => rad; set => rad = value; }
        internal float WorldRadius => rad * MaxScale();

        internal override void Cast(Vector3 o, Vector3 d, float r, ref float best, ref RaycastHit hit)
        {
            Vector3 c = transform.position;
            float R = WorldRadius, h = Physics.RaySphere(o, d, c, R + r);
            if (h < 0 || h >= best) return;
            Vector3 n = (o + d * h - c).normalized;
            best = h; hit = new RaycastHit { c = this, p = c + n * R, n = n, distance = h };
        }

        internal override bool Push(ref Vector3 p, float r, ref Vector3 n)
        {
            Vector3 v = p - transform.position;
            float R = WorldRadius + r, dist = v.magnitude;
            if (dist >= R) return false;
            n = dist > 1e-6f ? v / dist : Vector3.up;
            p += n * (R - dist);
            return true;
        }
    }

    /// <summary>
    /// Has no convex setting and always tests the mesh's own triangles, while Unity's MeshCollider
    /// can also be made convex.
    /// </summary>
    public class MeshCollider : Collider
    {
        internal MeshCollider() { }
        Mesh mesh;
        public Mesh sharedMesh { internal get => mesh; set { mesh = value; dirty = true; } }

        internal override Vector3[] LocalTris()
        {
            if (mesh == null) return null;
            var v = mesh.vertices; var ix = mesh.triangles;
            var t = new Vector3[ix.Length];
            for (int i = 0; i < ix.Length; i++) t[i] = v[ix[i]];
            return t;
        }
    }

    // A capsule standing upright at transform.position + center (rotation and scale are not applied). Move slides it
    // along the colliders, climbs steps up to stepOffset, keeps to the ground and reports what it touched.
    public class CharacterController : Collider
    {
        internal CharacterController() { }
        Vector3 ctr;
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { internal get => ctr; set => ctr = value; }
        public float skinWidth { internal get; set; } = 0.08f;
        public float slopeLimit { internal get; set; } = 45f;
        public float stepOffset { internal get; set; } = 0.3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        void Ends(Vector3 pos, out Vector3 a, out Vector3 b)
        {
            float h = Math.Max(height / 2f - radius, 0f);
            a = pos + ctr - new Vector3(0, h, 0); b = pos + ctr + new Vector3(0, h, 0);
        }

        internal override void Cast(Vector3 o, Vector3 d, float r, ref float best, ref RaycastHit hit)
        {
            Ends(transform.position, out Vector3 a, out Vector3 b);
            float h = Physics.RayCapsule(o, d, a, b, radius + r);
            if (h < 0 || h >= best) return;
            Vector3 at = o + d * h, n = (at - Physics.ClosestSeg(at, a, b)).normalized;
            best = h; hit = new RaycastHit { c = this, p = at - n * r, n = n, distance = h };
        }

        internal override bool Push(ref Vector3 p, float r, ref Vector3 n)
        {
            Ends(transform.position, out Vector3 a, out Vector3 b);
            Vector3 v = p - Physics.ClosestSeg(p, a, b);
            float R = radius + r, dist = v.magnitude;
            if (dist >= R) return false;
            n = dist > 1e-6f ? v / dist : Vector3.up;
            p += n * (R - dist);
            return true;
        }

        // The controller meets static colliders only: not itself, not bodies (the ball is pushed by the game).
        bool Skip(Collider c) => c == this || c.attachedRigidbody != null;

        // Sweeps the capsule (as spheres along its axis) from pos; the free distance, and the hit that stopped it.
        float Sweep(Vector3 pos, Vector3 dir, float dist, out RaycastHit hit)
        {
            hit = default;
            if (dist <= 0) return 0;
            Ends(pos, out Vector3 a, out Vector3 b);
            int n = Math.Max(1, (int)Math.Ceiling((b - a).magnitude / Math.Max(radius, 0.05f)));
            float best = dist + Physics.Gap;
            for (int i = 0; i <= n; i++)
                if (Physics.Cast(a + (b - a) * ((float)i / n), radius, dir, out RaycastHit h, best, ~0, Skip) && h.distance < best) { best = h.distance; hit = h; }
            return (object)hit.c == null ? dist : Math.Clamp(best - Physics.Gap, 0f, dist);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            Physics.epoch++;
            Vector3 start = transform.position;
            var flags = Move(motion, start, isGrounded ? stepOffset : 0f, out Vector3 p, out Vector3 ground);
            // A step that ended on a slope steeper than slopeLimit is taken back: the move is tried again without it.
            if ((flags & CollisionFlags.Below) != 0 && ground.y < Math.Cos(slopeLimit * Math.PI / 180) && p.y > start.y + 1e-3f)
                flags = Move(motion, start, 0f, out p, out ground);
            transform.position = p;
            float dt = Time.deltaTime;
            velocity = dt > 0 ? (p - start) / dt : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            if (flags != CollisionFlags.None)
                foreach (var c in gameObject.components.ToArray()) if (c is MonoBehaviour mb) mb.Send("OnControllerColliderHit", new ControllerColliderHit());
            return flags;
        }

        CollisionFlags Move(Vector3 motion, Vector3 start, float lift, out Vector3 p, out Vector3 ground)
        {
            var flags = CollisionFlags.None;
            p = start; ground = Vector3.up;
            Ends(p, out Vector3 a, out Vector3 b);
            // out of anything it overlaps first
            for (int i = 0; i <= 2; i++)
            {
                Vector3 s = Vector3.Lerp(a, b, i / 2f), s0 = s;
                Physics.Unstick(ref s, radius, Skip, null);
                p += s - s0; a += s - s0; b += s - s0;
            }
            Vector3 side = new Vector3(motion.x, 0, motion.z);
            if (side.sqrMagnitude < 1e-12f) lift = 0;
            float up = lift + Math.Max(motion.y, 0f), down = lift - Math.Min(motion.y, 0f);
            // up (the jump, and the step height)
            float go = Sweep(p, Vector3.up, up, out RaycastHit h);
            p += Vector3.up * go;
            if ((object)h.c != null && motion.y > 0) flags |= CollisionFlags.Above;
            down -= up - go;
            // sideways, sliding along what it meets
            for (int k = 0; k < 3 && side.sqrMagnitude > 1e-12f; k++)
            {
                float len = side.magnitude;
                Vector3 d = side / len;
                go = Sweep(p, d, len, out h);
                p += d * go;
                if ((object)h.c == null) break;
                flags |= CollisionFlags.Sides;
                Vector3 n = new Vector3(h.n.x, 0, h.n.z);
                if (n.sqrMagnitude < 1e-8f) break;
                n = n.normalized;
                side = d * (len - go);
                side -= n * Vector3.Dot(side, n);
            }
            // down (gravity, and back off the step)
            go = Sweep(p, Vector3.down, Math.Max(down, 0f), out h);
            p += Vector3.down * go;
            if ((object)h.c != null) { flags |= CollisionFlags.Below; ground = h.n; }
            // ground snapping: a grounded controller that walks off a small drop stays on the ground
            else if (isGrounded && motion.y <= 0)
            {
                go = Sweep(p, Vector3.down, stepOffset, out h);
                if ((object)h.c != null && h.n.y >= Math.Cos(slopeLimit * Math.PI / 180)) { p += Vector3.down * go; flags |= CollisionFlags.Below; ground = h.n; }
            }
            return flags;
        }
    }
}
