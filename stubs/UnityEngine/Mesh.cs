// Stand-in for the Unity engine (headless): Mesh as a data store (getters give copies), its enums, primitive meshes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        // Arrays are replaced, never changed in place, so a shallow clone is safe.
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[][] uvs = new Vector2[8][];
        Color[] cols = new Color[0];
        int[][] subs = { new int[0] };
        Matrix4x4[] poses = new Matrix4x4[0];
        BoneWeight[] weights = new BoneWeight[0];
        Bounds box;

        public Mesh() { }

        static T[] Copy<T>(IList<T> a)
        {
            if (a == null) return new T[0];
            var r = new T[a.Count];
            a.CopyTo(r, 0);
            return r;
        }

        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector2[] uv { get => Copy(uvs[0]); set => uvs[0] = Copy(value); }
        public Color[] colors { internal get => Copy(cols); set => cols = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(poses); set => poses = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        /// <summary>
        /// The format is only stored here and sets no limit, whereas in Unity UInt16 holds meshes
        /// to at most 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { internal get; set; }
        public int vertexCount => verts.Length;
        public Bounds bounds { get => box; set => box = value; }

        // All sub-meshes' triangles in order.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subs) all.AddRange(s);
                return all.ToArray();
            }
            set { subs = new[] { Copy(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            internal get => subs.Length;
            set
            {
                var n = new int[Math.Max(0, value)][];
                for (int i = 0; i < n.Length; i++) n[i] = i < subs.Length ? subs[i] : new int[0];
                subs = n;
            }
        }

        public void SetVertices(IList<Vector3> inVertices) => verts = Copy(inVertices);
        public void SetNormals(IList<Vector3> inNormals) => norms = Copy(inNormals);
        public void SetUVs(int channel, IList<Vector2> uvs) => this.uvs[channel] = Copy(uvs);

        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds = true) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);

        public void SetIndices(IList<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subs.Length) throw new ArgumentException("Mesh.SetIndices: submesh index out of range");
            var n = (int[][])subs.Clone();
            n[submesh] = Copy(indices);
            subs = n;
            if (calculateBounds) RecalculateBounds();
        }

        public void MarkDynamic() { }
        /// <summary>
        /// This stub computes no tangents, unlike Unity, which fills them from the mesh's normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            box = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Area-weighted face normals summed per vertex (split vertices stay split, as in Unity).
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    var f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] = n[a] + f; n[b] = n[b] + f; n[c] = n[c] + f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].magnitude > 1e-12f ? n[i].normalized : Vector3.zero;
            norms = n;
        }

        internal override Object Clone()
        {
            var m = (Mesh)MemberwiseClone();
            m.uvs = (Vector2[][])uvs.Clone();
            return m;
        }

        // The built-in primitives' meshes, for GameObject.CreatePrimitive: plane 10x10 on XZ, quad 1x1 facing -Z,
        // the rest as boxes of their size (sphere and cube 1, capsule and cylinder 1x2x1).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                bool plane = type == PrimitiveType.Plane;
                float h = plane ? 5f : 0.5f;
                var n = plane ? Vector3.up : Vector3.back;
                m.vertices = plane
                    ? new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h) }
                    : new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0) };
                m.normals = new[] { n, n, n, n };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                m.triangles = plane ? new[] { 0, 2, 1, 2, 3, 1 } : new[] { 0, 3, 1, 3, 0, 2 };
                return m;
            }
            var e = new Vector3(0.5f, type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? 1f : 0.5f, 0.5f);
            var v = new List<Vector3>(); var nn = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            var axes = new[] { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) };
            foreach (var f in axes)
            {
                // two axes across the face, u x w = f
                var u = Math.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                var w = Vector3.Cross(f, u);
                int b = v.Count;
                for (int k = 0; k < 4; k++)
                {
                    float su = (k & 1) == 0 ? -1 : 1, sw = (k & 2) == 0 ? -1 : 1;
                    var p = f + u * su + w * sw;
                    v.Add(new Vector3(p.x * e.x, p.y * e.y, p.z * e.z)); nn.Add(f); uv.Add(new Vector2((su + 1) / 2, (sw + 1) / 2));
                }
                t.AddRange(new[] { b, b + 1, b + 2, b + 2, b + 1, b + 3 });
            }
            m.SetVertices(v); m.SetNormals(nn); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            return m;
        }
    }
}
