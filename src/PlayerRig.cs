using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One player built from the rig table (body/rig.json): its parts, hierarchy and offsets
/// </summary>
public partial class PlayerRig
{
    /// <summary>
    /// one row of the rig table: name, parent index, part, drive, slot, group and local offsets
    /// </summary>
    private class Node
    {
        public string name, part, drive, slot, group;
        public int parent;
        public Vector3 pos, scale = Vector3.one;
        public Quaternion rot = Quaternion.identity;
    }

    private static List<Node> _nodes;

    public readonly ReplayPlayer p;
    public readonly GameObject root;
    public Transform head, legL, legR;

    /// <summary>
    /// the body's own head bone, its rest rotation, and the frame the nod turns in
    /// </summary>
    private Transform headBone;
    private Quaternion headBoneRest, headBoneFrame;
    private const float HeadDown = 10.7f;
    private const float HeadUp = 49.3f;
    private const float HeadEase = 4f;
    public static float? TestNod = null;                  // forced head pitch, down positive

    private readonly Transform calL, calR, footL, footR;
    private Transform body;
    private SkinnedMeshRenderer headPart;  // the head itself, which hats are fitted to
    private Mesh bareHead;                 // an undressed one, which each recorded hat moulds itself over
    private float nextItemTry;
    private bool gloves;
    private Texture2D jersey;              // kit texture, once requested
    private string jerseyId;
    private Texture kitTex;
    private bool pov;

    public static Material PlayerMat(Texture tex, Color col)
    {
        // Falls back to the Standard shader where VRFS/Player is not found.
        var m = new Material(Shader.Find("VRFS/Player") ?? Shader.Find("Standard"));
        if (tex != null) m.SetTexture("_MainTex", tex);
        m.SetColor("_Color", col);

        return m;
    }

    private static string BodyFile(string f) => "body/" + f;

    public static readonly Color Red = new Color(0.95f, 0.27f, 0.17f),
        Blue = new Color(0.22f, 0.50f, 0.95f);
    public static readonly Color HeadCol = new Color(0.277f, 0.299f, 0.321f);
    private static readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();

    /// <summary>
    /// the rendered bounds of one foot's enabled renderers; false when there are none
    /// </summary>
    public bool FootBounds(bool right, out Bounds b)
    {
        b = default;
        bool any = false;
        var t = right ? footR : footL;
        if (t == null) return false;
        foreach (var r in t.GetComponentsInChildren<Renderer>())
            if (r.enabled && r.gameObject.activeInHierarchy) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }

