// Stand-in for the Unity engine (headless): Shader (named, never null), Material and MaterialPropertyBlock as property stores.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        Shader() { }

        // Any name gives a shader, the same one each time.
        public static Shader Find(string name)
        {
            name = name ?? "";
            // Unity's Shader.Find returns null for a shader it cannot find, which never happens
            // here.
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
    }

    public class Material : Object
    {
        internal Dictionary<string, object> props = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; private set; }
        public int renderQueue { internal get; set; } = -1;
        /// <summary>
        /// Write-only here. Unity's Material.color can also be read.
        /// </summary>
        public Color color { set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        object Get(string name, object fallback) => props.TryGetValue(name, out var v) ? v : fallback;

        public void SetColor(string name, Color value) => props[name] = value;
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetInt(string name, int value) => props[name] = (float)value;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public void SetVector(string name, Vector4 value) => props[name] = value;

        public float GetFloat(string name) => Get(name, null) is float f ? f : 0f;
        public Texture GetTexture(string name) => Get(name, null) as Texture;
        public Vector4 GetVector(string name) => Get(name, null) switch
        {
            Vector4 v => v,
            Color c => new Vector4(c.r, c.g, c.b, c.a),
            _ => Vector4.zero
        };

        // True once set, and for the names every shader here has.
        public bool HasProperty(string name) => props.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        internal override Object Clone() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public MaterialPropertyBlock() { }

        public void Clear() => props.Clear();
        public void SetColor(string name, Color value) => props[name] = value;
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public void SetVectorArray(string name, Vector4[] values) => props[name] = values == null ? null : (Vector4[])values.Clone();
    }
}
