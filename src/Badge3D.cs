using System.Collections.Generic;
using UnityEngine;

// The real custom badges, built in Blender and shown as 3D models (UnitySync.py exports them):
// corner board first, with default PBR (their own texture + finish); the Aux pylons add
// emissive + a sparkle cloud. Any League id without a Kind is picked up automatically, as long
// as a texture shipped for it - no per-badge code needed.
public static class Badge3D
{
    /// <summary>
    /// mesh/alb/nrm are resource names under Badge3D. A default spark (alpha 0) means no sparkle
    /// cloud.
    /// </summary>
    class Kind { public string mesh, alb, nrm; public float metal, smooth; public Color spark; public bool cc; }

    static readonly Dictionary<int, Kind> Kinds = new()
    {
        // 1 = the clean card + a normal map (its own grain, not baked in) and default PBR
        { 1, new Kind { mesh = "badge2_lod_0", alb = "a_verified", nrm = "n_verified" } },
        { 2, new Kind { mesh = "badge_lod_0", alb = "a_200k", nrm = "n_200k", metal = .743f, smooth = .867f, spark = new Color(1f, .82f, .35f), cc = true } },
        { 3, new Kind { mesh = "badge_lod_0", alb = "a_50k", nrm = "n_50k", metal = .743f, smooth = .867f, spark = new Color(.85f, .92f, 1f), cc = true } },
        { 4, new Kind { mesh = "badge_bod_lod_0", alb = "a_bod", nrm = "n_bod", metal = .537f, smooth = .905f, cc = true } },
        { 5, new Kind { mesh = "badge_lod_0", alb = "a_500k", nrm = "n_500k", metal = .671f, smooth = 1f, spark = new Color(.95f, .97f, 1f), cc = true } },
        { 6, new Kind { mesh = "badge_lod_0", alb = "a_1m", nrm = "n_1m", metal = .743f, smooth = .867f, spark = new Color(.35f, .62f, 1f), cc = true } },
    };

    static readonly Dictionary<int, Material> mats = new();
    static Material sparkMat;

    /// <summary>
    /// One material per badge id, built once. Auto-picked League ids each get their own entry.
    /// </summary>
    static Material Mat(int id, Kind k)
    {
        if (mats.TryGetValue(id, out var m)) return m;
        // same as the red/yellow cards & BOD: their own default shader (PlayerRig.PlayerMat)
        m = PlayerRig.PlayerMat(Resources.Load<Texture2D>($"Badge3D/{k.alb}"), Color.white);
        // 2/3 (the twin 200K/50K cards) ship a slightly "drawn" albedo - the normal recovers their grain
        if (k.nrm != null)
        {
            var n = Resources.Load<Texture2D>($"Badge3D/{k.nrm}");
            // The bump map is only switched on if the normal texture actually loaded.
            if (n) { m.SetTexture("_BumpMap", n); m.SetFloat("_UseBump", 1f); }
        }
        if (id == 1)
            // self-lit (no lamp on the sheet): the bright Verified texture stays bright and full, with
            // no specular hotspot through the clear resin - 4% under full, like the real yellow card
            m.SetFloat("_Emit", 1f);
        else
        {
            // default look, just 25% duller: less metal, a touch less specular, a bit less lamp/fill
            m.SetFloat("_Metal", k.metal * .75f);
            // Example: metal .743 becomes about .557, while smoothness is kept as shipped.
            m.SetFloat("_Smooth", k.smooth);
            m.SetFloat("_Key", .95f);
            m.SetFloat("_Fill", .75f);
        }
        return mats[id] = m;
    }