        return any;
    }

    public bool Visible { get; private set; }   // rendered this frame

    /// <summary>
    /// the viewer's own player, seen from inside the head: every head renderer off and
    /// the badges hidden, until turned back
    /// </summary>
    public void SetPov(bool on)
    {
        // Turning POV off twice does nothing. Turning it on again re-applies, which also hides
        // head items added since the last call.
        if (pov == on && !on) return;
        pov = on;
        foreach (var r in head.GetComponentsInChildren<Renderer>(true)) r.enabled = !on;
        foreach (var b in head.GetComponentsInChildren<Billboard>(true))
            b.hide = on;
    }

    /// <summary>
    /// where the replay camera stands: the head
    /// </summary>
    public Vector3 HeadPos => head.position;

    /// <summary>
    /// a plain shirt colour on every kit renderer
    /// </summary>
    public void SetShirt(Color c)
    {
        mpb.Clear();
        mpb.SetColor("_Color", c);
        foreach (var r in kit) r.SetPropertyBlock(mpb);
    }

    public void SetGloves(bool g)
    {
        gloves = g;
        foreach (var o in legGroup) o.SetActive(!g);
        foreach (var o in gloveGroup) o.SetActive(g);
    }

    public Transform FootL => footL;
    public Transform FootR => footR;

    private readonly List<Renderer> kit = new List<Renderer>();   // the tshirt renderers: the kit texture's owners
    private readonly Dictionary<string, Transform> slots = new Dictionary<string, Transform>();
    private readonly List<GameObject> legGroup = new List<GameObject>(), gloveGroup = new List<GameObject>();
    private readonly Dictionary<string, List<Renderer>> defaults = new Dictionary<string, List<Renderer>>();
    private readonly List<(string slot, string file, string key)> wanted = new List<(string, string, string)>();
    private readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();

    /// <summary>
    /// the team the kit is drawn for: -2 forces a redraw
    /// </summary>
    private int shownTeam = -2;

    public PlayerRig(ReplayPlayer player, Transform parent)
    {
        p = player;
        // The player's id names the root when there is no name.
        root = new GameObject(string.IsNullOrEmpty(p.name) ? p.id : p.name.Trim());
        root.transform.SetParent(parent, false);
        LoadTable();
        // one transform per node, parents always listed before their children
        var tr = new Transform[_nodes.Count];
        for (int i = 0; i < _nodes.Count; i++)
        {
            var n = _nodes[i];
            var go = new GameObject(n.name);
            // Parents must come before their children in the table, or tr[n.parent] is still null
            // here.
            go.transform.SetParent(n.parent < 0 ? root.transform : tr[n.parent], false);
            // Root nodes keep an identity local transform; the table's offsets apply only under a
            // parent.
            if (n.parent >= 0) { go.transform.localPosition = n.pos; go.transform.localRotation = n.rot; go.transform.localScale = n.scale; }
            tr[i] = go.transform;
            if (n.parent < 0)
            {
                if (n.name == "head") head = go.transform;
                else if (n.name == "legL") legL = go.transform;
                else if (n.name == "legR") legR = go.transform;
            }

            // Any calibration node not named legL is taken as the right one.
            if (n.drive == "calib") { if (n.name == "legL") calL = go.transform; else calR = go.transform; }
            if (n.drive == "foot") { if (n.name == "footL") footL = go.transform; else footR = go.transform; }
            if (n.part != null) AddPart(go, n.part);
            if (n.name == "bodyMesh") body = go.transform;
            if (n.part == "head") { headPart = go.GetComponent<SkinnedMeshRenderer>(); bareHead = headPart.sharedMesh; }
            if (n.slot != null) slots[n.slot] = go.transform;
            if (n.group == "legs") legGroup.Add(go);
            else if (n.group == "gloves") { gloveGroup.Add(go); go.SetActive(false); }
        }

        // SkinHead needs body and headPart, both found only by the loop above.
        SkinHead();
        Name();
        ShirtText();
        RequeueItems();
    }

    /// <summary>
    /// every { key, file } this player wears: the singles once, every pair also
    /// with its mirrored 'r' file
    /// </summary>
    public static IEnumerable<(string, string)> ItemKeys(ReplayPlayer p)
    {
        foreach (string c in new[] { "hat", "glass", "mouth" })
            if (Worn(p, c) is string f) yield return (f, f);
        foreach (string c in new[] { "boots", "shinpads", "glove" })
            if (Worn(p, c) is string f)
            {
                yield return (f, f);
                // The mirrored entry keeps the unmirrored file as its key.
                yield return (f + "r", f);   // mirrored: it cannot look twice the same on both sides
            }
    }

    /// <summary>
    /// the shirt item, whose id names the jersey picture; null when none is worn
    /// </summary>
    public static string JerseyId(ReplayPlayer p) => Worn(p, "tshirt");

    /// <summary>
    /// the one flag off a clothes key: "def_*" asks to wear nothing; the Studio look for the slot
    /// comes over it
    /// </summary>
    private static string Worn(ReplayPlayer p, string clothes)
    {
        p.clothes.TryGetValue(clothes, out var f);
        // The def_ prefix is matched ignoring case. Empty and missing entries also mean nothing is
        // worn.
        return Studio.Item(Studio.Who(p.name), clothes, string.IsNullOrEmpty(f) || f.StartsWith("def_", StringComparison.OrdinalIgnoreCase)
            ? null : f);
    }

    /// <summary>
    /// per-player build line: slot=>items with mesh size, default renderer counts
    /// </summary>
    public string Diag()
    {
        var sb = new System.Text.StringBuilder(p.name?.Trim() + ": ");
        foreach (var kv in slots)
        {
            var items = new List<string>();
            foreach (Transform t in kv.Value)
                if (t.name.StartsWith("item "))
                {
                    var m = t.GetComponent<MeshFilter>()?.sharedMesh;
                    // Substring(5) drops the "item " prefix.
                    items.Add(t.name.Substring(5) + (m != null ? $"({m.vertexCount}v {m.bounds.size.magnitude:0.00}m)" : ""));
                }
            if (items.Count > 0) sb.Append(kv.Key + "=" + string.Join(",", items) + " ");
        }

        foreach (var kv in defaults)
        {
            int on = 0;
            foreach (var r in kv.Value) if (r.enabled) on++;
            sb.Append($"def{kv.Key}={on}/{kv.Value.Count} ");
        }

        sb.Append($"legs={legGroup.Count > 0 && legGroup[0].activeSelf} gloves={gloves} wanted={wanted.Count}");
        return sb.ToString();
    }

    public void RequeueItems()
    {
        wanted.Clear();
        // the singles
        foreach (string c in new[] { "hat", "glass", "mouth" })
            Want(c, c, false);

        // boots, shinpads and gloves come in pairs: the right one is the mirrored file
        Want("boots", "boots", true);
        Want("shinpads", "shinpads", true);
        Want("glove", "glove", true);
        // children persist: re-record only what changed
        wanted.RemoveAll(w => slots.TryGetValue(w.slot, out var n) && n.Find("item " + w.file) != null);
    }

    private void Want(string clothes, string slot, bool pair)
    {
        string f = Worn(p, clothes);
        if (f == null) return;
        if (!pair) { wanted.Add((slot, f, f)); return; }
        wanted.Add((slot + "L", f, f));
        // The right-hand piece loads the mirrored "r" file under the same key.
        wanted.Add((slot + "R", f + "r", f));
    }

    public void UpdateItems()
    {
        // Retries are throttled to four a second on unscaled time, so paused or slowed replays
        // still fetch.
        if (wanted.Count == 0 || Time.unscaledTime < nextItemTry) return;
        nextItemTry = Time.unscaledTime + 0.25f;
        // The list is walked backwards so RemoveAt leaves the indices still to visit unchanged.
        for (int i = wanted.Count - 1; i >= 0; i--)
        {
            var w = wanted[i];
            // A slot the rig table never made can never be filled, so its request is dropped.
            if (!slots.TryGetValue(w.slot, out var n)) { wanted.RemoveAt(i); continue; }
            var go = Items.Build(w.file, w.key, n);
            if (go != null)
            {
                wanted.RemoveAt(i);
                if (w.slot == "hat" || w.slot == "glass" || w.slot == "mouth")
                {
                    // the head pulls in where this hat's points reach it: one fitted
                    // mesh per (hat, head) pair, shared by everyone
                    FitHead(go.transform);
                    SkinItem(go);
                }

                // a boot replaces its default
                if (w.slot.StartsWith("boots") && defaults.TryGetValue(w.slot, out var ds))
                    foreach (var r in ds) r.enabled = false;
                // the Studio look of the slot (a pair's "L"/"R" trimmed off)
                Studio.Skin(go, Studio.Who(p.name), w.slot.TrimEnd('L', 'R'));
            }
            else if (Items.HasFailed(w.file)) wanted.RemoveAt(i);  // stream over, nothing to draw
        }                                                 // else: still downloading, look again later
    }

    /// <summary>
    /// pulls the model's head in under this hat
    /// </summary>
    private void FitHead(Transform hat)
    {
        if (headPart == null) return;                  // no skinned head: nothing to fit
        // The hat-to-head matrix must be taken in the rest pose, or a nodded head bone would skew
        // the fit.
        HeadPose(0f);                                  // the rest pose's head is the one the hat was fit onto
        var bare = headPart.sharedMesh;
        // The cache key is the head mesh name plus the hat's object name. Every player wearing the
        // same hat over the same head shares one fitted mesh.
        var key = bare.name + " + " + hat.name;
        if (!_fittedHeads.TryGetValue(key, out var fitted))
        {
            _fittedHeads[key] = fitted = FittedHead(bare, hat.GetComponent<MeshFilter>().sharedMesh,
                headPart.transform.worldToLocalMatrix * hat.localToWorldMatrix);
            fitted.name = key;
        }

        SetHeadMesh(fitted);
    }

    /// <summary>
    /// The head mould over one hat: each vertex moves along its ray from the head's centre
    /// to the nearest crossing with the hat beyond HatDeepest, inset by HatInset.
    /// </summary>
    private static Mesh FittedHead(Mesh bare, Mesh hatMesh, Matrix4x4 hatToHead)
    {
        var hat = hatMesh.vertices;
        for (int i = 0; i < hat.Length; i++) hat[i] = hatToHead.MultiplyPoint3x4(hat[i]);   // the hat now sits on the mesh's own head
        var tris = hatMesh.triangles;
        var v = bare.vertices;
        Vector3 c = bare.bounds.center;
        int n = 0;
        for (int i = 0; i < v.Length; i++)
        {
            Vector3 d = v[i] - c;
            float t0 = 1f;
            for (int j = 0; j < tris.Length; j += 3)
            {
                Vector3 p = hat[tris[j]];
                Vector3 e1 = hat[tris[j + 1]] - p, e2 = hat[tris[j + 2]] - p;
                Vector3 hvec = Vector3.Cross(d, e2);
                float dot = Vector3.Dot(e1, hvec);
                // A near-zero determinant means the ray runs parallel to this triangle's plane,
                // which gives no crossing.
                if (dot > -1e-12f && dot < 1e-12f) continue;
                Vector3 q = c - p;
                float u = Vector3.Dot(q, hvec) / dot;
                if (u < 0f || u > 1f) continue;
                Vector3 qvec = Vector3.Cross(q, e1);
                float w = Vector3.Dot(d, qvec) / dot;
                // u and w are barycentric coordinates. The crossing lies inside the triangle only
                // when u ≥ 0, w ≥ 0 and u + w ≤ 1.
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, qvec) / dot;
                // Crossings nearer the centre than HatDeepest are ignored, so an inner layer of
                // the hat cannot drag the head deep inside. Of the rest, the nearest wins.
                if (t >= HatDeepest && t < t0) t0 = t;
            }

            if (t0 < 1f)
            {
                // Worked numbers: a crossing at t = 0.9 moves the vertex to 0.9 × 0.85 = 0.765 of
                // its distance from the centre. A crossing at t = 0.4 gives 0.34. Vertices with no
                // crossing keep their place.
                v[i] = c + d * Mathf.Max(t0 * HatInset, 0.34f);   // never pulled in further than 0.34 of the way
                n++;
            }
        }

        Debug.Log($"[hat] {hatMesh.name}: head points pulled in {n}/{v.Length}");
        // The bare mesh is copied, so its cache entry and every other player's head stay
        // untouched.
        var m = UnityEngine.Object.Instantiate(bare);
        m.vertices = v;
        m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// puts the bare head back: every item off, every default back on, no kit swap left
    /// over, and the items queued again.
    /// </summary>
    public void Redress()
    {
        foreach (var n in slots.Values)
            for (int i = n.childCount - 1; i >= 0; i--)
            {
                var c = n.GetChild(i);
                if (!c.name.StartsWith("item ")) continue;
                // Unparenting now keeps the dying child out of the Find in RequeueItems, which
                // runs within this same frame.
                c.SetParent(null);    // Destroy lands at end of frame: the replacement must find a clean slot
                UnityEngine.Object.Destroy(c.gameObject);
            }

        foreach (var ds in defaults.Values)
            foreach (var r in ds) r.enabled = true;

        if (headPart != null) SetHeadMesh(bareHead);   // back to the head the model came with
        wanted.Clear();
        RequeueItems();
        nextItemTry = 0f;
        kitTex = null;
        // −2 makes the next Pose re-send the kit colour and texture.
        shownTeam = -2;
        if (head != null)
        {
            var name = head.Find("name");          // the tag is built again
            // Unparented for the same reason before Name builds a fresh "name" tag.
            if (name != null) { name.SetParent(null); UnityEngine.Object.Destroy(name.gameObject); Name(); }
        }
    }

    private void AddPart(GameObject go, string part)
    {
        var mesh = LoadMesh(part, out var tex);
        Renderer r;
        // skinned parts keep their weights: the head moves under the hats that follow it
        if (part == "head")
        {
            var s = go.AddComponent<SkinnedMeshRenderer>();
            s.sharedMesh = mesh;
            s.updateWhenOffscreen = false;
            s.quality = SkinQuality.Bone2;   // two bones, like the mesh data
            r = s;
        }
        else
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            r = go.AddComponent<MeshRenderer>();
        }
        r.sharedMaterial = PlayerMat(string.IsNullOrEmpty(tex) ? null : LoadTex(tex),
            part == "head" ? HeadCol : Color.white);   // the head: grey
        if (part == "shorts") r.sharedMaterial.SetColor("_Color", new Color(1.25f, 1.25f, 1.3f));   // the model's own, a touch brighter
        if (part == "tshirt") kit.Add(r);
        if (part == "legL" || part == "legR")   // the pair a boot can replace
        {
            string slot = part == "legL" ? "bootsL" : "bootsR";
            if (!defaults.TryGetValue(slot, out var l)) defaults[slot] = l = new List<Renderer>();
            l.Add(r);
        }
    }

    /// <summary>
    /// the number and name on the shirt's back. Each line is one object under the body mesh.
    /// </summary>
    private void ShirtText()
    {
        if (body == null) return;
        var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        void Add(string what, string txt, Vector3 pos, Quaternion rot, float size)
        {
            if (string.IsNullOrWhiteSpace(txt)) return;
            var go = new GameObject(what);
            go.transform.SetParent(body, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            var t = go.AddComponent<TextMesh>();
            t.font = font;
            t.text = txt.Trim();
            t.fontSize = 96;
            t.characterSize = size;
            t.fontStyle = FontStyle.Bold;
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.color = new Color(1f, 1f, 1f, 0.95f);
            go.GetComponent<MeshRenderer>().sharedMaterial = _textMat;
        }
        // The material is ready before the first Add call, since Add only runs below.
        if (_textMat == null)
        {
            _textMat = new Material(Shader.Find("VRFS/Text3D")
                ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf").material.shader);
            _textMat.mainTexture = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf").material.mainTexture;
        }
        // the number, tilted with the back
        Add("number", p.number, new Vector3(0f, -0.5761f, -0.1389f), new Quaternion(-0.1499f, 0f, 0f, 0.9887f), 0.018f);
        var nm = (p.name ?? "").Trim();
        // Cut to 12 characters before upper-casing.
        if (nm.Length > 12) nm = nm.Substring(0, 12);
        // the name above it, at most 12 letters
        Add("shirtname", nm.ToUpperInvariant(), new Vector3(0.0050f, -0.4320f, -0.1615f), Quaternion.identity, 0.0045f);
    }

    private static Font _rubik;   // the name tags' font
    private static float _calDy;   // vertical offset that centres the name, measured once
    private static float _calSize = -1f;   // characterSize measured once; -1 until then
    private const float TagScale = 2f;   // the tag's scale
    public static bool HeadMove = false; // the head follows the tracked pitch when on
    private static int testBadge;
    private static readonly bool TestBadges = Array.Exists(Environment.GetCommandLineArgs(), a => a.Contains("testbadges"));
    private static readonly int[] TestIds = { 111, 1, 2, 13, 3, 4, 19, 5, 6, 7 };  // --testbadges: cycled across players

    private static Material _nameMat;
    private static readonly MaterialPropertyBlock probeMpb = new MaterialPropertyBlock();
    private float litAt;

    /// <summary>
    /// the renderers that take the probe, re-found every half second
    /// </summary>
    private readonly List<Renderer> lit = new List<Renderer>();
    private int litN = -1;
    private static Material NameMat()
    {
        if (_nameMat != null) return _nameMat;
        var sh = Shader.Find("VRFS/Text3D");
        // This fallback is not cached, so the shader lookup runs again for each tag.
        if (sh == null) return _rubik.material;        // the font's own material beats no tags
        _nameMat = new Material(sh) { mainTexture = _rubik.material.mainTexture };
        // the font atlas grows as glyphs arrive: the material follows
        Font.textureRebuilt += f =>
        {
            if (f == _rubik && _nameMat) _nameMat.mainTexture = f.material.mainTexture;
        };
        return _nameMat;
    }

    public int BadgeId => Studio.Badge(Studio.Who(p.name), p.badge);   // 0 = normal: no mark

    private void Name()
    {
        // the tag sits above the head and faces the camera
        var tag = new GameObject("name");
        tag.transform.SetParent(head, false);
        tag.transform.localPosition = new Vector3(0.005f, 0.358f, -0.021f);
        tag.transform.rotation = Quaternion.identity;
        if (_rubik == null)
            _rubik = Resources.Load<Font>("Fonts/Rubik-Bold")
                ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");   // the built-in font where the bundled one is missing
        // a child carries the tag's scale
        var vert = new GameObject("tag").transform;
        vert.SetParent(tag.transform, false);
        vert.localScale = Vector3.one * TagScale;

        var go = new GameObject("text");
        go.transform.SetParent(vert, false);
        var t = go.AddComponent<TextMesh>();
        t.font = _rubik;
        t.fontSize = 96;     // characterSize carries the metres
        t.characterSize = 0.0100f;
        t.anchor = TextAnchor.MiddleCenter;
        t.alignment = TextAlignment.Center;
        go.GetComponent<MeshRenderer>().sharedMaterial = NameMat();

        if (_calSize < 0f)
        {
            // the first name measures the face once: a sample text's width sets the size, its centre the offset
            t.text = "ruben dias.";
            var b = go.GetComponent<MeshRenderer>().bounds;
            // The sample is measured at characterSize 0.01, and the size is scaled so its world
            // width becomes 0.0174280. If the sample measures 0.5 wide, the size is 0.0348560. The
            // result is stored statically, so every later tag uses it.
            _calSize = 0.0174280f / Mathf.Max(1e-4f, b.size.x);
            t.characterSize = _calSize;
            var b2 = go.GetComponent<MeshRenderer>().bounds;
            // Halved because the text sits under the tag child's 2× scale, so a local step moves
            // twice as far in the world.
            _calDy = (0.0642f - (b2.center.y - go.transform.position.y)) / TagScale;
        }

        t.characterSize = _calSize;
        go.transform.localPosition = new Vector3(0f, _calDy, 0f);
        t.text = (p.name ?? "").Trim();
        // The copy is made after the text is set, so it carries the same name. Turned 180° about
        // Y, it reads correctly from behind.
        var back = UnityEngine.Object.Instantiate(go, vert);   // both sides read true
        back.name = "textBack";
        back.transform.localPosition = go.transform.localPosition;
        back.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        // Under --testbadges each new tag takes the next id in turn across all players.
        Badge3D.Add(vert, TestBadges ? TestIds[testBadge++ % TestIds.Length] : BadgeId,
            go.GetComponent<MeshRenderer>().bounds.size.x / 2);   // half the name's width

        tag.AddComponent<Billboard>();
    }

    /// <summary>
    /// hands the live probe reading to every mesh renderer of this player.
    /// </summary>
    public void ApplyProbe(Vector4[] sh)
    {
        if (!Visible) return;
        if (Time.unscaledTime > litAt)                  // re-found every half second: items come and go
        {
            litAt = Time.unscaledTime + 0.5f;
            // This overload clears and refills the list, inactive children included. Items added
            // or removed within the half second are picked up at the next refresh.
            root.GetComponentsInChildren(true, lit);
            lit.RemoveAll(r => !(r is MeshRenderer || r is SkinnedMeshRenderer)
                || r.GetComponent<TextMesh>() != null);  // text stays unlit
        }

        foreach (var r in lit)
        {
            // A renderer destroyed since the last refresh reads as null.
            if (r == null) continue;
            // The block is read back first so the kit colour and texture already on it survive.
            r.GetPropertyBlock(probeMpb);
            probeMpb.SetVectorArray("_SH", sh);
            probeMpb.SetFloat("_UseSH", sh != null ? 1 : 0);
            // MPB values persist across SetPropertyBlock calls
            r.SetPropertyBlock(probeMpb);
        }
    }

    /// <summary>
    /// frame: follow head &amp; legs, hide when the player is on no team,
    /// spectating, or has no head sample.
    /// </summary>
    public void Pose(double t)
    {
        int tm = p.TeamAt(t);
        // Visible only on team 0 or 1, not spectating, and with a head sample at t.
        bool vis = (tm == 0 || tm == 1) && !p.SpectAt(t) && p.head.Sample(t, out _, out _);
        if (vis)
        {
            p.head.Sample(t, out var hp, out var hr);
            // the head yaw only
            var yaw = Quaternion.Euler(0, hr.eulerAngles.y, 0);
            head.SetPositionAndRotation(hp, yaw);
            float nod = HeadMove ? (TestNod ?? Nod(t)) : 0f;
            HeadPose(nod);
            bool g = GlovesAt(t);
            if (g != gloves)
            {
                gloves = g;
                foreach (var o in legGroup) o.SetActive(!g);
                foreach (var o in gloveGroup) o.SetActive(g);
            }

            Leg(0, legL, calL, footL, t);
            Leg(1, legR, calR, footR, t);
            // the jersey is requested once; shown while kits are on, else the team colour
            if (jersey == null && jerseyId == null)
                jerseyId = JerseyId(p) ?? "";
            if (jersey == null && jerseyId != "")
                jersey = Items.Jersey(jerseyId);
            Texture tx = Studio.Tex(Studio.Get(Studio.Who(p.name), "shirt")?.tex, false);
            if (tx == null && jersey != null && ViewerApp.ShowKits) tx = jersey;
            bool textured = tx != null;
            // A change of kit texture clears the shared block, which also drops its colour.
            // shownTeam = −2 forces the colour to be written again below.
            if ((tx != kitTex) && (tx != null || kitTex != null))
            {
                kitTex = tx;
                mpb.Clear();
                if (textured) mpb.SetTexture("_MainTex", tx);
                shownTeam = -2;
            }

            if (tm != shownTeam)
            {
                shownTeam = tm;
                // White leaves the kit texture untinted. Without a texture, team 0 is red and team
                // 1 is blue.
                mpb.SetColor("_Color", textured ? Color.white : (tm == 0 ? Red : Blue));
                foreach (var r in kit) r.SetPropertyBlock(mpb);
            }
        }

        if (vis != Visible)
        {
            Visible = vis;
            // The root is switched only on a change, so each frame costs no SetActive call.
            root.SetActive(vis);
        }
    }

    /// <summary>
    /// binds the head renderer to the body's own bones (HeadRig/Root/Joint/Joint_1)
    /// </summary>
    private void SkinHead()
    {
        var upper = body != null ? body.Find("HeadRig/Root") : null;
        var joint = upper != null ? upper.Find("Joint") : null;
        headBone = joint != null ? joint.Find("Joint_1") : null;
        if (headBone == null || headPart == null) { headBone = null; return; }
        headBoneRest = headBone.localRotation;
        // The joint's orientation relative to the head, captured while the rig stands at rest.
        // HeadPose turns the nod inside this frame.
        headBoneFrame = Quaternion.Inverse(head.rotation) * joint.rotation;   // where the joint's axes point when the player stands
        // There are four bone slots with the head bone repeated. The bindposes below are built to
        // the same length.
        var bones = new[] { upper, joint, headBone, headBone };
        // The bare head mesh is shared through the mesh cache. The first player to get here writes
        // its bindposes, and later players reuse them.
        if (bareHead.bindposes.Length == 0)
        {
            var poses = new Matrix4x4[bones.Length];
            for (int i = 0; i < poses.Length; i++) poses[i] = bones[i].worldToLocalMatrix * headPart.transform.localToWorldMatrix;
            bareHead.bindposes = poses;
        }

        headPart.bones = bones;
        SetHeadMesh(bareHead);
    }

    /// <summary>
    /// the one place the skinned head's mesh changes, with its bounds
    /// </summary>
    private void SetHeadMesh(Mesh m)
    {
        headPart.sharedMesh = m;
        var b = m.bounds;
        // Expand grows the box's total size by 0.25, which is 0.125 on each side. This keeps the
        // nodding head from being culled while part of it is still on screen.
        b.Expand(0.25f);              // room for the nod
        headPart.localBounds = b;
    }

    /// <summary>
    /// built items skinned to the head, one per mesh; null where no vertex follows the neck joint
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> _skinnedItems = new Dictionary<Mesh, Mesh>();

    /// <summary>
    /// skins one built item to the head: each vertex takes the weights of the nearest head vertex
    /// </summary>
    private void SkinItem(GameObject go)
    {
        var mf = go.GetComponent<MeshFilter>();
        var mr = go.GetComponent<MeshRenderer>();
        if (headBone == null || mf == null || mr == null) return;   // no skinning or an empty build
        HeadPose(0f);   // the rest pose, the one every item was built at
        var mesh = mf.sharedMesh;
        if (!_skinnedItems.TryGetValue(mesh, out var skinned))
        {
            var m = headPart.transform.worldToLocalMatrix * go.transform.localToWorldMatrix;
            var va = bareHead.vertices;
            var wa = bareHead.boneWeights;
            var vb = mesh.vertices;
            var wb = new BoneWeight[vb.Length];
            bool any = false;
            for (int i = 0; i < vb.Length; i++)
            {
                var p = m.MultiplyPoint3x4(vb[i]);
                int best = 0;
                float d = float.MaxValue;
                for (int j = 0; j < va.Length; j++)
                {
                    float e = (va[j] - p).sqrMagnitude;
                    if (e < d) { d = e; best = j; }
                }

                // Each item vertex copies the bone weights of the nearest bare-head vertex. This
                // is a brute-force search, items × head vertices, done once per item mesh.
                wb[i] = wa[best];
                // Bone index 1 is the joint, the second entry of the bones array built in
                // SkinHead. A vertex counts as following the neck when more than half its weight
                // sits on that bone.
                float neck = (wb[i].boneIndex0 == 1 ? wb[i].weight0 : 0f) + (wb[i].boneIndex1 == 1 ? wb[i].weight1 : 0f);
                if (neck > 0.5f) any = true;
            }
            if (any)
            {
                skinned = UnityEngine.Object.Instantiate(mesh);
                skinned.name = mesh.name;
                skinned.boneWeights = wb;
                var bones = headPart.bones;
                var poses = new Matrix4x4[bones.Length];
                // Bindposes are taken from the current bone and item transforms. HeadPose(0) above
                // makes them the rest pose.
                for (int i = 0; i < poses.Length; i++) poses[i] = bones[i].worldToLocalMatrix * go.transform.localToWorldMatrix;
                skinned.bindposes = poses;
            }

            // A null entry is cached as well, so an item with no neck-following vertex is never
            // measured again.
            _skinnedItems[mesh] = skinned;   // null too: measured once per mesh
        }

        if (skinned == null) return;
        var materials = mr.sharedMaterials;
        bool enabled = mr.enabled;
        // A GameObject cannot carry a MeshRenderer and a SkinnedMeshRenderer together. The old
        // components must be gone now, not at the end of the frame, before AddComponent.
        UnityEngine.Object.DestroyImmediate(mr);
        UnityEngine.Object.DestroyImmediate(mf);
        var sm = go.AddComponent<SkinnedMeshRenderer>();
        sm.sharedMesh = skinned;
        sm.bones = headPart.bones;
        sm.sharedMaterials = materials;
        sm.quality = SkinQuality.Bone2;
        sm.enabled = enabled;
        var b = skinned.bounds;
        b.Expand(0.25f);              // room for the nod
        sm.localBounds = b;
    }

    private float Nod(double t)
    {
        float sum = 0, weight = 0;
        // Thirteen samples spaced 0.08 s apart reach back 0.96 s. Weights run from 1 down to e^(−4
        // × 0.96) ≈ 0.02. The loop stops at the first gap in the recording.
        for (int i = 0; i <= 12; i++)
        {
            var dt = i * 0.08f;
            if (!p.head.Sample(t - dt, out _, out var r)) break;
            var w = Mathf.Exp(-HeadEase * dt);      // exponentially weighted over the last second
            // DeltaAngle maps 0..360 to −180..180, so 350° reads as −10°. The pitch is then held
            // between −49.3° and 10.7°.
            sum += w * Mathf.Clamp(Mathf.DeltaAngle(0f, r.eulerAngles.x), -HeadUp, HeadDown);
            weight += w;
        }

        // With no sample at t at all, the nod is 0, the rest pose.
        return weight > 0 ? sum / weight : 0f;
    }

    private void HeadPose(float nod)
    {
        if (headBone == null) return;               // no head bone: nothing to turn
        // Conjugating by headBoneFrame pitches the bone about the player's own side axis rather
        // than the bone's local X. A nod of exactly 0 restores the stored rest rotation with no
        // drift.
        headBone.localRotation = nod == 0f ? headBoneRest
            : Quaternion.Inverse(headBoneFrame) * Quaternion.Euler(nod, 0, 0) * headBoneFrame * headBoneRest;
    }

    private const float HatInset = 0.85f;
    private const float HatDeepest = 0.4f;

    private static Material _textMat;
    private static readonly Dictionary<string, Mesh> _fittedHeads = new Dictionary<string, Mesh>();

    /// <summary>
    /// poses the player standing at rest: head level, both legs at their rest offsets below the head,
    /// no gloves
    /// </summary>
    public void StandPose()
    {
        HeadPose(0f);                              // the rest pose's own height
        var yaw = Quaternion.Euler(0, head.eulerAngles.y, 0);
        void One(Transform tracker, Transform cal, Transform foot, Vector3 at)
        {
            if (tracker == null) return;
            tracker.gameObject.SetActive(true);
            // Trackers are placed at the given offsets below the head, turned with the head's yaw
            // and tipped 90° about X.
            tracker.SetPositionAndRotation(head.position + yaw * at, yaw * Quaternion.Euler(90, 0, 0));
            if (cal) { cal.localPosition = new Vector3(0, 0, 0.5f); cal.localRotation = new Quaternion(-0.9979f, 0f, 0f, 0.0636f); }
            if (foot) foot.localRotation = new Quaternion(-0.6427f, 0f, 0f, 0.7660f);
        }

        foreach (var o in legGroup) o.SetActive(true);
        foreach (var o in gloveGroup) o.SetActive(false);
        One(legL, calL, footL, new Vector3(-0.162f, -0.700f, -0.029f));
        One(legR, calR, footR, new Vector3(0.167f, -0.700f, -0.025f));
        gloves = false;
    }

    /// <summary>
    /// gloves on or off at a time, from the player's glove events in time order
    /// </summary>
    private bool GlovesAt(double t)
    {
        bool g = false;
        foreach (var (on, u) in p.gloves)
        {
            // The events must be in ascending time. The last one at or before t wins, and with
            // none the gloves are off.
            if (u > t) break;
            g = on;
        }

        return g;
    }

    private void Leg(int k, Transform tracker, Transform cal, Transform foot, double t)
    {
        // a leg without samples is hidden
        bool ok = k < p.legs.Length && p.legs[k].Sample(t, out _, out _);
        tracker.gameObject.SetActive(ok);
        if (!ok) return;
        p.legs[k].Sample(t, out var lp, out var lr);
        tracker.SetPositionAndRotation(lp, lr);

        // the calibration in effect at this time
        if (p.calib != null && p.calib.Count > 0)
        {
            // Before the first calibration entry the first one is used. After the last, Index is
            // expected to return the last.
            int i = p.calib.Index(t); if (i < 0) i = 0;   // before the first entry: the first one
            cal.localPosition = p.calib.p[i];
            cal.localRotation = p.calib.q[i];
        }

        var series = p.feet[k];
        int j = series.Index(t);
        // Before the first foot sample the first rotation is used. An empty series leaves the foot
        // as it is.
        if (j >= 0 || series.Count > 0) foot.localRotation = series.q[j < 0 ? 0 : j];
    }

    private static void LoadTable()
    {
        // The table is static and loaded once for all players. A missing parent reads as −1, a
        // root.
        if (_nodes != null) return;
        _nodes = new List<Node>();
        foreach (var o in Json.Arr(Json.Parse(Pak.Text(BodyFile("rig.json")))))
        {
            var n = Json.Obj(o);
            var nd = new Node
            {
                name = Json.Str(Json.Get(n, "name")),
                parent = (int)Json.Num(Json.Get(n, "parent"), -1),
                part = Json.Str(Json.Get(n, "part")),
                drive = Json.Str(Json.Get(n, "drive")),
                slot = Json.Str(Json.Get(n, "slot")),
                group = Json.Str(Json.Get(n, "group")),
            };
            var pos = Json.Arr(Json.Get(n, "pos"));
            if (pos != null) nd.pos = new Vector3((float)Json.Num(pos[0]), (float)Json.Num(pos[1]), (float)Json.Num(pos[2]));
            var rot = Json.Arr(Json.Get(n, "rot"));
            if (rot != null) nd.rot = new Quaternion((float)Json.Num(rot[0]), (float)Json.Num(rot[1]), (float)Json.Num(rot[2]), (float)Json.Num(rot[3]));
            var sc = Json.Arr(Json.Get(n, "scale"));
            if (sc != null) nd.scale = new Vector3((float)Json.Num(sc[0]), (float)Json.Num(sc[1]), (float)Json.Num(sc[2]));
            _nodes.Add(nd);
        }
    }

    /// <summary>
    /// a part's mesh & texture name from its own JSON
    /// </summary>
    public static Mesh LoadMesh(string part, out string tex)
    {
        // The JSON is parsed even on a cache hit so the texture name is always returned.
        var o = Json.Obj(Json.Parse(Pak.Text(BodyFile(part + ".json"))));
        tex = Json.Str(Json.Get(o, "tex"));
        if (_meshes.TryGetValue(part, out var m)) return m;
        var v = Json.Arr(Json.Get(o, "v"));
        var n = Json.Arr(Json.Get(o, "n"));
        var uv = Json.Arr(Json.Get(o, "uv"));
        var idx = Json.Arr(Json.Get(o, "i"));
        // 32-bit indices allow meshes with more than 65535 vertices.
        m = new Mesh { name = part, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        var verts = new Vector3[v.Count / 3];
        for (int i = 0; i < verts.Length; i++)
            verts[i] = new Vector3((float)(double)v[3 * i], (float)(double)v[3 * i + 1], (float)(double)v[3 * i + 2]);
        m.vertices = verts;
        // UVs are set only when there are exactly two values per vertex, normals only with exactly
        // three, and otherwise normals are recalculated.
        if (uv != null && uv.Count == verts.Length * 2)
        {
            var uvs = new Vector2[verts.Length];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2((float)(double)uv[2 * i], (float)(double)uv[2 * i + 1]);
            m.uv = uvs;
        }

        var tris = new int[idx.Count];
        for (int i = 0; i < tris.Length; i++) tris[i] = (int)(double)idx[i];
        m.triangles = tris;
        if (n != null && n.Count == verts.Length * 3)
        {
            var nrm = new Vector3[verts.Length];
            for (int i = 0; i < nrm.Length; i++) nrm[i] = new Vector3((float)(double)n[3 * i], (float)(double)n[3 * i + 1], (float)(double)n[3 * i + 2]);
            m.normals = nrm;
        }
        else m.RecalculateNormals();

        m.RecalculateBounds();
        // skinned parts only: two bone influences per vertex
        var bi = Json.Arr(Json.Get(o, "bi"));
        var bw = Json.Arr(Json.Get(o, "bw"));
        // Weights are taken only with exactly two indices and two weights per vertex.
        if (bi != null && bw != null && bi.Count == verts.Length * 2 && bw.Count == bi.Count)
        {
            var weights = new BoneWeight[verts.Length];
            for (int i = 0; i < weights.Length; i++)
                weights[i] = new BoneWeight
                {
                    boneIndex0 = (int)(double)bi[2 * i],
                    weight0 = (float)(double)bw[2 * i],
                    boneIndex1 = (int)(double)bi[2 * i + 1],
                    weight1 = (float)(double)bw[2 * i + 1],
                };
            m.boneWeights = weights;
        }

        return _meshes[part] = m;
    }

    public static Texture2D LoadTex(string name)
    {
        if (_tex.TryGetValue(name, out var t)) return t;
        // A 2×2 placeholder that LoadImage resizes to the image. It is cached by file name, so
        // each texture loads once for all players.
        t = new Texture2D(2, 2, TextureFormat.RGBA32, true);   // mipmapped
        ImageConversion.LoadImage(t, Pak.Bytes(BodyFile(name)));
        t.anisoLevel = 4;
        return _tex[name] = t;
    }
}
