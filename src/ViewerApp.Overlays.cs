/*
 * Draws the viewer's full-screen overlays with Unity's immediate-mode GUI: a loading transition,
 * field markings for the stats pitch map, and the highlights player's letterbox and controls.
 * LoadingScreen and HighlightsUI each advance an animation value (portal, hlBars) only on Repaint
 * events and then draw from it, so layout and input events see the state of the last drawn frame.
 * The loading screen runs the one-time boot check, builds its procedural textures on first draw,
 * and hands the text line to LoadStepText. Its result tells the caller when input is being
 * swallowed.
 */
using UnityEngine;

public partial class ViewerApp {
    // some command-line runs skip the boot splash and load straight away
    void BootSplash() {
        // Both branches below leave bootUntil above zero, so the body runs once and later calls
        // return here.
        if (bootUntil > 0f) return;
        // The match is exact, so a flag joined to a value in the same argument does not count as a
        // quick run.
        bool quick = System.Array.Exists(System.Environment.GetCommandLineArgs(), a => a == "-shot" || a == "-clip" || a == "-ci" || a == "-map");
        // A quick run gets a tiny positive deadline that only marks the check as done; otherwise
        // the splash holds the overlay on for 1.7 s of unscaled time.
        bootUntil = quick ? .001f : Time.unscaledTime + 1.7f;
        quickLoad = quick;
    }