    static Transform Node(Transform parent, string name, Vector3 p, Quaternion r, Vector3 s)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = p;
        t.localRotation = r;
        t.localScale = s;
        return t;
    }

    public static void Add(Transform tag, int id, float textWidth)
    {
        // Zero or negative ids show nothing, not even the sprite fallback.
        if (id <= 0) return;
        // the chip is an exact "- Badge" replica of the player name plate (same scale, along -X)
        var frame = Node(tag, "badgeFrame", Vector3.zero, Quaternion.Euler(0f, 180f, 0f), new Vector3(-.1f, .1f, .1f));
        // At the frame's 0.1 scale this is textWidth/2 + .0945 tag units, the same start offset
        // the sprite fallback uses.
        var holder = Node(frame, "BadgeIcon", new Vector3(textWidth * 10f / 2f + .945f, 0f, 0f),
            new Quaternion(0f, -1f, 0f, 0f), new Vector3(-1.5f, 1.5f, 1.5f));
        // glTF(+Y up, faces -Z) -> Unity(+Z forward): rotate face to +Z, up stays up. Children of [OT]
        // inherit the tag's flip-x and Unfocusable, so no need to rebuild those (same route as the rings)
        var fix = new Quaternion(-0.7071068f, 0, 0, 0.7071067f);

        // picked up on demand: any League id with its texture shipped in Resources + NormalScan.ids
        if (!Kinds.TryGetValue(id, out var k) && id > 7
            && Resources.Load<Texture2D>($"Badge3D/lg_{id}") != null)
            k = new Kind { mesh = "badge_lod_0", alb = $"lg_{id}", metal = .6f, smooth = .75f, cc = true };

        if (k != null)
        {
            var mesh = Resources.Load<Mesh>($"Badge3D/{k.mesh}");
            // Without the mesh the badge falls back to the flat sprite.
            if (mesh == null) { Sprite(tag, id, textWidth); return; }
            Transform part;
            if (id == 1)
            {
                // the Verified card's own construction (same path as the coin Verified): a nested part
                // (x12.19) with an extra yaw-270 + 90deg-x (baked in Blender) - the normal map is made for
                // exactly this, its own wear strokes read clean instead of clumping at the edges
                var body = Node(holder, "Verified", Vector3.zero, Quaternion.identity, Vector3.one * 12.19f);
                part = Node(body, "BadgeBLUE", Vector3.zero, new Quaternion(0f, -0.707107f, 0f, 0.70710665f), Vector3.one);
            }
            else
                // the Aux card's construction: a nested part (x4.5, yaw+90 about Z), card upright like
                // the old sprite chip - emissive + sparkles were read off the in-game twin (BADGE AUX)
                part = Node(holder, "Badge", new Vector3(.45f, 0f, 0f), new Quaternion(0f, .7071068f, 0f, .7071068f), Vector3.one * 4.5f);
            var last = Node(part, "model", Vector3.zero, fix, Vector3.one * 100f);
            last.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            last.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Mat(id, k);
            // the Aux card's chip twin is emissive with this same sparkle cloud floating around it
            if (k.spark.a > 0f && k.cc && id != 4) Sparkles(part, k.spark);
        }
        else { Object.Destroy(frame.gameObject); Sprite(tag, id, textWidth); }
    }

    // the old fallback: the tiny round sprite beside the chip (until every League gets its model)
    static void Sprite(Transform tag, int id, float textWidth)
    {
        var s = Badges.Sprite(id);
        // No texture for this id: nothing is drawn.
        if (s == null) return;
        // Scales the sprite to .13 units tall. Its left edge then sits at textWidth/2 + .0645.
        // Example: a 1.28-unit-tall sprite gets u of about .102.
        float u = .13f / s.bounds.size.y;              // same height as the old chip
        float bw = s.bounds.size.x * u;
        var sr = Node(tag, "League", new Vector3(textWidth / 2f + .0945f + bw / 2f - .03f, 0f, 0f),
            Quaternion.identity, Vector3.one * u).gameObject.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.sortingOrder = 1;
    }

    // a lazy cloud of tiny white sparkles circling the badge (only on the Aux pylons) - an additive
    // billboard material, local space, so they travel with the badge but stay put as it spins
    static void Sparkles(Transform holder, Color col)
    {
        // Created once and shared by every cloud. If the shader is missing, no cloud is made and
        // the lookup is tried again on the next call.
        if (sparkMat == null)
        {
            var sh = Shader.Find("VRFS/Sparkle");
            if (sh == null) return;
            // their own material: every MeshRenderer shares one, and the cube badges spin on gy
            sparkMat = new Material(sh);
        }
        var go = new GameObject("sparkles");
        go.transform.SetParent(holder, false);
        var ps = go.AddComponent<ParticleSystem>();
        // stop BEFORE configuring, or Unity builds it with default modules (cone, white, no default
        // speed at all - the bug that pinned the first cloud next to the module's 0 speed)
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = true;                       // ships with the badge, no needed Activate RPC
        main.duration = 2f;
        // crawling, not floating: most of the life sits visible around the emission radius, and a
        // particular few drift well off into space before they expire (the lifetime tail)
        main.startLifetime = new ParticleSystem.MinMaxCurve(.7f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.02f, .07f);
        main.startSize = new ParticleSystem.MinMaxCurve(.012f, .028f);
        main.startColor = col;                         // the badge's own spark colour
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;  // small child-container scale, same as Cube
        // At 7 per second with lifetimes up to 1.4 s, about 10 are alive at once, so 24 is a
        // ceiling rather than a limit in normal use.
        main.maxParticles = 24;
        var em = ps.emission;
        em.rateOverTime = 7f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box; // a flat sheet hugging the card, its edges naturally wandered... faded by
        shape.scale = new Vector3(.05f, .22f, .42f);   // half again the card's size every way (Board3D edge); no degenerate drift
        // fade in/out AND out to invisible by 2/3 of the lifetime (offset alphas), so drifting stars
        // dim well before they despawn instead of popping at the lifetime edge
        var col2 = ps.colorOverLifetime;
        col2.enabled = true;
        var grad = new Gradient();
        // Alpha is 0 at birth, full by 25% of life, .8 at 60% and 0 at death.
        grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .25f),
                    new GradientAlphaKey(.8f, .6f), new GradientAlphaKey(0f, 1f) });
        col2.color = grad;

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = sparkMat;
        r.renderMode = ParticleSystemRenderMode.Billboard; // link a Mesh only if particles become boxes
        // Restarts the system that was stopped above, now with the configured modules.
        ps.Play();
    }
}
