/*
 * Fetches a player-made arena's JSON by numeric code, falling back to an on-disk copy, and turns
 * it into merged scene geometry. Fetch has to finish first, because Place reads the shared static
 * Data and Code that it sets, and Place fills Info afterwards. Place walks the object list and
 * loads each referenced model once through LoadProp and ParseGlb into a cache kept across arenas.
 * It moves every kept primitive into arena space and appends it to a batch keyed by prop,
 * primitive and tint. Each batch then becomes one static mesh child, and MakeMat builds materials
 * that are reused for batches with the same prop, material and tint.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// Player-made arenas, loaded by their code and placed into the current map.
/// Their data lists what is built and where: every object is a numbered prop with a position,
/// rotation, scale and colour, and the props themselves are glb files under maps/_props.
/// Triangles with the same prop, primitive and tint are merged into one mesh, so the whole
/// arena is a few draw calls.
public static class ArenaLoader
{
    /// The arena's parsed data, or null when none is loaded.
    public static Dictionary<string, object> Data;
    /// <summary>
    /// Set by Fetch before any early exit, so it names the requested arena even when no data
    /// arrives; Place uses it in the parent object's name and the log.
    /// </summary>
    public static long Code;
    /// <summary>
    /// Cleared by Fetch and filled only by a successful Place, e.g. "Custom arena 42 · 130
    /// objects".
    /// </summary>
    public static string Info = "";

    /// <summary>
    /// The {0} slot takes the arena code through string.Format; the key parameter is sent empty.
    /// </summary>
    const string Api = "https://arena-api.vrfs.org/request_arena_2.php?publicKey={0}&key=";

    /// Downloads the arena's data and keeps a copy on disk; the cached copy is used when the download fails.
    public static System.Collections.IEnumerator Fetch(long code, System.Action<string> status)
    {
        // Clearing all shared state first means a skipped or failed fetch leaves no earlier arena
        // behind for Place to build.
        Data = null; Code = code; Info = "";
        // A zero or negative code means no custom arena: Data stays null, so Place returns null.
        if (code <= 0) yield break;
        // The cached copy is named by code, e.g. code 42 is stored as arenas/42.json under the
        // persistent data folder.
        string path = System.IO.Path.Combine(CacheDir, code + ".json");
        string json = null;
        status?.Invoke("Loading the custom arena…");
        using (var req = UnityWebRequest.Get(string.Format(Api, code)))
        {
            // In seconds; a timeout counts as a failed request and falls through to the cached
            // copy.
            req.timeout = 20;
            yield return req.SendWebRequest();
            // Success alone is not enough: the body must start with "{" after leading whitespace,
            // so a reply that is not a JSON object is neither cached nor parsed.
            if (req.result == UnityWebRequest.Result.Success && req.downloadHandler.text.TrimStart().StartsWith("{"))
            {
                json = req.downloadHandler.text;
                // A failed cache write is swallowed; the downloaded data is still used, and only
                // the offline fallback is lost.
                try { System.IO.Directory.CreateDirectory(CacheDir); System.IO.File.WriteAllText(path, json); } catch { }
            }
        }
        // Reached with json still null only when the download failed or was rejected; an
        // unreadable cache file counts as no file.
        if (json == null && System.IO.File.Exists(path)) try { json = System.IO.File.ReadAllText(path); } catch { }
        if (json == null) { Debug.Log($"[arena] {code}: not available"); yield break; }
        // A parse error leaves Data null, which Place treats the same as no arena.
        try { Data = Json.Obj(Json.Parse(json)); }
        catch (System.Exception e) { Debug.LogWarning("[arena] bad data: " + e.Message); Data = null; }
    }

    /// <summary>
    /// Kept across arenas for the life of the program; a failed parse is stored as well, so that id
    /// is never read or parsed again.
    /// </summary>
    static readonly Dictionary<int, Prop> props = new Dictionary<int, Prop>();   // null = no model
    /// <summary>
    /// Material names whose primitives ParseGlb drops, so these pieces never reach a placed arena.
    /// </summary>
    static readonly HashSet<string> EditorOnly = new HashSet<string> { "Control", "Edit", "Delete" };

    /// <summary>
    /// One parsed model: each Prim points into mats through its mat index, and MakeMat looks up
    /// textures in tex by index.
    /// </summary>
    sealed class Prop
    {
        public List<Prim> prims = new List<Prim>();
        public List<Dictionary<string, object>> mats = new List<Dictionary<string, object>>();
        public List<Texture2D> tex = new List<Texture2D>();
    }
    /// <summary>
    /// v, n and uv are parallel arrays of equal length, already in this engine's handedness; idx
    /// holds triangle corners as indices into them.
    /// </summary>
    class Prim { public Vector3[] v, n; public Vector2[] uv; public int[] idx; public int mat; }

    static string CacheDir => System.IO.Path.Combine(Application.persistentDataPath, "arenas");

    /// <summary>
    /// Returns the cached entry when the id was seen before, even a cached null. A file absent from
    /// Pak and a parse exception both yield null, which Place counts as missing.
    /// </summary>
    static Prop LoadProp(int id)
    {
        if (props.TryGetValue(id, out var cached)) return cached;
        Prop prop = null;
        string rel = "maps/_props/" + id + ".glb";
        if (Pak.Has(rel))
            try { prop = ParseGlb(Pak.Bytes(rel)); }
            catch (System.Exception e) { Debug.LogWarning($"[arena] prop {id}: {e.Message}"); }
        props[id] = prop;
        return prop;
    }

    // binary glTF: the JSON chunk, then the binary chunk holding vertex data and embedded PNG
    // textures; each node's first primitive becomes one Prim, minus the editor-only materials
    static Prop ParseGlb(byte[] glb)
    {
        // The GLB header takes 12 bytes; the first chunk's length follows at byte 12 and its type
        // at 16, and the JSON text starts at 20.
        int jsonLen = System.BitConverter.ToInt32(glb, 12);
        var root = Json.Obj(Json.Parse(Encoding.UTF8.GetString(glb, 20, jsonLen)));
        // Skips the JSON chunk and the binary chunk's own 8-byte length and type, so buffer view
        // offsets are added to bin; e.g. jsonLen 1000 gives bin = 1028.
        int bin = 20 + jsonLen + 8;
        var views = Json.Arr(Json.Get(root, "bufferViews"));
        var accs = Json.Arr(Json.Get(root, "accessors"));

        // Copies count*k floats byte for byte from the binary chunk at the buffer view's offset; k
        // is 3 for positions and normals and 2 for texcoords.
        float[] Series(object acc, int k)
        {
            var a = Json.Obj(accs[(int)Json.Num(acc)]);
            var v = Json.Obj(views[(int)Json.Num(Json.Get(a, "bufferView"))]);
            int o = bin + (int)Json.Num(Json.Get(v, "byteOffset")), count = (int)Json.Num(Json.Get(a, "count"));
            var r = new float[count * k]; System.Buffer.BlockCopy(glb, o, r, 0, r.Length * 4);
            return r;
        }
        int[] Indices(object acc)
        {
            var a = Json.Obj(accs[(int)Json.Num(acc)]);
            var v = Json.Obj(views[(int)Json.Num(Json.Get(a, "bufferView"))]);
            int o = bin + (int)Json.Num(Json.Get(v, "byteOffset")), count = (int)Json.Num(Json.Get(a, "count"));
            // Indices are 16-bit (componentType 5123) or 32-bit ints, count*2 or count*4 bytes.
            var r = new int[count];
            if ((int)Json.Num(Json.Get(a, "componentType")) == 5123) for (int i = 0; i < count; i++) r[i] = System.BitConverter.ToUInt16(glb, o + 2 * i);
            else System.Buffer.BlockCopy(glb, o, r, 0, count * 4);
            return r;
        }

        var prop = new Prop();
        // embedded textures
        int imgOff = 0;
        // Images are added in file order, which fixes the positions in prop.tex that MakeMat
        // indexes; the empty-list fallback lets a model without images parse.
        foreach (var im in Json.Arr(Json.Get(root, "images")) ?? new List<object>())
        {
            var view = Json.Obj(views[(int)Json.Num(Json.Get(Json.Obj(im), "bufferView"))]);
            int o = bin + (int)Json.Num(Json.Get(view, "byteOffset")), len = (int)Json.Num(Json.Get(view, "byteLength"));
            var png = new byte[len]; System.Buffer.BlockCopy(glb, o, png, 0, len);
            // The 2x2 size is replaced by the PNG's own size when LoadImage runs; mipmaps are
            // enabled.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.LoadImage(png);
            // Repeat wrapping lets texcoords outside 0..1 tile.
            tex.wrapMode = TextureWrapMode.Repeat;
            prop.tex.Add(tex);
        }
        foreach (var m in Json.Arr(Json.Get(root, "materials")) ?? new List<object>())
            prop.mats.Add(Json.Obj(m));
        var meshes = Json.Arr(Json.Get(root, "meshes"));

        foreach (var n in Json.Arr(Json.Get(root, "nodes")) ?? new List<object>())
        {
            var no = Json.Obj(n);
            // A node without a mesh (a parent or an empty) has nothing to draw.
            if (Json.Get(no, "mesh") == null) continue;
            var prim = Json.Obj(Json.Arr(Json.Get(Json.Obj(meshes[(int)Json.Num(Json.Get(no, "mesh"))]), "primitives"))[0]);
            var attrs = Json.Obj(Json.Get(prim, "attributes"));
            var pos = Series(Json.Get(attrs, "POSITION"), 3);
            var nrm = Json.Get(attrs, "NORMAL") != null ? Series(Json.Get(attrs, "NORMAL"), 3) : null;
            var uv = Json.Get(attrs, "TEXCOORD_0") != null ? Series(Json.Get(attrs, "TEXCOORD_0"), 2) : null;
            // All three arrays get the vertex count, so Place can read n and uv for every vertex
            // even when the file has no normals or texcoords; those entries then stay zero.
            var P = new Prim { v = new Vector3[pos.Length / 3], n = new Vector3[pos.Length / 3],
                               uv = new Vector2[pos.Length / 3], mat = (int)Json.Num(Json.Get(prim, "material")) };
            for (int i = 0; i < P.v.Length; i++)
            {
                P.v[i] = new Vector3(-pos[3 * i], pos[3 * i + 1], pos[3 * i + 2]);          // right-handed → ours
                if (nrm != null) P.n[i] = new Vector3(-nrm[3 * i], nrm[3 * i + 1], nrm[3 * i + 2]);
                if (uv != null) P.uv[i] = new Vector2(uv[2 * i], 1 - uv[2 * i + 1]);       // glTF v runs down
            }
            P.idx = Indices(Json.Get(prim, "indices"));
            for (int i = 0; i < P.idx.Length; i += 3)
            {
                int t = P.idx[i + 1]; P.idx[i + 1] = P.idx[i + 2]; P.idx[i + 2] = t;       // and the winding flips with it
            }
            // The material's name decides whether the primitive is kept; e.g. one on a material
            // named "Edit" is parsed but never added.
            string kind = Json.Str(Json.Get(Json.Obj(prop.mats[P.mat]), "name"));
            if (!EditorOnly.Contains(kind)) prop.prims.Add(P);
        }
        return prop;
    }

    /// One material: with the exact shader, the prop's shading settings from its extras times the
    /// build's tint; otherwise a Standard material with the base colour times the tint.
    static Material MakeMat(Prop p, Dictionary<string, object> m, Color tint, bool exact)
    {
        // pbr, extras and vx may each be absent; each later read checks for null or falls back to
        // a default.
        var pbr = Json.Obj(Json.Get(m, "pbrMetallicRoughness"));
        var extra = Json.Obj(Json.Get(m, "extras")) ?? new Dictionary<string, object>();
        var vx = Json.Obj(Json.Get(extra, "vx"));
        var tex = pbr != null ? Json.Obj(Json.Get(pbr, "baseColorTexture")) : null;
        // A texture index past the loaded images gives no albedo rather than an exception.
        var albedo = tex != null && (int)Json.Num(Json.Get(tex, "index")) < p.tex.Count
            ? p.tex[(int)Json.Num(Json.Get(tex, "index"))] : null;
        var bf = pbr != null ? Json.Arr(Json.Get(pbr, "baseColorFactor")) : null;
        // Missing factor entries default to 1, and a material without baseColorFactor is white.
        Color baked = bf != null ? new Color((float)Json.Num(bf[0], 1), (float)Json.Num(bf[1], 1), (float)Json.Num(bf[2], 1), (float)Json.Num(bf[3], 1)) : Color.white;
        string alphaMode = Json.Str(Json.Get(m, "alphaMode"), "OPAQUE");

        Material mat;
        // This lookup runs on every call; when it returns null, every material takes the Standard
        // path.
        var exactShader = Shader.Find("VRFS/Exact");
        // The exact path needs all three: the map asks for it, the shader exists and the material
        // carries vx settings.
        if (exact && exactShader != null && vx != null)
        {
            // props that carry their shading settings: the exact path
            mat = new Material(exactShader);
            // A missing kind becomes "other", which gets only the tint, texture, lit flag and
            // blend settings below.
            string kind = Json.Str(Json.Get(vx, "k"), "other");
            var tt = Json.Arr(Json.Get(vx, "tint"));
            Color matTint = tt != null ? new Color((float)Json.Num(tt[0], 1), (float)Json.Num(tt[1], 1), (float)Json.Num(tt[2], 1), (float)Json.Num(tt[3], 1)) : Color.white;
            mat.SetColor("_Color", matTint * tint);
            if (albedo != null) mat.SetTexture("_MainTex", albedo);
            if (kind == "lmdetail" || kind == "withbake")
            {
                mat.SetFloat("_UseBC", 1);
                mat.SetFloat("_Bright", (float)Json.Num(Json.Get(vx, "b"), 1));
                mat.SetFloat("_Contrast", (float)Json.Num(Json.Get(vx, "c"), 1));
            }
            if (kind == "std" || kind == "field")
            {
                mat.SetFloat("_Metal", (float)Json.Num(Json.Get(vx, "metal")));
                mat.SetFloat("_Diffuse", 0.96f);
                mat.SetFloat("_Gloss", (float)Json.Num(Json.Get(vx, "gloss"), 0.5));
                mat.SetFloat("_Refl", 1);
            }
            // "unlit" is the only kind left without _Lit, and Place checks this flag later to
            // decide on the probe light.
            if (kind != "unlit") mat.SetFloat("_Lit", 1);
            mat.SetFloat("_Sun", 0);
            // additive wins over alphaMode; both blend cases turn depth writes off, and queue 3100
            // draws after the 3000 used for ordinary alpha blending.
            if (Json.Get(extra, "additive") != null)
                Blend(mat, UnityEngine.Rendering.BlendMode.SrcAlpha, UnityEngine.Rendering.BlendMode.One, false, 3100);
            else if (alphaMode == "BLEND")
                Blend(mat, UnityEngine.Rendering.BlendMode.SrcAlpha, UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha, false, 3000);
            else if (alphaMode == "MASK")
            {
                mat.SetFloat("_Cutoff", (float)Json.Num(Json.Get(m, "alphaCutoff"), 0.5));
                mat.renderQueue = 2450;
            }
            // Only a real boolean true turns culling off; _Cull 0 draws both faces.
            if (Json.Get(m, "doubleSided") is bool ds && ds) mat.SetFloat("_Cull", 0);
        }
        else
        {
            // fallback: a plain Standard material
            mat = new Material(Shader.Find("Standard"));
            // Base colour times tint, e.g. base (1, 0.5, 0.5) and tint (0.5, 1, 1) give (0.5, 0.5,
            // 0.5).
            mat.SetColor("_Color", baked * tint);
            if (albedo != null) mat.SetTexture("_MainTex", albedo);
            mat.SetFloat("_Glossiness", 0.15f);
            mat.SetFloat("_Metallic", 0);
            // MASK is the only alpha mode handled on this path: _Mode 1, the alpha-test keyword
            // and the 2450 queue together make the Standard shader cut out.
            if (alphaMode == "MASK")
            {
                mat.SetFloat("_Mode", 1);
                mat.SetFloat("_Cutoff", (float)Json.Num(Json.Get(m, "alphaCutoff"), 0.5));
                mat.EnableKeyword("_ALPHATEST_ON");
                mat.renderQueue = 2450;
            }
        }
        mat.name = Json.Str(Json.Get(m, "name"), "prop");
        return mat;
    }

    /// <summary>
    /// Writes the blend factors and the depth-write flag as float properties that the shader reads,
    /// then sets the queue.
    /// </summary>
    static void Blend(Material m, UnityEngine.Rendering.BlendMode src, UnityEngine.Rendering.BlendMode dst, bool zwrite, int queue)
    {
        m.SetFloat("_SrcBlend", (float)src);
        m.SetFloat("_DstBlend", (float)dst);
        m.SetFloat("_ZWrite", zwrite ? 1 : 0);
        m.renderQueue = queue;
    }

    /// An object's colour is stored in its extraData.
    static Color ColorOf(object extra)
    {
        // A value that is not a string becomes empty, and any string shorter than 5 characters is
        // treated as having no colour.
        string s = Json.Str(extra, "");
        if (s.Length < 5) return Color.white;
        try
        {
            // extraData is JSON text inside the JSON and is parsed a second time. Channels run 0
            // to 255, a missing channel counts as 255, and alpha is always 1, so r 255, g 128, b 0
            // gives (1, 0.502, 0, 1).
            var c = Json.Obj(Json.Get(Json.Obj(Json.Parse(s)), "Color"));
            return c == null ? Color.white
                : new Color((float)Json.Num(Json.Get(c, "r"), 255) / 255, (float)Json.Num(Json.Get(c, "g"), 255) / 255, (float)Json.Num(Json.Get(c, "b"), 255) / 255, 1);
        }
        catch { return Color.white; }
    }

    /// Place the arena's objects into the scene and return the parent, or null if there's no usable arena data.
    public static GameObject Place(MapLoader.Map map, Transform parent)
    {
        if (Data == null) return null;
        var objs = Json.Arr(Json.Get(Data, "arenaObjectChangeData"));
        if (objs == null) return null;
        var go = new GameObject($"Custom arena {Code}");
        go.transform.SetParent(parent, false);
        // map may be null; exact is then false and the probe light step below never runs.
        bool exact = map != null && map.exact;

        // Triangles are grouped per prop, per primitive and per build tint (only for materials
        // whose extras carry a tint): one mesh and one draw call per group.
        var groups = new Dictionary<(int prop, int prim, int tint), (List<Vector3> v, List<Vector3> n, List<Vector2> u, List<int> t, Color tint)>();
        int count = 0, missing = 0;
        foreach (var e in objs)
        {
            var o = Json.Obj(e);
            // A missing id becomes -1, which is counted as missing without a lookup.
            int id = (int)Json.Num(Json.Get(o, "id"), -1);
            var prop = id >= 0 ? LoadProp(id) : null;
            if (prop == null) { missing++; continue; }
            var pos = Json.Obj(Json.Get(o, "position"));
            var rot = Json.Obj(Json.Get(o, "rotation"));
            // A zero or negative scale falls back to 1.
            float scale = (float)Json.Num(Json.Get(o, "scale"), 1); if (scale <= 0) scale = 1;
            Vector3 p = new Vector3((float)Json.Num(pos != null ? Json.Get(pos, "x") : null), (float)Json.Num(pos != null ? Json.Get(pos, "y") : null), (float)Json.Num(pos != null ? Json.Get(pos, "z") : null));
            Quaternion q = new Quaternion((float)Json.Num(rot != null ? Json.Get(rot, "x") : null), (float)Json.Num(rot != null ? Json.Get(rot, "y") : null),
                                          (float)Json.Num(rot != null ? Json.Get(rot, "z") : null), (float)Json.Num(rot != null ? Json.Get(rot, "w") : null, 1));
            // An all-zero quaternion becomes the identity; any other is normalized so it rotates
            // without scaling.
            if (q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0) q = Quaternion.identity; else q.Normalize();
            Color tint = ColorOf(Json.Get(o, "extraData"));
            // Packs the tint into 24 bits, e.g. (1, 0.5, 0) gives 255<<16 | 127<<8 | 0 = 0xFF7F00;
            // colours that truncate to the same bytes share a group.
            int tintKey = ((int)(tint.r * 255) << 16) | ((int)(tint.g * 255) << 8) | (int)(tint.b * 255);

            for (int k = 0; k < prop.prims.Count; k++)
            {
                var P = prop.prims[k];
                var mex = Json.Obj(Json.Get(prop.mats[P.mat], "extras"));
                // Only primitives whose material extras carry a tint take the object's colour; the
                // rest use key 0xFFFFFF and white, so differently coloured objects still merge
                // there.
                bool colorPiece = mex != null && Json.Get(mex, "tint") != null;
                var key = (id, k, colorPiece ? tintKey : 0xFFFFFF);
                if (!groups.TryGetValue(key, out var g)) groups[key] = g =
                    (new List<Vector3>(), new List<Vector3>(), new List<Vector2>(), new List<int>(), colorPiece ? tint : Color.white);
                // The group's vertex count before this copy is appended; it offsets this copy's
                // indices so they point at its own vertices.
                int s = g.v.Count;
                for (int i = 0; i < P.v.Length; i++)
                {
                    // Each vertex is scaled, then rotated, then moved to the object's position;
                    // normals are only rotated.
                    g.v.Add(p + q * (P.v[i] * scale));
                    g.n.Add(q * P.n[i]);
                    g.u.Add(P.uv[i]);                                    // texcoords ride along
                }
                for (int i = 0; i < P.idx.Length; i++) g.t.Add(s + P.idx[i]);
            }
            count++;
        }

        // Keyed by prop, material index and tint key, so different primitives that share a
        // material and tint reuse one Material.
        var cache = new Dictionary<(int, int, int), Material>();
        foreach (var gkv in groups)
        {
            var (pid, pk, _) = gkv.Key;
            var g = gkv.Value;
            // Groups exist only for props that loaded, so this entry is never null here.
            var prop = props[pid];
            var P = prop.prims[pk];
            if (!cache.TryGetValue((pid, P.mat, gkv.Key.tint), out var mat))
                cache[(pid, P.mat, gkv.Key.tint)] = mat = MakeMat(prop, prop.mats[P.mat], g.tint, exact);
            // A merged group can pass 65,535 vertices, so 32-bit indices are used.
            var mesh = new Mesh { name = $"prop {pid}", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(g.v); mesh.SetNormals(g.n); mesh.SetUVs(0, g.u);
            mesh.SetIndices(g.t, MeshTopology.Triangles, 0);
            var child = new GameObject(mesh.name);
            child.transform.SetParent(go.transform, false);
            // Marked static because arena pieces are built once and placed in the scene without
            // moving afterwards.
            child.isStatic = true;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // lit materials on the exact path take the map's probe light
            if (exact && map.probes != null && mat.HasProperty("_Lit") && mat.GetFloat("_Lit") > 0.5f)
                MapLoader.ProbeLight(mesh, map.probes);
        }

        // count holds objects placed, not meshes; missing and groups.Count are only logged.
        Info = $"Custom arena {Code} · {count} objects";
        Debug.Log($"[arena] {Code}: {count} objects placed, {missing} without a model, {groups.Count} meshes");
        return go;
    }
}