    // loading-screen assets: procedural, generated once
    void MakeLoadAssets() {
        // Clamped edges stop the radial falloffs from wrapping at the borders when the textures
        // are scaled up.
        Texture2D Tex() {
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
        // holeTex doubles as the built flag, because all five textures are made together.
        if (holeTex) return;
        holeTex  = Tex();
        ringTex  = Tex();
        swirlTex = Tex();
        glowTex  = Tex();
        coreTex  = Tex();
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++) {
                // Maps pixel centres to −1..1 with the origin in the middle: x=0 gives −0.996 and
                // x=255 gives 0.996, so r=1 touches the edge midpoints and the corners reach about
                // 1.41.
                float u = (x + 0.5f) / 128f - 1f, v = (y + 0.5f) / 128f - 1f;
                float r = Mathf.Sqrt(u*u + v*v);
                float a = Mathf.Atan2(v, u);
                // hole: clear below r=0.8, fading to opaque black at the rim
                holeTex.SetPixel(x, y, new Color(0, 0, 0, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.80f, 0.99f, r))));
                // the swirling glowing ring
                float band = Mathf.Exp(-Mathf.Pow((r - 0.80f) / 0.045f, 2f));
                // A narrow Gaussian plus a wider one at 35% strength give a bright edge with a
                // halo: at r=0.8 the sum clamps to 1, and at r=0.9 it is about 0.007 + 0.35·0.55 ≈
                // 0.2.
                float soft = Mathf.Exp(-Mathf.Pow((r - 0.80f) / 0.13f, 2f));
                ringTex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(band + 0.35f * soft)));
                // loading swirl: inside the band only, never escaping over the black
                float swirl = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(3f * a + 9f * Mathf.Log(Mathf.Max(r, 0.05f))), 3f);
                // Three arms curl along a log spiral, with r floored at 0.05 because Log(0) is
                // −infinity. Cubing the 0..1 sine thins the arms, the Gaussian keeps them near
                // r=0.8, and the last factor is 0 from r=1 and full only inside r≈0.83.
                swirlTex.SetPixel(x, y, new Color(1, 1, 1, swirl * Mathf.Exp(-Mathf.Pow((r - 0.80f) / 0.16f, 2f)) * Mathf.Clamp01((1f - r) * 6f)));
                // soft light blob at the centre
                glowTex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f)));
                // The inverse of the hole: opaque black inside r=0.70, fading to clear by r=0.79,
                // just inside the ring's band at 0.80.
                coreTex.SetPixel(x, y, new Color(0, 0, 0, 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.70f, 0.79f, r))));
            }
        // Apply uploads the SetPixel data; until it runs the textures show none of it.
        holeTex.Apply(); ringTex.Apply(); swirlTex.Apply(); glowTex.Apply(); coreTex.Apply();
    }

    // spin rings/swirl around a point (GUI.matrix rotates about matrix origin)
    static void Spin(Matrix4x4 m0, float deg, float cx, float cy) {
        // Moves the pivot to the origin, rotates, moves back, then applies the saved m0. Each call
        // starts from m0, so rotations never stack, but the caller must set GUI.matrix back to m0
        // after the rotated draws.
        GUI.matrix = m0 * Matrix4x4.TRS(new Vector3(cx, cy, 0), Quaternion.Euler(0, 0, deg), Vector3.one)
                        * Matrix4x4.Translate(new Vector3(-cx, -cy, 0));
    }

    // -------------------- loading animation ---------------------------------
    // Darkness closes in around a clear circle in the middle until the screen
    // is all black. As loading goes on, a glowing core grows in the middle.
    static float Ease(float x) { x = Mathf.Clamp01(x); return x < .5f ? 4f * x * x * x : 1f - Mathf.Pow(-2f * x + 2f, 3f) / 2f; }

    // Returns true once the screen is closing in; input is swallowed from then on.
    bool LoadingScreen() {
        BootSplash();
        // The overlay is wanted while something loads or while the boot splash is still running.
        bool on = loadingWhat != null || Time.unscaledTime < bootUntil;
        // A negative portal means not yet set: a normal start begins fully covered, a quick run
        // uncovered.
        if (portal < 0) portal = quickLoad ? 0f : 1f;
        // Stepping only on Repaint means one step per drawn frame. Closing from 0 to 1 takes about
        // 1.05 s and opening about 1.4 s; quick runs jump straight to the target.
        if (Event.current.type == EventType.Repaint)
            portal = quickLoad ? (on ? 1f : 0f) : Mathf.MoveTowards(portal, on ? 1f : 0f, Time.unscaledDeltaTime * (on ? .95f : .72f));
        if (portal <= .001f) return false;
        // Counts as closing in from 0.06, long before the screen is black at 0.5.
        bool done = portal > .06f;
        // Nothing is drawn on layout or input events. Once done, an invisible full-screen button
        // takes the clicks so nothing underneath receives them.
        if (Event.current.type != EventType.Repaint) { if (done) GUI.Button(new Rect(0, 0, W, H), GUIContent.none, sNone); return done; }
        MakeLoadAssets();

        float t = Time.unscaledTime;
        float cx = W / 2f, cy = H / 2f;
        var glow = Color.Lerp(Accent, Color.white, .35f);

        // 1) the clear circle shrinks until everything is dark.
        //    Four black plates around a clear centre, so the inside is
        //    actually transparent.
        float p = 1f - Mathf.Clamp01(portal / .50f);
        // p runs 0→1 as portal falls 0.5→0. holeTex clears inside 0.8 of the hole's half-size, so
        // at p=1 the clear radius is 1.08 half-diagonals: on 1920×1080 the hole is about 2974 px
        // and its clear radius about 1190 px, against a half-diagonal of about 1101 px.
        float hole = Mathf.Sqrt(W * W + H * H) / 2f * 1.08f * Ease(p) / .8f * 2f;
        Rect ring = new Rect(cx - hole / 2, cy - hole / 2, hole, hole);
        var s0 = GUI.color; var m0 = GUI.matrix;
        GUI.color = Color.black;
        // Under 2 px the circle is too small to matter, so one black quad covers the screen.
        if (hole < 2f) GUI.DrawTexture(new Rect(0, 0, W, H), Texture2D.whiteTexture);
        else {
            // Four plates fill everything outside the hole's square. Max(0, …) keeps sizes from
            // going negative while the square is larger than the screen.
            GUI.DrawTexture(new Rect(0, 0,          W, Mathf.Max(0, ring.y)),                           Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, ring.yMax,  W, Mathf.Max(0, H - ring.yMax)),                    Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0, ring.y,     Mathf.Max(0, ring.x), hole),                        Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(ring.xMax, ring.y, Mathf.Max(0, W - ring.xMax), hole),             Texture2D.whiteTexture);
            // holeTex then blackens the square's corners, leaving only the disc clear.
            GUI.color = Color.white;
            GUI.DrawTexture(ring, holeTex);
        }

        // the swirling ring + glow on its edge
        float at = p > 0 && p < 1 ? Mathf.Sin(Mathf.PI * p) : 0f;   // hidden at both ends of the closing
        // at is sin(πp): 0 at both ends and 1 at p=0.5, so the ring is brightest halfway through
        // the closing.
        if (at > .01f) {
            // 80°/s of time-based spin plus up to 540° tied to the closing's progress.
            float rot = t * 80f + (1f - p) * 540f;
            // Two swirl layers, 1.24× and 1.12× the hole, turn opposite ways, the second at 60%
            // speed. GUI.matrix returns to m0 before each Spin and before the unrotated ring,
            // whose band lands on the clear circle's edge.
            Spin(m0, rot, cx, cy);         GUI.color = new Color(glow.r, glow.g, glow.b, .55f * at); GUI.DrawTexture(new Rect(cx - hole * .62f, cy - hole * .62f, hole * 1.24f, hole * 1.24f), swirlTex);
            GUI.matrix = m0; Spin(m0, -rot * .6f, cx, cy); GUI.color = new Color(1, 1, 1, .25f * at); GUI.DrawTexture(new Rect(cx - hole * .56f, cy - hole * .56f, hole * 1.12f, hole * 1.12f), swirlTex);
            GUI.matrix = m0; GUI.color = new Color(glow.r, glow.g, glow.b, .9f * at);  GUI.DrawTexture(ring, ringTex);
        }

        // 2) once it's dark, a glowing core grows in the middle
        float lit = Mathf.Clamp01((portal - .42f) / .14f);
        // lit fades the core in as portal rises from 0.42 to 0.56, so it begins just before the
        // screen is fully black.
        if (lit > .01f) {
            float grow = Ease(Mathf.Clamp01((portal - .50f) / .5f));
            // 46/.8·2 is 115 px. It pulses ±8% and grows up to 2.6×, so it runs from about 115 to
            // about 299 px, and the ring's band sits at radius 0.4·big.
            float big = 46f * (1f + .08f * Mathf.Sin(t * 3f)) * Mathf.Lerp(1f, 2.6f, grow) / .8f * 2f;
            GUI.color = new Color(Accent.r, Accent.g, Accent.b, .30f * lit);
            GUI.DrawTexture(new Rect(cx - big * 1.4f, cy - big * 1.4f, big * 2.8f, big * 2.8f), glowTex);
            // Counter-rotating swirls at 120°/s and −70°/s. The matrix is reset before the
            // unrotated ring and core.
            Spin(m0, t * 120f, cx, cy);   GUI.color = new Color(glow.r, glow.g, glow.b, .75f * lit); GUI.DrawTexture(new Rect(cx - big * .7f,  cy - big * .7f,  big * 1.4f, big * 1.4f), swirlTex);
            GUI.matrix = m0; Spin(m0, -t * 70f, cx, cy);  GUI.color = new Color(1, 1, 1, .30f * lit); GUI.DrawTexture(new Rect(cx - big * .6f,  cy - big * .6f,  big * 1.2f,  big * 1.2f),  swirlTex);
            GUI.matrix = m0;
            GUI.color = new Color(1, 1, 1, 1f * lit); GUI.DrawTexture(new Rect(cx - big / 2, cy - big / 2, big, big), ringTex);
            // coreTex is opaque black inside r=0.70, so it darkens the middle of the ring just
            // drawn and leaves a bright rim.
            GUI.color = new Color(1, 1, 1, 1f * lit); GUI.DrawTexture(new Rect(cx - big / 2, cy - big / 2, big, big), coreTex);
        }
        // Drawn last so the text sits on top. It changes GUI.color, which the next line restores.
        LoadStepText(portal, t);
        GUI.color = s0; GUI.matrix = m0;
        return done;
    }

    // The step to blame the wait on: downloading the replay itself, downloading
    // the custom arena if the match uses one, or joining. Null when nothing's
    // loading.
    static string LoadStep(string what) {
        // The search is case-sensitive and runs in this order, so text naming both a replay and an
        // arena gets the replay line.
        if (what == null) return null;
        if (what.Contains("replay") || what.Contains("Joining")) return "Getting the replay ready…";
        if (what.Contains("arena")) return "Loading the custom arena…";
        return "Loading everything for you…";
    }

    void LoadStepText(float portalNow, float t) {
        // Catches the first frame after loading stops and opens a 2.5 s window for the done line.
        // It runs only from LoadingScreen's drawn frames while the overlay is up.
        if (loadingWhat != null) wasLoading = true;
        else if (wasLoading) { wasLoading = false; doneUntil = t + 2.5f; }

        string text = loadingWhat != null ? LoadStep(loadingWhat) : (t < doneUntil ? "Done! Loading you in now…" : null);
        if (text == null) return;

        // Created on first use and kept for later calls.
        if (sLoadStep == null) sLoadStep = new GUIStyle {
            fontSize = 20, alignment = TextAnchor.MiddleCenter, font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"),
            normal = { textColor = Color.white }
        };
        // Hidden until portal passes 0.15 and fully visible from 0.45. The pulse swings alpha
        // between 0.64 and 1.0.
        float a = Mathf.Clamp01((portalNow - .15f) / .3f);
        float pulse = .82f + .18f * Mathf.Sin(t * 2.4f);
        GUI.color = new Color(1f, 1f, 1f, a * pulse);
        GUI.Label(new Rect(0, H - 92, W, 32), text, sLoadStep);
    }

    // -------------------- stats screen --------------------
    bool StatsReady { get { return stats != null && statsState == "ok"; } }

    // pitch colour per side, in that team's colour
    Color SideCol(int side) { return stats.sideToTeam[side] != 0 ? PlayerRig.Blue : PlayerRig.Red; }

    /// <summary>
    /// A null name counts as blank. Blank names and the default Home/Away fall back to the colour
    /// name used by SideCol.
    /// </summary>
    string SideName(int side) {
        string n = (stats.teams[side].name ?? "").Trim();
        if (n.Length > 0 && n != "Home" && n != "Away") return n.ToUpperInvariant();
        return stats.sideToTeam[side] != 0 ? "BLUE" : "RED";
    }

    // which of the stats file's sides sits on the left half
    int LeftSide { get { return stats.sideToTeam[0] != 0 ? 1 : 0; } }

    /// <summary>
    /// Pitch coordinates run x −100..100 between goal lines and z −70..70 between touchlines. m.Pt
    /// maps them to the screen, and only the x range m.xa..m.xb is drawn.
    /// </summary>
    void DrawPitch(PitchMap m) {
        // Fills the padded screen bounding box of the two ends, which gives a clean line only for
        // segments along one axis, the only kind drawn here. Segments wholly outside xa..xb are
        // skipped and the rest are clamped in x.
        void Seg(float x0, float z0, float x1, float z1) {
            if (Mathf.Max(x0, x1) < m.xa || Mathf.Min(x0, x1) > m.xb) return;
            x0 = Mathf.Clamp(x0, m.xa, m.xb); x1 = Mathf.Clamp(x1, m.xa, m.xb);
            Vector2 a = m.Pt(x0, z0), b = m.Pt(x1, z1);
            GUI.DrawTexture(Rect.MinMaxRect(Mathf.Min(a.x, b.x) - .9f, Mathf.Min(a.y, b.y) - .9f, Mathf.Max(a.x, b.x) + .9f, Mathf.Max(a.y, b.y) + .9f), Texture2D.whiteTexture);
        }
        Panel(m.r, new Color(0.06f, 0.20f, 0.09f, 0.97f), 12, new Color(1, 1, 1, .10f), 1);
        var s0 = GUI.color; GUI.color = new Color(1, 1, 1, .5f);
        Seg(-100f, -70f, -100f, 70f);   // goal lines
        Seg(100f, -70f, 100f, 70f);
        Seg(-100f, -70f, 100f, -70f);   // touchlines
        Seg(-100f, 70f, 100f, 70f);
        Seg(0, -70, 0, 70);             // halfway
        // s = −1 and 1 mirror both boxes to each end: the penalty box is 18 deep and 44 wide, the
        // goal area 6 deep and 22 wide.
        foreach (int s in new[] { -1, 1 }) {   // both penalty boxes
            Seg(s * 100, -22f, s * 82, -22f);
            Seg(s * 100, 22f, s * 82, 22f);
            Seg(s * 82, -22f, s * 82, 22f);
            Seg(s * 100, -11f, s * 94, -11f);   // goal area
            Seg(s * 100, 11f, s * 94, 11f);
            Seg(s * 94, -11f, s * 94, 11f);
        }
        // The circle is not clipped like Seg, so it is drawn only when its full radius of 14 fits
        // the shown x range. m.Ppm scales that radius to pixels.
        if (m.xa <= -14f && m.xb >= 14f) {
            Vector2 c = m.Pt(0, 0);   // centre circle
            float rr = 14f * m.Ppm;
            Panel(new Rect(c.x - rr, c.y - rr, rr * 2, rr * 2), new Color(0, 0, 0, 0), (int)rr, new Color(1, 1, 1, .5f), 1);
        }
        GUI.color = s0;
    }

    // -------------------- highlights ------------------------------------
    // A short film over the whole match: the interesting moments, one after
    // another, the view switching to each one. It's the same playback the
    // replay uses, just pointed at other places in it.
    void HighlightsUI() {
        // Only stepped on Repaint: the bars arrive in about 0.42 s and leave in about 0.36 s.
        if (Event.current.type == EventType.Repaint)
            hlBars = Mathf.MoveTowards(hlBars, hlOn ? 1f : 0f, UDt * (hlOn ? 2.4f : 2.8f));
        if (hlBars <= .001f) return;

        float tNow = UTime;
        // Bar height is 10.5% of the screen rounded to whole pixels (113 on 1080), then eased in
        // by hlBars.
        float bar = Mathf.Round(H * .105f) * EaseOut(hlBars);
        var acc = Accent;

        // one camera takes over in the middle: the bars close together,
        // the view is steady, then they open on the next moment
        float tr = tNow - hlTransAt, shut = 0f;
        // Timed from hlTransAt: the bars close over 0.32 s, stay shut for hlHold, then open over
        // 0.33 s. Outside 0..HlShutter, shut stays 0.
        if (tr >= 0f && tr < HlShutter) {
            shut = tr < .32f ? EaseOut(tr / .32f)
                 : tr < .32f + hlHold ? 1f
                 : 1f - EaseOut((tr - .32f - hlHold) / .33f);
        }
        // At the end the bars stay shut once closed.
        if (hlEnding && tr >= .32f) shut = 1f;   // the match starts as the bars open
        // letterbox with the lines sitting on each bar's inner edge
        float onto = Mathf.Lerp(bar, H / 2f + 2, shut);
        // When fully shut each bar reaches H/2+2, so they overlap by 4 px and leave no seam.
        FillRect(new Rect(0, 0, W, onto), Color.black);
        FillRect(new Rect(0, H - onto, W, onto), Color.black);
        // The rules grow out from the centre over 0.6 s, starting 0.15 s after hlEnterAt, scale
        // with hlBars and fade as the shutter closes.
        float rule = W * EaseOut((tNow - hlEnterAt - .15f) / .6f) * hlBars;
        if (rule > 1f) {
            var ul = new Color(acc.r, acc.g, acc.b, .85f * (1f - shut));
            FillRect(new Rect((W - rule) / 2f, onto - 1.5f, rule, 1.5f), ul);
            FillRect(new Rect((W - rule) / 2f, H - onto, rule, 1.5f), ul);
        }

        // the moment, in the middle of the screen while it plays
        if (shut > .6f) {
            // Fades from 0 at shut 0.6 to 1 when fully shut.
            float ma = Mathf.InverseLerp(.6f, 1f, shut);
            var tint = GUI.color;
            GUI.color = new Color(1, 1, 1, ma);
            if (hlEnding) {
                // the match's own pre-game box, like the clip boundary
                Label(new Rect(0, H / 2f - 40, W, 50), "THAT'S THE MATCH", 40, Text, true, TextAnchor.MiddleCenter);
            } else if (hlIdx >= 0 || hlNext != 0) {
                // During a switch the incoming moment (hlNext) is shown; otherwise the current
                // one, if hlIdx is in range.
                var ch = hlNext >= 0 ? hlList[hlNext] : (hlIdx >= 0 && hlIdx < hlList.Count ? hlList[hlIdx] : null);
                if (ch != null) {
                    var tc = TeamCol(ch.team);
                    float my = H / 2f;
                    var ktype = KindName(ch.kind);
                    FillRect(new Rect(W / 2f - 160f, my - 64f, 320f, 3f), tc);
                    Label(new Rect(0, my - 54f, W, 26f), ktype, 15, acc, true, TextAnchor.MiddleCenter);
                    Label(new Rect(0, my - 24f, W, 56f), ch.who, 44, Text, true, TextAnchor.MiddleCenter);
                    Label(new Rect(0, my + 34f, W, 24f), (ch.sub != null ? ch.sub + "   ·   " : "") + Fmt(ch.t - rep.start), 16, Dim, false, TextAnchor.MiddleCenter);
                    Label(new Rect(0, my + 64f, W, 20f), $"{((hlNext >= 0 ? hlNext : hlIdx) + 1)} / {hlList.Count}", 13, new Color(1, 1, 1, .45f), true, TextAnchor.MiddleCenter);
                }
            }
            GUI.color = tint;
        }
        float h = tr - .32f;
        // The title plays on a shut before any moment has been picked. h is the time since the
        // bars finished closing.
        if (hlOn && shut > .6f && hlIdx < 0 && !hlEnding) {
            // the title box: wipes open, then lifts away and fades
            float open = EaseOut(h / .55f), fade = EaseOut((h - hlHold + .4f) / .4f);
            Vector2 sz = TextStyle(64, Text, true, TextAnchor.MiddleLeft).CalcSize(new GUIContent("HIGHLIGHTS"));
            var tr0 = new Rect((W - sz.x) / 2f, H / 2f - 110f - fade * 30f, sz.x * open, sz.y);
            var tint = GUI.color; GUI.color = new Color(1, 1, 1, 1 - fade);
            // mask to the slit, so the title is revealed as it opens
            GUI.BeginGroup(new Rect(tr0.x, tr0.y - 30, tr0.width, tr0.height + 60));
            Label(new Rect(0, 0, sz.x + 20, sz.y + 60), "HIGHLIGHTS", 64, Text, true, TextAnchor.MiddleLeft);
            GUI.EndGroup();
            // A caret on the reveal's leading edge, hidden once fully open.
            FillRect(new Rect(tr0.xMax, tr0.y + 6, 3f, sz.y - 12), new Color(acc.r, acc.g, acc.b, open < .999f ? 1f : 0f));
            var stl = new Rect(0, tr0.y + sz.y + 4, W, 24);
            Label(stl, hlList.Count + " moments  ·  " + HlFilters[hlFilter], 15, new Color(1, 1, 1, open * (1 - fade) * .7f), true, TextAnchor.MiddleCenter);
            GUI.color = tint;
        }
        if (hlOn && hlList.Count == 0 && shut < .1f) {
            string msg = HlFilters[hlFilter] + ": none in this match";
            float wr = TextStyle(18, Text, true, TextAnchor.MiddleLeft).CalcSize(new GUIContent(msg)).x + 48;
            var box = new Rect((W - wr) / 2f, H / 2f - 24, wr, 48);
            FillRect(box, new Color(0, 0, 0, .75f));
            FillRect(new Rect(box.x, box.y, 4, box.height), acc);
            Label(box, msg, 18, Text, true, TextAnchor.MiddleCenter);
        }

        // No controls draw or take input while the screen is nearly shut, or while the bars leave
        // after highlights end.
        if (shut > .98f || !hlOn) return;
        var tint0 = GUI.color;
        // Control alpha is 0 until hlBars passes 1/3 and full at 1, falling as the shutter closes.
        // Later draws multiply into this colour.
        GUI.color = new Color(1, 1, 1, Mathf.Clamp01(hlBars * 1.5f - .5f) * (1f - shut));
        // the segment row under the picture
        if (hlList.Count > 0) {
            float row = 4f, side = 40f;
            // The strips share the width between 40 px margins and 4 px gaps: for W=1920 and 10
            // moments each is (1920−80−36)/10 = 180.4 px.
            float seg = (W - side * 2 - row * (hlList.Count - 1)) / hlList.Count;
            float ry = bar / 2f - 2;
            for (int i = 0; i < hlList.Count; i++) {
                var rr = new Rect(side + i * (seg + row), ry, seg, 4);
                FillRect(rr, new Color(1, 1, 1, .18f));
                // Earlier moments are full and later ones empty. The 0.1 s floor keeps a zero-length moment
                // from dividing by zero.
                float fill = i < hlIdx ? 1f : (i > hlIdx ? 0f : Mathf.Clamp01((float)((t - hlList[i].t0) / System.Math.Max(0.1, hlList[i].t1 - hlList[i].t0))));
                // Progress is measured in playback time t, the clock of t0 and t1, not the wall
                // clock tNow.
                if (fill > 0f) FillRect(new Rect(rr.x, rr.y, rr.width * fill, 4), hlList[i].kind == HKind.Goal ? acc : Color.white);
                // A 24 px invisible button around each 4 px strip makes the strip easier to hit.
                if (GUI.Button(new Rect(rr.x, rr.y - 10, rr.width, 24), GUIContent.none, sNone)) HighlightsJump(i);
            }
            Label(new Rect(side, ry + 10, 300, 22), "HIGHLIGHTS  ·  " + HlFilters[hlFilter].ToUpper(), 12, new Color(1, 1, 1, .6f));
            if (hlIdx >= 0) Label(new Rect(W - side - 300, ry + 10, 300, 22), $"{hlIdx + 1} / {hlList.Count}", 12, new Color(1, 1, 1, .6f), true, TextAnchor.MiddleRight);
        }
        // the current moment, at the left, for the whole duration
        if (hlIdx >= 0 && hlIdx < hlList.Count && hlNext < 0) {
            var ch = hlList[hlIdx];
            float a = EaseOut((tNow - hlTagAt) / .45f);
            // fades out just before this moment ends
            float fade2 = (float)System.Math.Clamp((ch.t1 - t - .3) / .5, 0, 1);
            // fade2 is 1 until 0.8 s before ch.t1 and 0 from 0.3 s before it. The lower of fade-in
            // and fade-out wins.
            float oi = Mathf.Min(a, fade2);
            if (oi > .01f) {
                var tint2 = GUI.color;
                // Multiplying by the current alpha keeps the controls' overall fade on the card
                // too.
                GUI.color = new Color(1, 1, 1, oi * GUI.color.a);
                float cw = (Mathf.Max(TextStyle(28, Text, true, TextAnchor.MiddleLeft).CalcSize(new GUIContent(ch.who)).x,
                                      TextStyle(14, Dim, false, TextAnchor.MiddleLeft).CalcSize(new GUIContent(ch.sub ?? "")).x)) + 56;
                // Slides from x=−20 to x=40 as it fades in, and sits just above the bottom bar.
                var cc = new Rect(40f - (1 - oi) * 60f, H - bar - 112, cw, 84);
                FillRect(cc, new Color(.02f, .025f, .035f, .82f));
                FillRect(new Rect(cc.x, cc.y, 6, cc.height), TeamCol(ch.team));
                Label(new Rect(cc.x + 24, cc.y + 8, cw, 20), KindName(ch.kind) + "   " + Fmt(ch.t - rep.start), 13, acc, true);
                Label(new Rect(cc.x + 24, cc.y + 26, cw, 34), ch.who, 28, Text, true);
                if (ch.sub != null) Label(new Rect(cc.x + 24, cc.y + 58, cw, 20), ch.sub, 14, Dim);
                GUI.color = tint2;
            }
        }
        float yy = H - bar / 2f;
        var prevB = new Rect(40f, yy - 18, 36, 36);
        var playB  = new Rect(prevB.xMax + 8, yy - 22, 44, 44);
        var nextB  = new Rect(playB.xMax + 8, yy - 18, 36, 36);
        // Each icon is drawn after its button whether or not it was clicked.
        if (IconButton(prevB, false)) HighlightsJump(hlIdx - 1); SkipIcon(prevB, false);
        if (IconButton(playB, true))   playing = !playing;        PlayIcon(playB, playing);
        if (IconButton(nextB, false)) HighlightsJump(hlIdx + 1);  SkipIcon(nextB, true);

        // ---- filters (middle) and camera (right), one pill set ----
        float camW = 44;
        // The camera group is measured first so the filters know their room: 44 px for the VIEW
        // label, plus each pill's text width, 22 px padding and a 4 px gap.
        foreach (var p in HlCams) camW += TextStyle(12, Text, true, TextAnchor.MiddleLeft).CalcSize(new GUIContent(p.Item1)).x + 22 + 4;
        float tlX = nextB.xMax + 20, tlR = W - 40 - 96 - 16 - camW - 12;
        int fs = 13; float hp = 28f, total = 0;
        var fw = new float[HlFilters.Length];
        // Up to three tries, shrinking font and padding each time (13/28, 12/23, 11/18). The last
        // try is kept even if it still overflows.
        for (int pass = 0; pass < 3; pass++) {
            total = 0;
            for (int i = 0; i < HlFilters.Length; i++) { fw[i] = TextStyle(fs, Text, true, TextAnchor.MiddleLeft).CalcSize(new GUIContent(HlFilters[i])).x + hp; total += fw[i] + 6; }
            if (total <= tlR - tlX || pass == 2) break;
            fs--; hp -= 5;
        }
        // Centred where it fits, otherwise clamped into the free span. If the pills are wider than
        // the span, Max starts them at tlX and they run past tlR.
        float ax = Mathf.Clamp((W - total) / 2f, tlX, Mathf.Max(tlX, tlR - total));
        for (int i = 0; i < HlFilters.Length; i++) {
            var fr = new Rect(ax, yy - 17, fw[i], 34);
            bool fon = hlFilter == i;
            if (Button(fr, HlFilters[i], fon, fs, false, 17)) HighlightsPick(i);
            ax += fw[i] + 6;
        }
        float x = W - 40 - 96 - 16;
        // Laid out right to left from the exit button, so on screen the pills keep their array
        // order.
        for (int i = HlCams.Length - 1; i >= 0; i--) {
            float bw = TextStyle(12, Text, true, TextAnchor.MiddleLeft).CalcSize(new GUIContent(HlCams[i].Item1)).x + 22;
            x -= bw;
            var br = new Rect(x, yy - 15, bw, 30);
            bool on = hlCam == HlCams[i].Item2;
            // The chosen view takes effect at once.
            if (Button(br, HlCams[i].Item1, on, 12, false, 15)) { hlCam = HlCams[i].Item2; HlApplyCam(); }
            x -= 4;
        }
        Label(new Rect(x - 44, yy - 15, 40, 30), "VIEW", 11, new Color(1, 1, 1, .5f), true, TextAnchor.MiddleRight);
        var ex = new Rect(W - 40 - 96, yy - 18, 96, 36);
        if (Button(ex, "Exit  ×", false, 13, false, 18)) HighlightsStop();
        GUI.color = tint0;
    }
}
