// Stand-in for the Unity engine (headless): renderers (materials, property blocks, world bounds), mesh filter, text mesh.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's renderers. Each renderer keeps a material array that is copied into
    /// per-renderer instances on the first read of materials, and a property block stored as a
    /// copied dictionary. bounds maps the local box from a mesh, a sprite or an estimated text size
    /// through the transform.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum SkinQuality { Bone2 = 2 }

    public class Renderer : Component
    {

        internal Renderer() { }

        Material[] mats = new Material[0];
        bool instanced;                     // materials already copied for this renderer
        Dictionary<string, object> block = new Dictionary<string, object>();
        Bounds? local;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { internal get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { internal get; set; } = true;
        public int sortingOrder { internal get; set; }
        /// <summary>
        /// localBounds and many other properties here have internal getters, so outside code can
        /// set them but not read them, while Unity's can also be read.
        /// </summary>
        public Bounds localBounds { internal get => local ?? LocalBox() ?? default; set => local = value; }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; }
        }

        // The first read gives this renderer its own copies (Unity's "(Instance)" materials).
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    mats = Array.ConvertAll(mats, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" });
                    instanced = true;
                }
                return (Material[])mats.Clone();
            }
            set { sharedMaterials = value; instanced = true; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.props.Clear();
            foreach (var kv in block) properties.props[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? new Dictionary<string, object>() : new Dictionary<string, object>(properties.props);

        // The box in this object's local space that the renderer draws; null when it draws nothing measurable.
        internal virtual Bounds? LocalBox() => null;

        // World axis-aligned box of the local box's eight corners through the transform.
        public Bounds bounds
        {
            get
            {
                var lb = local ?? LocalBox();
                if (lb == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix;
                Vector3 c = lb.Value.center, e = lb.Value.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }

        internal override Object Clone()
        {
            var r = (Renderer)MemberwiseClone();
            r.mats = (Material[])mats.Clone();
            r.block = new Dictionary<string, object>(block);
            return r;
        }
    }

    public class MeshRenderer : Renderer
    {

        internal MeshRenderer() { }

        internal override Bounds? LocalBox()
        {
            var mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) return mf.sharedMesh.bounds;
            var tm = GetComponent<TextMesh>();
            return tm != null ? tm.Box() : null;
        }
    }

    public sealed class MeshFilter : Component
    {

        internal MeshFilter() { }

        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {

        internal SkinnedMeshRenderer() { }

        Transform[] boneList = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public SkinQuality quality { internal get; set; }
        public bool updateWhenOffscreen { internal get; set; }

        internal override Bounds? LocalBox() => sharedMesh != null ? sharedMesh.bounds : null;
    }

    public sealed class SpriteRenderer : Renderer
    {

        internal SpriteRenderer() { }

        public Sprite sprite { internal get; set; }

        internal override Bounds? LocalBox() => sprite != null ? sprite.bounds : null;
    }

    // A line of text in the world; its box is estimated from the text length, font size and character size.
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        internal TextMesh() { }

        public string text { internal get; set; } = "";
        public Font font { internal get; set; }
        public int fontSize { internal get; set; }
        public FontStyle fontStyle { internal get; set; }
        public float characterSize { internal get; set; } = 1f;
        public TextAnchor anchor { internal get; set; }
        public TextAlignment alignment { internal get; set; }
        public Color color { internal get; set; } = Color.white;

        // One line is fontSize * characterSize / 10 units high (size 13 when unset); a glyph is half as wide.
        internal Bounds Box()
        {
            var lines = (text ?? "").Split('\n');
            int cols = 0;
            foreach (var l in lines) cols = Math.Max(cols, l.Length);
            // Text size is estimated here from character counts, whereas Unity measures the font's
            // glyphs.
            float lh = (fontSize > 0 ? fontSize : 13) * characterSize / 10f, wd = cols * lh * 0.5f, ht = string.IsNullOrEmpty(text) ? 0 : lines.Length * lh;
            string a = anchor.ToString();
            float cx = a.EndsWith("Left") ? wd / 2 : a.EndsWith("Right") ? -wd / 2 : 0;
            float cy = a.StartsWith("Upper") ? -ht / 2 : a.StartsWith("Lower") ? ht / 2 : 0;
            return new Bounds(new Vector3(cx, cy, 0), new Vector3(wd, ht, 0));
        }
    }
}
