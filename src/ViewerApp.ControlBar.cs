/*
 * Draws the replay viewer's bottom control bar and player info dialog with immediate-mode GUI, and
 * resolves item names and player avatars for that dialog. ControlBar runs on every GUI event: it
 * draws and hit-tests the scrub line, its part, goal and 3-man markers, the transport buttons, the
 * camera pill and the action buttons, and it opens popovers by setting shared flags. Those flags
 * (showSpeed, showSpots, showPlayers, showStats, showHelp) are also read and cleared elsewhere in
 * the class. Avatars are fetched on a background task as raw bytes, and AvatarTex turns them into
 * textures later on the GUI thread. Most buttons go through IconButton, which animates the drawing
 * but keeps the click area unscaled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ViewerApp : MonoBehaviour
{
    // Item names resolved from the catalogue
    static string ItemName(string sku)
    {
        // The dictionary is built once, on first call. If parsing throws, whatever rows were read
        // before the failure are kept, and loading is not retried because the field is no longer
        // null.
        if (itemNames == null)
        {
            itemNames = new Dictionary<string, string>();
            var ta = Resources.Load<TextAsset>("catalog");
            if (ta != null)
                try
                {
                    // Each row is an array whose first entry is the SKU and whose second is the
                    // display name. Rows with fewer than two entries are skipped, and a later
                    // duplicate SKU overwrites an earlier one.
                    foreach (var row in Json.Arr(Json.Parse(ta.text)) ?? new List<object>())
                    { var a = Json.Arr(row); if (a != null && a.Count >= 2) itemNames[Json.Str(a[0])] = Json.Str(a[1]); }
                }
                catch {}
        }
        // An unknown SKU falls back to the SKU string itself, so the dialog always has something
        // to show.
        return itemNames.TryGetValue(sku, out var n) ? n : sku;
    }

    // player avatars, the texture cached per player id
    static void LoadAvatar(string id)
    {
        // Skips empty ids, ids already resolved (including failed ones cached as null) and ids
        // with a request in flight, so a dialog that asks every frame starts at most one request
        // per id.
        if (string.IsNullOrEmpty(id) || avatarCache.ContainsKey(id) || avatarLoading.Contains(id)) return;
        // Marked before the task starts so that the next GUI pass does not start a second request.
        avatarLoading.Add(id);
        // The network work runs off the main thread and only stores raw bytes. Texture creation is
        // left to AvatarTex on the GUI thread.
        System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                    "https://userpic.vrfs.org/avatar/avatar-pics/s" + id + ".png"))
                using (var res = await Items.Http.SendAsync(req))
                {
                    // A failed status caches null, so AvatarTex returns null from then on and the
                    // download is never attempted again.
                    if (!res.IsSuccessStatusCode) { avatarCache[id] = null; return; }
                    var bytes = await res.Content.ReadAsByteArrayAsync();
                    // Bytes wait here until the next AvatarTex call decodes them.
                    avatarBytes[id] = bytes;
                }
            }
            catch { avatarCache[id] = null; }
            finally { avatarLoading.Remove(id); }
        });
    }
    /// <summary>
    /// Returns the cached texture if there is one, decodes pending bytes on the calling GUI thread,
    /// or otherwise starts a download and returns null. Callers redraw each frame, so the avatar
    /// appears a frame or more after the bytes arrive.
    /// </summary>
    static Texture2D AvatarTex(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (avatarCache.TryGetValue(id, out var t)) return t;
        if (avatarBytes.TryGetValue(id, out var b))     // texture creation must be on Unity's main thread
        {
            // Bytes are removed before decoding, so each download is decoded once; an undecodable
            // PNG is cached as null rather than retried.
            avatarBytes.Remove(id);
            t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!t.LoadImage(b)) t = null;
            avatarCache[id] = t;
            return t;
        }
        LoadAvatar(id);
        return null;
    }
    void PlayerInfoDialog()
    {
        // A stale or out-of-range index closes the dialog instead of throwing.
        if (playerInfo < 0 || playerInfo >= rigs.Count) { playerInfo = -1; return; }
        var rig = rigs[playerInfo]; var p = rig.p;
        Dialog(560, 500, Clean(p.name), out var r);
        float cy = r.y;

        var avatar = AvatarTex(p.id);
        float av = 56;
        // DrawTexture is only issued on Repaint; the label layout below still shifts right by the
        // avatar width plus a 14 px gap whenever an avatar exists.
        if (avatar != null && Event.current.type == EventType.Repaint)
            GUI.DrawTexture(new Rect(r.x, cy, av, av), avatar, ScaleMode.ScaleToFit, true);
        Label(new Rect(avatar != null ? r.x + av + 14 : r.x, cy, avatar != null ? r.width - av - 14 : r.width, 22),
              "PLAYER ID", 11, Dim, true);
        Label(new Rect(avatar != null ? r.x + av + 14 : r.x, cy + 20, avatar != null ? r.width - av - 14 : r.width, 28),
              string.IsNullOrEmpty(p.id) ? "Unknown" : p.id, 18, Text, true);
        // The header block is always 64 px tall (56 plus an 8 px gap), with or without an avatar.
        cy += Mathf.Max(av, 56) + 8;

        int bid = rig.BadgeId;
        // Badge ids of zero or below mean no badge, and the section is omitted.
        if (bid > 0)
        {
            Label(new Rect(r.x, cy, r.width, 22), "BADGE", 11, Dim, true); cy += 20;
            var bt = Badges.Tex(bid);
            if (bt != null && Event.current.type == EventType.Repaint)
            {
                // Width keeps the texture's aspect ratio at 24 px high; for example, a 64×32 badge
                // is drawn 48 px wide.
                float bh = 24, bw = bh * bt.width / bt.height;
                GUI.DrawTexture(new Rect(r.x, cy, bw, bh), bt, ScaleMode.ScaleToFit, true);
                Label(new Rect(r.x + bw + 10, cy, r.width - bw - 10, 24), Badges.Name(bid), 15, Accent);
            }
            else Label(new Rect(r.x, cy, r.width, 24), Badges.Name(bid), 15, Accent);
            cy += 32;
        }

        // Team is looked up at the current playback time t, so the dialog reflects the team at
        // that moment of the replay.
        int team = p.TeamAt(t);
        Label(new Rect(r.x, cy, r.width, 22), "TEAM", 11, Dim, true); cy += 20;
        // 0 is red and 1 is blue; any other value is shown as "Not playing" in the dim colour.
        var teamC = team == 0 ? PlayerRig.Red : team == 1 ? PlayerRig.Blue : Dim;
        Panel(new Rect(r.x, cy + 2, 14, 14), teamC, 7);
        Label(new Rect(r.x + 22, cy, 200, 22),
              team == 0 ? "Red" : team == 1 ? "Blue" : "Not playing", 15, Text);
        if (!string.IsNullOrEmpty(p.number))
            Label(new Rect(r.x + 100, cy, 200, 22), "#" + p.number, 15, Dim);
        cy += 30;

        Label(new Rect(r.x, cy, r.width, 22), "ITEMS WORN", 11, Dim, true); cy += 22;
        string[] slots = { "hat", "glass", "mouth", "boots", "shinpads", "glove", "uniform" };
        foreach (var s in slots)
        {
            // Slots that are missing, empty or hold an SKU starting with "def_" are not listed.
            if (!p.clothes.TryGetValue(s, out var sku) || string.IsNullOrEmpty(sku) || sku.StartsWith("def_")) continue;
            var row = new Rect(r.x, cy, r.width, 26);
            Panel(row, new Color(1, 1, 1, 0.03f), 6);
            // Capitalises the slot key for display, for example "shinpads" becomes "Shinpads".
            Label(new Rect(r.x + 10, cy, 100, 26), s.Substring(0, 1).ToUpper() + s.Substring(1), 13, Dim, true);
            Label(new Rect(r.x + 110, cy, r.width - 120, 26), ItemName(sku), 13, Text);
            cy += 30;
        }

        // Both buttons point the camera at this player and close the dialog by resetting
        // playerInfo to -1.
        if (Button(new Rect(r.xMax - 140, r.yMax - 50, 140, 44), "Follow", false, 16))
        { target = playerInfo; mode = Cam.Follow; playerInfo = -1; }
        if (Button(new Rect(r.xMax - 220, r.yMax - 50, 72, 44), "POV", false, 16, false))
        { target = playerInfo; mode = Cam.POV; playerInfo = -1; }
    }

    /// <summary>
    /// Speeds below 1 keep two decimals and others keep one, so 0.25 gives "0.25×", 1.5 gives
    /// "1.5×" and 1 gives "1×".
    /// </summary>
    static string SpeedLabel(float s) => (s < 1 ? s.ToString("0.##") : s.ToString("0.#")) + "×";

    // ---------------- control bar ----------------
    void ControlBar()
    {
        var e = Event.current;

        // one floating capsule: scrub on top, transport + cam + actions on one even line
        float cw = Mathf.Min(W - 40, 1560), bh = 118;
        // The capsule sits 22 px above the bottom edge, centred, and at most 1560 px wide.
        var bar = new Rect((W - cw) / 2, H - 22 - bh, cw, bh);
        Panel(new Rect(bar.x - 1, bar.y - 1, bar.width + 2, bar.height + 2), new Color(1, 1, 1, 0.08f), 19);
        Panel(bar, new Color(0.025f, 0.03f, 0.045f, 0.9f), 18);
        Panel(new Rect(bar.x + 24, bar.y + 1, bar.width - 48, 1), new Color(Accent.r, Accent.g, Accent.b, 0.25f), 1);

        // scrub line, gradient fill to the playhead, chapter ticks, chunkier + nub on hover/drag
        double dur = Math.Max(1, rep.end - rep.start);
        var bx = new Rect(bar.x + 30, bar.y + 12, bar.width - 60, 34);
        // The control id identifies the scrub line to GUIUtility.hotControl, so a drag stays owned
        // by it even when the pointer leaves the bar.
        int gid = GUIUtility.GetControlID(FocusType.Passive);
        bool dragging = GUIUtility.hotControl == gid;
        bool scrubbing = Hover(bx) || dragging;
        // Eases between 0 and 1 at 8 units per second, so hovering grows the line and knob over
        // about an eighth of a second.
        scrubHover = Mathf.MoveTowards(scrubHover, scrubbing ? 1 : 0, UDt * 8f);
        float barH = Mathf.Lerp(5, 9, scrubHover);
        var sc = new Rect(bx.x, bx.y + 20 - barH / 2, bx.width, barH);
        Panel(sc, new Color(1, 1, 1, 0.1f), 5);
        // Fraction of the replay already played; the duration is floored at 1 second above, so
        // this never divides by zero.
        float f = (float)((t - rep.start) / dur);
        if (scrubbing)
        {                                              // preview while hovering off the playhead
            // A faint fill from the start up to the pointer previews where a click would land.
            float hf0 = Mathf.Clamp01((e.mousePosition.x - sc.x) / sc.width);
            Panel(new Rect(sc.x, sc.y, sc.width * hf0, sc.height), new Color(1, 1, 1, 0.1f), 5);
        }
        // The 256×1 gradient texture is built once and reused every frame.
        if (gradTex == null)
        {
            gradTex = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var orange = new Color(0.95f, 0.5f, 0.18f);                // orange → teal as it plays
            for (int i = 0; i < 256; i++) gradTex.SetPixel(i, 0, Color.Lerp(orange, Accent, i / 255f));
            gradTex.Apply();
        }
        // gradient fill with a rounded cap at its start
        var fill = new Rect(sc.x, sc.y, Mathf.Max(sc.height, sc.width * f), sc.height);
        if (e.type == EventType.Repaint)
        {
            // The group clips drawing to the filled part, and the whole gradient is stretched over
            // the fill's width, so it always runs from orange at the start to the accent colour at
            // the playhead.
            GUI.BeginGroup(fill);
            GUI.DrawTexture(new Rect(0, 0, fill.width, fill.height), gradTex);
            GUI.EndGroup();
        }
        // A round orange cap covers the left end; the fill above is given at least the bar's
        // height in width so this cap always has room.
        Panel(new Rect(fill.x, fill.y, Mathf.Min(fill.width, fill.height), fill.height), new Color(0.95f, 0.5f, 0.18f),
              (int)(barH / 2));

        string ptip = null; Rect ptipR = default;
        for (int i = 0; i < rep.parts.Count; i++)                       // chapter/clip boundaries
        {
            // Each part boundary is placed by its offset from the replay start; the tooltip says
            // "Part i+2" because the first part begins at the start and has no tick.
            float tf = (float)((rep.parts[i] - rep.start) / dur);
            float px = sc.x + sc.width * tf;
            Panel(new Rect(px - 1, sc.center.y - 14, 2, 28), new Color(1, 1, 1, 0.55f), 1);
            var pr = new Rect(px - 8, bx.y, 16, bx.height);
            if (pr.Contains(e.mousePosition))
            { ptip = $"Part {i + 2} starts   ·   {Fmt(rep.parts[i] - rep.start)}"; ptipR = new Rect(px, bx.y - 4, 0, 0); }
        }
        // Goals are handled after part ticks and 3-man ticks after goals, so when markers overlap,
        // the last one hovered sets the tooltip.
        for (int i = 0; i < goals.Count; i++)                           // goal ticks — hover to read, click to jump
        {
            var g = goals[i];
            float tf = (float)((g.at - rep.start) / dur);
            float gx = sc.x + sc.width * tf;
            var gc = g.red ? PlayerRig.Red : PlayerRig.Blue;
            var gr = new Rect(gx - 10, bx.y, 20, bx.height);
            bool gh = gr.Contains(e.mousePosition);
            Panel(new Rect(gx - 2, sc.center.y - 11, 4, 22), Color.white, 2);
            Panel(new Rect(gx - 7, bx.y - 2, 14, 14), gc, 7, Color.white, 2);
            if (gh)
            { ptip = $"GOAL   {g.a} – {g.b}   ·   {Fmt(g.at - rep.start)}"; ptipR = new Rect(gx, bx.y - 4, 0, 0); }
            // Clicking a goal jumps to 8 seconds before it (never before the start) and resumes
            // play. Use() consumes the click so the scrub grab below does not also act on it.
            if (e.type == EventType.MouseDown && e.button == 0 && gh)
            { t = Math.Max(rep.start, g.at - 8); playing = true; e.Use(); }
        }
        // 3-man events are found lazily once, only while the beta flag is on.
        if (ThreeManBeta && localTm == null) FindThreeMen();
        if (ThreeManBeta && localTm != null)                                  // 3-man ticks, amber
            foreach (var tm in localTm)
            {
                float tf = (float)((tm.t0 - rep.start) / dur);
                float vx = sc.x + sc.width * tf;
                var vr = new Rect(vx - 9, bx.y, 18, bx.height);
                bool vh = vr.Contains(e.mousePosition);
                Panel(new Rect(vx - 6.5f, sc.center.y - 6.5f, 13, 13), vh ? Color.white : new Color(1.0f, 0.62f, 0.15f), 3,
                      new Color(0.1f, 0.06f, 0), 2);
                if (vh) { ptip = "3-MAN (beta)   " + rep.players[tm.victim].name + "   ·   " + Fmt(tm.t0 - rep.start);
                          ptipR = new Rect(vx, bx.y - 4, 0, 0); }
                // The click is consumed for the same reason as goal clicks, so the playhead does
                // not also jump to the pointer.
                if (e.type == EventType.MouseDown && e.button == 0 && vh) { GoToLocal3Man(tm); e.Use(); }
            }
        float hx = sc.x + sc.width * f;
        // The knob grows from 12 to 20 px with scrubHover, and its halo fades in with the same
        // value.
        float hs = Mathf.Lerp(12, 20, scrubHover);
        Panel(new Rect(hx - hs / 2 - 3, sc.center.y - hs / 2 - 3, hs + 6, hs + 6), new Color(Accent.r, Accent.g, Accent.b, 0.25f * scrubHover), (int)(hs / 2 + 3));
        Panel(new Rect(hx - hs / 2, sc.center.y - hs / 2, hs, hs), Color.white, (int)(hs / 2));
        // The mouse-down that takes hot control also falls through to the block below in the same
        // event, so a single click seeks immediately.
        if (e.type == EventType.MouseDown && e.button == 0 && bx.Contains(e.mousePosition))
        { GUIUtility.hotControl = gid; }
        if (GUIUtility.hotControl == gid)
        {
            if (e.type == EventType.MouseDrag || e.type == EventType.MouseDown)
            { t = rep.start + Mathf.Clamp01((e.mousePosition.x - sc.x) / sc.width) * dur; e.Use(); }
            if (e.type == EventType.MouseUp) { GUIUtility.hotControl = 0; e.Use(); }
        }
        if (ptip == null && scrubbing)
        {
            // While dragging, the label follows the playhead fraction f, computed before this
            // frame's seek; while only hovering, it follows the pointer.
            float hf = dragging ? f : Mathf.Clamp01((e.mousePosition.x - sc.x) / sc.width);
            ptip = Fmt(hf * dur); ptipR = new Rect(sc.x + sc.width * hf, bx.y - 4, 0, 0);
        }
        if (ptip != null)
        {
            float wTip = new GUIStyle(TextStyle(13, Text, true)) { wordWrap = false }.CalcSize(new GUIContent(ptip)).x + 24;
            // The tooltip is centred on its anchor but clamped to stay 6 px inside the capsule.
            var tipR = new Rect(Mathf.Clamp(ptipR.x - wTip / 2, bar.x + 6, bar.xMax - wTip - 6), ptipR.y - 32, wTip, 28);
            Panel(tipR, new Color(0.1f, 0.13f, 0.2f, 0.98f), 9, new Color(1, 1, 1, 0.12f), 1);
            Label(tipR, ptip, 13, Text, true, TextAnchor.MiddleCenter);
        }

        // one even line inside the capsule: transport, camera pill, actions
        float by = bar.y + 58 + 26;
        var bPrev = new Rect(bar.x + 26, by - 20, 40, 40);
        var bPlay  = new Rect(bPrev.xMax + 10, by - 27, 54, 54);
        var bNext  = new Rect(bPlay.xMax + 10, by - 20, 40, 40);
        // The skip buttons move 10 seconds and clamp to the replay's start and end.
        if (IconButton(bPrev, false, false)) t = Math.Max(rep.start, t - 10);
        SkipIcon(bPrev, false);
        if (IconButton(bPlay, true)) playing = !playing;
        PlayIcon(bPlay, playing);
        if (IconButton(bNext, false, false)) t = Math.Min(rep.end, t + 10);
        SkipIcon(bNext, true);
        // time beside the transport: "0:41" over "of 1:14 · clock 2:18"
        float cx0 = bNext.xMax + 22;
        Label(new Rect(cx0, by - 22, 160, 26), Fmt(t - rep.start), 22, Text, true);
        Label(new Rect(cx0, by + 3, 220, 20), "of " + Fmt(dur) + "   ·   clock " + Clock(), 12, Dim);

        var cams = new (string, Cam, string)[] {
            ("Broadcast", Cam.Broadcast, "R"),
            ("Ball",      Cam.Ball,      "B"),
            ("Follow",    Cam.Follow,    "F"),
            ("POV",       Cam.POV,       "V"),
            ("Free",      Cam.Free,      "G"),
            ("Spots",     Cam.Spot,      "X") };
        // Cameras that CamOff reports as disabled are left out of both the layout and the click
        // handling.
        cams = Array.FindAll(cams, c => !CamOff(c.Item2));
        var camW = new float[cams.Length]; float camTotal = 0;
        // Each segment is sized to its label text plus 34 px padding, and the pill is centred on
        // the bar from the total width.
        for (int i = 0; i < cams.Length; i++) { camW[i] = new GUIStyle(TextStyle(14, Text, true)) { wordWrap = false }.CalcSize(new GUIContent(cams[i].Item1)).x + 34; camTotal += camW[i]; }
        var pill = new Rect(bar.center.x - camTotal / 2 - 5, by - 21, camTotal + 10, 42);
        Panel(pill, new Color(1, 1, 1, 0.05f), 14, new Color(1, 1, 1, 0.06f), 1);
        float px0 = pill.x + 5; float selX = -1, selW = 0;
        for (int i = 0; i < cams.Length; i++)
        {
            // If the current mode is not in the filtered list, selX stays -1 and no highlight tile
            // is drawn.
            if (mode == cams[i].Item2) { selX = px0; selW = camW[i]; }
            px0 += camW[i];
        }
        if (selX >= 0)                                  // one teal tile glides between cameras
        {
            // A negative camSelX means the tile has not been placed yet, so it snaps there instead
            // of sliding in from off-screen.
            if (camSelX < 0) { camSelX = selX; camSelW = selW; }
            // Frame-rate independent easing: at 60 fps, a ≈ 1 − e^(−14/60) ≈ 0.21 of the remaining
            // distance per frame.
            float a = 1f - Mathf.Exp(-14f * UDt);
            camSelX = Mathf.Lerp(camSelX, selX, a); camSelW = Mathf.Lerp(camSelW, selW, a);
            Panel(new Rect(camSelX, pill.y + 5, camSelW, pill.height - 10), new Color(Accent.r, Accent.g, Accent.b, 0.95f), 10);
        }
        float cxx = pill.x + 5;
        for (int i = 0; i < cams.Length; i++)
        {
            var cr = new Rect(cxx, pill.y + 5, camW[i], pill.height - 10);
            bool sel = mode == cams[i].Item2;
            bool ch = Hover(cr);
            if (!sel && ch) Panel(cr, new Color(1, 1, 1, 0.07f), 10);
            Label(cr, cams[i].Item1, 14, sel ? OnAccent : (ch ? Text : new Color(0.82f, 0.86f, 0.93f)), true, TextAnchor.MiddleCenter);
            if (ch && !sel)
            {
                var bub = new Rect(cr.center.x - 14, pill.y - 30, 28, 22);
                Panel(bub, new Color(0.1f, 0.13f, 0.2f, 0.98f), 6, new Color(1, 1, 1, 0.15f), 1);
                // The hover bubble shows the tuple's third string above unselected segments.
                Label(bub, cams[i].Item3, 12, Text, true, TextAnchor.MiddleCenter);
            }
            if (GUI.Button(cr, GUIContent.none, sNone))
            {
                var c = cams[i].Item2;
                if (c == Cam.Free) EnterFree();
                else if (c == Cam.Spot) { bool wasOpen = showSpots && mode == Cam.Spot; SetCam(Cam.Spot); showSpots = !wasOpen; }
                else if ((c == Cam.Follow || c == Cam.POV) && target < 0)
                { showPlayers = true; pendingCam = c; }    // pick whose POV/follow first
                else SetCam(c);
                if (c != Cam.Spot) showSpots = false;           // spots list is its own mode's
                showSpeed = false;                              // one popover at a time
            }
            // The Spots segment rect is stored each pass so SpotsPopover can position itself
            // against it.
            if (cams[i].Item2 == Cam.Spot) spotsAnchor = cr;
            cxx += camW[i];
        }

        // actions, right to left
        float wax = bar.xMax - 26;
        // wax is a right-to-left cursor: each button is placed left of the previous one with an 8
        // px gap.
        var bHelp = new Rect(wax - 40, by - 20, 40, 40); wax = bHelp.x - 8;
        var bFull  = new Rect(wax - 40, by - 20, 40, 40); wax = bFull.x - 8;
        var bSpeed = new Rect(wax - 74, by - 20, 74, 40); wax = bSpeed.x - 8;
        var bPlayers = new Rect(wax - 104, by - 20, 104, 40); wax = bPlayers.x - 8;
        // Stats sits in the gap after the time and opens or closes the match stats panel.
        var bStats = new Rect(cx0 + 228, by - 20, 84, 40);
        if (IconButton(bStats, false, showStats)) showStats = !showStats;
        Label(bStats, "Stats", 14, showStats ? Accent : Text, true, TextAnchor.MiddleCenter);
        var bClean = new Rect(wax - 104, by - 20, 104, 40);
        var bHl = new Rect(bClean.x - 8 - 118, by - 20, 118, 40);
        if (IconButton(bHl, accent: true)) HighlightsStart();
        Label(bHl, "Highlights", 14, OnAccent, true, TextAnchor.MiddleCenter);
        // Entering clean view records the time it started and closes every popover.
        if (IconButton(bClean)) { CleanView = true; cleanAt = UTime; showPlayers = showSpeed = showSpots = false; }
        Label(bClean, "Clean view", 14, Text, true, TextAnchor.MiddleCenter);
        if (IconButton(bPlayers, false, showPlayers)) { showPlayers = !showPlayers; }
        Label(bPlayers, "Players", 14, showPlayers ? Accent : Text, true, TextAnchor.MiddleCenter);
        if (IconButton(bSpeed, false, showSpeed)) { showSpeed = !showSpeed; showSpots = false; }
        // The speed label uses a different colour whenever playback is not at normal speed.
        Label(bSpeed, SpeedLabel(speed), 15, speed != 1 ? Sky : Text, true, TextAnchor.MiddleCenter);
        if (IconButton(bFull)) Screen.fullScreen = !Screen.fullScreen;
        FullIcon(bFull, Screen.fullScreen);
        if (IconButton(bHelp, false, showHelp)) showHelp = !showHelp;
        Label(bHelp, "?", 17, showHelp ? Accent : Text, true, TextAnchor.MiddleCenter);

        if (showSpeed)                                  // 0.25×–4× presets, upward
        {
            float[] steps = { 0.25f, 0.5f, 1f, 1.5f, 2f, 4f };
            float pw = 120, ph = steps.Length * 36 + 14;
            var pop = new Rect(bSpeed.center.x - pw / 2, bar.y - ph - 10, pw, ph);
            Panel(pop, new Color(0.08f, 0.1f, 0.16f, 0.97f), 14, new Color(1, 1, 1, 0.1f), 1);
            for (int i = 0; i < steps.Length; i++)
            {
                // Rows are stacked upward from the popover's bottom, so 0.25× is lowest and 4× is
                // on top. The popover is 6 × 36 + 14 = 230 px tall.
                var sr = new Rect(pop.x + 7, pop.yMax - 7 - (i + 1) * 36, pw - 14, 32);
                // Approximately is used so a float speed set elsewhere still matches its preset.
                bool act = Mathf.Approximately(speed, steps[i]), h = Hover(sr);
                if (act || h) Panel(sr, act ? new Color(Accent.r, Accent.g, Accent.b, 0.2f) : new Color(1, 1, 1, 0.07f), 8);
                Label(sr, SpeedLabel(steps[i]), 14, act ? Accent : Text, true, TextAnchor.MiddleCenter);
                if (GUI.Button(sr, GUIContent.none, sNone)) { speed = steps[i]; showSpeed = false; }
            }
        }
        // The spots list is drawn only while Spot mode is still active, so leaving the mode hides
        // it even if showSpots is still set.
        if (showSpots && mode == Cam.Spot) SpotsPopover();
    }
    void SkipIcon(Rect r, bool forward)             // ≫ (or ≪) glyph + "10" under it
    {
        if (Event.current.type != EventType.Repaint) return;
        // Triangle textures are created lazily by PlayIconTex on first use.
        if (triTex == null) PlayIconTex();
        var tex = forward ? triTex : triTexL;
        var at = new Vector2(r.center.x, r.center.y - 4);
        GUI.color = Text;                               // white — visible on Accent (teal) tiles too
        GUI.DrawTexture(new Rect(at.x - 9, at.y - 5, 9, 10), tex);
        // Two triangles offset by 8 px overlap to form the double-arrow glyph.
        GUI.DrawTexture(new Rect(at.x - 1, at.y - 5, 9, 10), tex);
        // GUI.color is global state, so it is reset or later draws would stay tinted.
        GUI.color = Color.white;
        Label(new Rect(r.x, r.center.y + 3, r.width, 12), "10", 10, Dim, true, TextAnchor.MiddleCenter);
    }
    // corner brackets that converge when out of fullscreen ([ ]) and splay when in (] [)
    void FullIcon(Rect r, bool isFull)
    {
        if (Event.current.type != EventType.Repaint) return;
        GUI.color = Text;
        // d > 0 means windowed: corners sit at ±8 px from the centre with their 7 px arms pointing
        // inward. In fullscreen, each corner moves 7 px toward the centre and its arms point
        // outward.
        float k = 7f, th = 2f, d = isFull ? -1 : 1;
        void L(float x, float y, float dx, float dy)
        {
            // The horizontal arm runs right from x when dx > 0 and left otherwise; the vertical
            // arm does the same for dy, downward when positive.
            GUI.DrawTexture(new Rect(dx > 0 ? x : x - k, y - th / 2, k, th), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x - th / 2, dy > 0 ? y : y - k, th, k), Texture2D.whiteTexture);
        }
        float o = 8f, cxx = r.center.x, cyy = r.center.y;
        if (d > 0) { L(cxx - o, cyy - o, 1, 1); L(cxx + o, cyy - o, -1, 1); L(cxx - o, cyy + o, 1, -1); L(cxx + o, cyy + o, -1, -1); }
        else       { L(cxx - o + k, cyy - o + k, -1, -1); L(cxx + o - k, cyy - o + k, 1, -1); L(cxx - o + k, cyy + o - k, -1, 1); L(cxx + o - k, cyy + o - k, 1, 1); }
        GUI.color = Color.white;
    }
    bool IconButton(Rect r, bool accent = false, bool on = false)
    {
        bool hot = Hover(r);
        // h is the hover animation and p the press animation; the scale is 1 + 0.09h − 0.08p, so a
        // fully hovered, fully pressed button is drawn at 1.01.
        float h = Anim(r, hot, 11f), p = Anim(r, Pressing(r), 22f, 1);
        var pr = Scaled(r, 1f + 0.09f * h - 0.08f * p);
        // A radius of half the shorter side gives circles for square buttons and pills for wide
        // ones.
        int rad = (int)(Mathf.Min(r.width, r.height) / 2f);
        if (h > .01f) Panel(Grow(pr, 4f * h), new Color(Accent.r, Accent.g, Accent.b, (accent ? .28f : .14f) * h), rad + 4);
        var bgC = accent ? Color.Lerp(Accent, Color.white, .2f * h)
                         : (on ? new Color(Accent.r, Accent.g, Accent.b, 0.18f + 0.10f * h)
                               : Color.Lerp(new Color(1, 1, 1, 0.06f), new Color(1, 1, 1, 0.16f), h));
        // Outline width is 1 for toggled-on non-accent buttons or for hovered non-accent buttons
        // past 0.05, and 0 otherwise.
        Panel(pr, bgC, rad, on && !accent ? new Color(Accent.r, Accent.g, Accent.b, 0.6f) : accent ? new Color(0,0,0,0) : new Color(1, 1, 1, 0.22f * h), (on && !accent) || (!accent && h > .05f) ? 1 : 0);
        // The click is tested on the unscaled rect, so the hover and press animations never change
        // the hit area.
        return GUI.Button(r, GUIContent.none, sNone);
    }
}
