/*
 * Draws the viewer's on-screen overlays: the spots popover, the player list, and the modal dialogs
 * for loading several replays, the controls help and the item settings. It also builds the
 * play-icon textures and keeps the recent-replays list on disk. The drawing methods use Unity's
 * immediate-mode GUI calls, so they only work inside the GUI pass. They share state only through
 * fields: a click writes target, mode, spot, playerInfo or a show/confirm flag, and later frames
 * read that value. Every modal dialog goes through Dialog, which dims the screen, draws the frame
 * and close button, and returns the inner body rect for the caller to lay out.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

public partial class ViewerApp : MonoBehaviour
{
    // Session state
    float speed = 1f;
    string code = "";
    string openCode = "";                  // the codes Load last opened
    string status = "Paste a VRFS replay code and press Load.";
    float progress = -1f;
    /// <summary>
    /// Holds an index into rigs, set by the player list. At -1 it matches no row, so no row is
    /// highlighted.
    /// </summary>
    int target = -1;                       // followed player
    /// <summary>
    /// Only a click on the row itself reads this value. That click resets it to Follow, so it
    /// affects only one click.
    /// </summary>
    Cam pendingCam = Cam.Follow;
    /// <summary>
    /// Set to a rig index by a row's "i" button. Dialog's close button puts it back to -1.
    /// </summary>
    int playerInfo = -1;
    readonly List<string> extraCodes = new List<string>();

    // Cameras
    float bcFov = 32f;
    int povFor = -1;
    int followFor = -1;
    string pulseMsg = "";
    string pulseCode = "";

    /// <summary>
    /// Named camera positions listed by SpotsPopover. The chosen index goes into spot.
    /// </summary>
    readonly List<(string name, Vector3 pos, Vector3 target)> spots = new List<(string, Vector3, Vector3)>();
    int clipFps = 30;

    // Highlight Maker auto-pilot
    readonly List<HMoment> hlAll = new List<HMoment>();
    List<HMoment> hlList = new List<HMoment>();
    int hlNext = -1;
    float hlHold = 0.4f;
    float portal = -1f;
    float hlEnterAt = -10, hlTransAt = -10, hlTagAt = -10;
    readonly List<(double at, int a, int b, bool red)> goals = new List<(double, int, int, bool)>();
    Quaternion filmRot = Quaternion.identity;
    float filmFov = 45f;
    float filmTime = -1f;
    int filmShooter = -1;
    readonly List<(string, Color, List<string>)> updateNotes = new List<(string, Color, List<string>)>();
    float checkAt = -99f;
    string pickSearch = "";
    string statsState = "idle";            // "stats" machine
    float bootUntil = -1f, doneUntil = -1f;
    int tmR = 4;
    string stWho = "*", stSlot = "boots";
    float stMsgAt = -10f;
    List<string> pickFiles = new List<string>();

    // Game state
    readonly List<PlayerRig> rigs = new List<PlayerRig>();
    string shotUi = "";
    float poseFov = 60f;
    string shotCam = "broadcast";
    double shotAt = -1;
    readonly Vector4[] probeSh = new Vector4[9];
    double ballPrevT = -1;
    bool autoHide = true;
    float uiScale = 1f, hud = 1f, goalAt = -10f;
    bool home = true;
    float savedAt = -10f;
    float cleanAt = -10f;

    // GUI resources
    readonly Dictionary<string, GUIStyle> boxes = new Dictionary<string, GUIStyle>();
    readonly Dictionary<string, GUIStyle> texts = new Dictionary<string, GUIStyle>();
    readonly Dictionary<int, float> anim = new Dictionary<int, float>();
    float tabX = -1f;
    float camSelX = -1f;

    // Recent replays, favourites, library
    readonly List<(string code, string map, long when)> recent = new List<(string, string, long)>();
    readonly List<(string code, string text, string name)> favorites = new List<(string, string, string)>();
    int renaming = -1;
    string renameText = "";
    int creditEdit = -1;
    string ceditName = "";
    string ceditRole = "";
    string ceditText = "";
    readonly List<LibItem> library = new List<LibItem>();
    string librarySearch = "";

    /// <summary>
    /// The height grows 34 px per spot plus 16 px of padding, so 3 spots give 118 px. The box is
    /// centred on spotsAnchor but clamped to stay 20 px inside both screen edges. Its bottom edge
    /// stays 150 px above the screen bottom (22 + 118 + 10) whatever the count.
    /// </summary>
    void SpotsPopover()
    {
        float width = 220f;
        float height = spots.Count * 34 + 16;
        var box = new Rect(Mathf.Clamp(spotsAnchor.center.x - width / 2f, 20f, W - 20f - width), H - 22f - 118f - height - 10f, width, height);
        Panel(box, Ink2, 14, default(Color), 0);
        for (int i = 0; i < spots.Count; i++)
        {
            // A click only changes spot, and the button for the current spot draws as selected.
            // Nothing here closes the popover.
            if (Button(new Rect(box.x + 8f, box.y + 8f + i * 34, width - 16f, 30f), spots[i].name, spot == i, 13, false, 8))
                spot = i;
        }
    }

    void PlayersPanel()
    {
        var box = new Rect(W - 20f - 330f, 76f, 330f, H - 76f - 148f);
        Panel(box, Ink, 16, default(Color), 0);
        Label(new Rect(box.x + 20f, box.y + 12f, 200f, 30f), "Players", 18, Text, true, TextAnchor.MiddleLeft, false);
        Label(new Rect(box.x + 20f, box.y + 38f, box.width - 40f, 20f), "Follow a player, or see through their eyes", 12, Dim, false, TextAnchor.MiddleLeft, false);
        var view = new Rect(box.x + 10f, box.y + 66f, box.width - 20f, box.height - 76f);

        var groups = new List<(string label, Color col, List<int> who)>
        {
            ("RED", PlayerRig.Red, new List<int>()),
            ("BLUE", PlayerRig.Blue, new List<int>()),
            ("NOT PLAYING", Dim, new List<int>()),
        };
        // Teams are read at the current playback time t, so a player who changes team moves
        // between groups as the replay plays. Team 0 is red, team 1 is blue, and any other value
        // goes to NOT PLAYING.
        for (int i = 0; i < rigs.Count; i++)
        {
            int team = rigs[i].p.TeamAt(t);
            groups[team == 0 ? 0 : team == 1 ? 1 : 2].who.Add(i);
        }

        // This height must match how far the draw loop below advances y. Each non-empty group
        // takes a 34 px header, 40 px per row and an 8 px gap. For example, 5 red and 4 blue give
        // 242 + 202 = 444 px.
        float total = 0f;
        foreach (var g in groups)
            if (g.who.Count > 0) total += 34 + g.who.Count * 40 + 8;

        // Rects inside the scroll view are relative to view, so rows start at x = 0. GUIStyle.none
        // for both bars draws no scrollbars.
        playerScroll = GUI.BeginScrollView(view, playerScroll, new Rect(0f, 0f, view.width - 4f, total), false, false, GUIStyle.none, GUIStyle.none);
        float y = 0f;
        foreach (var g in groups)
        {
            if (g.who.Count == 0) continue;
            Panel(new Rect(10f, y + 12f, 4f, 14f), g.col, 2, default(Color), 0);
            Label(new Rect(22f, y + 6f, 200f, 26f), $"{g.label}   {g.who.Count}", 12, Text, true, TextAnchor.MiddleLeft, false);
            y += 34f;
            foreach (int i in g.who)
            {
                ReplayPlayer pl = rigs[i].p;
                var row = new Rect(0f, y, view.width - 4f, 36f);
                // A row highlights only while the camera is in Follow or POV on this player. A
                // target kept under another camera mode shows no highlight.
                bool on = target == i && (mode == Cam.Follow || mode == Cam.POV);
                Panel(row, on ? new Color(Accent.r, Accent.g, Accent.b, 0.16f)
                         : Hover(row) ? new Color(1f, 1f, 1f, 0.07f)
                         : new Color(1f, 1f, 1f, 0.025f), 9, default(Color), 0);

                var num = new Rect(row.x + 8f, row.y + 6f, 34f, 24f);
                Panel(num, new Color(g.col.r, g.col.g, g.col.b, 0.85f), 7, default(Color), 0);
                Label(num, string.IsNullOrEmpty(pl.number) ? "–" : pl.number, 12, Text, true, TextAnchor.MiddleCenter, false);

                string name = Clean(pl.name);
                Label(new Rect(row.x + 52f, row.y, row.width - 170f, 36f), name, 14, rigs[i].Visible ? Text : Dim, on, TextAnchor.MiddleLeft, false);

                int badge = rigs[i].BadgeId;
                Texture2D tex = Badges.Tex(badge);
                // Measuring the name and drawing the badge only happen on Repaint, when a texture
                // exists for the badge id.
                if (tex != null && Event.current.type == EventType.Repaint)
                {
                    float nameW = TextStyle(14, Text, on, TextAnchor.MiddleLeft, false).CalcSize(new GUIContent(name)).x;
                    // Badge id 1 is 17 px tall, league badges are 16 px and all others are 15 px.
                    // The width keeps the texture's aspect ratio, so a 64×32 texture at 15 px tall
                    // is 30 px wide.
                    float bh = badge == 1 ? 17 : Badges.IsLeague(badge) ? 16 : 15;
                    float bw = bh * tex.width / tex.height;
                    // The badge follows the name but is clamped to end left of xMax - 154, so a
                    // long name cannot push it under the buttons, which start at xMax - 148.
                    var br = new Rect(Mathf.Min(row.x + 52f + nameW + 6f, row.xMax - 154f - bw), row.y + (36f - bh) / 2f, bw, bh);
                    GUI.DrawTexture(br, tex, ScaleMode.ScaleToFit, true);
                    string sub = Badges.Sub(badge);
                    // The width is clamped at 0 so the text box never goes negative when the badge
                    // already sits against its limit.
                    if (sub != "")
                        Label(new Rect(br.xMax + 5f, row.y, Mathf.Max(0f, row.xMax - 154f - br.xMax - 5f), 36f), sub, 11, Dim, false, TextAnchor.MiddleLeft, false);
                }

                // The Follow and POV buttons each set both the target and the camera mode in one
                // click.
                if (Button(new Rect(row.xMax - 148f, row.y + 5f, 62f, 26f), "Follow", on && mode == Cam.Follow, 12, false, 7))
                {
                    target = i;
                    mode = Cam.Follow;
                }
                if (Button(new Rect(row.xMax - 82f, row.y + 5f, 46f, 26f), "POV", on && mode == Cam.POV, 12, false, 7))
                {
                    target = i;
                    mode = Cam.POV;
                }
                if (Button(new Rect(row.xMax - 32f, row.y + 5f, 28f, 26f), "i", false, 13, false, 7))
                    playerInfo = i;
                // This invisible button covers the row up to 152 px from its right end, which
                // leaves the three buttons at xMax - 148 and beyond uncovered.
                if (GUI.Button(new Rect(row.x, row.y, row.width - 152f, 36f), GUIContent.none, sNone))
                {
                    target = i;
                    mode = pendingCam == Cam.POV ? Cam.POV : Cam.Follow;
                    pendingCam = Cam.Follow;
                }
                // A 36 px row plus a 4 px gap gives the 40 px per row that the height total above
                // assumes.
                y += 40f;
            }
            y += 8f;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Dims the whole screen at 45% black and centres a w×h panel with the title. The close button
    /// clears every dialog flag and playerInfo at once, so whichever dialog is open closes.
    /// FocusControl(null) takes keyboard focus off any text field. The body rect is inset 32 px on
    /// each side, 76 px at the top and 24 px at the bottom, so a 600×330 dialog gives a 536×230
    /// body.
    /// </summary>
    void Dialog(float w, float h, string title, out Rect body)
    {
        GUI.color = new Color(0f, 0f, 0f, 0.45f);
        GUI.DrawTexture(new Rect(0f, 0f, W, H), Texture2D.whiteTexture);
        // GUI.color tints everything drawn after it, so it goes back to white before the panel is
        // drawn.
        GUI.color = Color.white;
        var box = new Rect((W - w) / 2f, (H - h) / 2f, w, h);
        Panel(box, Ink2, 20, default(Color), 0);
        Label(new Rect(box.x + 32f, box.y + 24f, w - 100f, 34f), title, 24, Text, true, TextAnchor.MiddleLeft, false);
        if (Button(new Rect(box.xMax - 56f, box.y + 24f, 32f, 32f), "×", false, 18, false, 16))
        {
            showHelp = showSettings = confirmMulti = showUpdate = false;
            playerInfo = -1;
            GUI.FocusControl(null);
        }
        body = new Rect(box.x + 32f, box.y + 76f, w - 64f, h - 100f);
    }

    void MultiDialog()
    {
        // The count splits on a bare '+', so "a + b + c" counts 3.
        int count = pendingCodes.Split('+').Length;
        Rect body;
        Dialog(600f, 330f, "Watch these as one match?", out body);
        Label(new Rect(body.x, body.y, body.width, 110f),
            $"You're loading {count} replays together. They'll play back to back on one timeline, so you can scroll through the whole match from start to finish.\n\nThis takes a little longer to load than a single replay.",
            16, Dim, false, TextAnchor.UpperLeft, true);
        float y = body.yMax - 54f;
        if (Button(new Rect(body.xMax - 200f, y, 200f, 52f), $"Load all {count}", false, 17, true, 12))
        {
            // The flag is cleared before loading starts, so the dialog is not drawn again on the
            // next frame.
            confirmMulti = false;
            StartCoroutine(Load(pendingCodes));
        }
        if (Button(new Rect(body.xMax - 340f, y, 128f, 52f), "Cancel", false, 16, false, 12))
            confirmMulti = false;
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        {
            confirmMulti = false;
            // Using the event stops later GUI code in the same pass from also reacting to this
            // Escape press.
            Event.current.Use();
        }
    }

    void HelpDialog()
    {
        Rect body;
        Dialog(680f, 720f, "Controls", out body);
        var rows = new (string keys, string what)[]
        {
            ("Space", "Play / pause"),
            ("← →", "Back / forward 5 seconds"),
            ("+  −", "Faster / slower"),
            ("R  or  1", "Broadcast camera"),
            ("B  or  3", "Ball camera"),
            ("F  or  5", "Follow the selected player"),
            ("V  or  4", "POV of the selected player"),
            ("G  or  2", "Free camera (mouse look locked on)"),
            ("X  or  6", "Spots"),
            ("Ctrl / Esc", "Free camera: let go of the mouse (Ctrl again to lock)"),
            ("Tab", "Next player"),
            ("P", "Player list"),
            ("C", "Clean view: hide everything (for clips)"),
            ("H", "This help"),
            ("WASD", "Free camera: move · Q/E down/up · Shift faster · wheel zoom"),
        };
        float y = body.y;
        foreach (var row in rows)
        {
            // Each key cap is the label's width plus 20 px, but never narrower than 44 px.
            // Descriptions always start 140 px in, whatever the cap width.
            float capW = Mathf.Max(44f, TextStyle(13, Text, true, TextAnchor.MiddleLeft, false).CalcSize(new GUIContent(row.keys)).x + 20f);
            var cap = new Rect(body.x, y + 3f, capW, 28f);
            Panel(cap, Ink3, 7, new Color(1f, 1f, 1f, 0.15f), 1);
            Label(cap, row.keys, 13, Text, true, TextAnchor.MiddleCenter, false);
            Label(new Rect(body.x + 140f, y, body.width - 140f, 34f), row.what, 15, Dim, false, TextAnchor.MiddleLeft, true);
            // With 38 px per row, the 15 rows take 570 px before the footnote.
            y += 38f;
        }
        Label(new Rect(body.x, y + 4f, body.width, 24f), "Click the coloured dots on the timeline to jump to a goal.", 14, Dim, false, TextAnchor.MiddleLeft, false);
    }

    void SettingsDialog()
    {
        Rect body;
        Dialog(620f, 420f, "Items & mod key", out body);
        Label(new Rect(body.x, body.y, body.width, 44f), "Players wear their real boots, gloves, hats and glasses. Downloading them needs the same mod key the CasterCam mod uses.", 14, Dim, false, TextAnchor.UpperLeft, true);
        float y = body.y + 54f;
        Label(new Rect(body.x, y, body.width, 20f), "MOD KEY", 12, Dim, true, TextAnchor.MiddleLeft, false);
        y += 24f;
        var field = new GUIStyle(sField) { fontSize = 17 };
        // The two fields edit only the keyEdit and cacheEdit buffers, with at most 80 and 300
        // characters. A null buffer shows as empty.
        keyEdit = GUI.PasswordField(new Rect(body.x, y, body.width, 44f), keyEdit ?? "", '•', 80, field);
        y += 58f;
        Label(new Rect(body.x, y, body.width, 20f), "ITEM CACHE FOLDER (OPTIONAL)", 12, Dim, true, TextAnchor.MiddleLeft, false);
        y += 24f;
        cacheEdit = GUI.TextField(new Rect(body.x, y, body.width, 44f), cacheEdit ?? "", 300, field);
        y += 58f;
        if (Items.LastProblem != null)
            Label(new Rect(body.x, y, body.width, 20f), "Last problem: " + Items.LastProblem, 13, new Color(1f, 0.55f, 0.5f), false, TextAnchor.MiddleLeft, false);
        if (Button(new Rect(body.xMax - 130f, body.yMax - 40f, 130f, 42f), "Save", false, 16, true, 10))
        {
            // Values reach Items only on Save. Both are trimmed, and the cache path also loses
            // surrounding double quotes, as in a pasted quoted path.
            Items.ModKey = (keyEdit ?? "").Trim();
            Items.ExtraCache = (cacheEdit ?? "").Trim().Trim('"');
            Items.SaveSettings();
            // Every loaded rig queues its items again, so the new key and folder also apply to
            // players already in the scene.
            foreach (PlayerRig rig in rigs)
                rig.RequeueItems();
            showSettings = false;
            GUI.FocusControl(null);
        }
    }

    /// <summary>
    /// Draws only on Repaint. A zero-width rect builds the triangle texture without drawing
    /// anything. Pause is two 6×22 bars 6 px apart. Play is a 19×22 triangle spanning from 7 px
    /// left of centre to 12 px right of it. Both are tinted OnAccent through GUI.color, which is
    /// reset to white afterwards.
    /// </summary>
    void PlayIcon(Rect r, bool pause)
    {
        if (Event.current.type != EventType.Repaint) return;
        if (r.width == 0f)
        {
            if (triTex == null) PlayIconTex();
            return;
        }
        Color col = OnAccent;
        if (pause)
        {
            GUI.color = col;
            GUI.DrawTexture(new Rect(r.center.x - 9f, r.center.y - 11f, 6f, 22f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.center.x + 3f, r.center.y - 11f, 6f, 22f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            return;
        }
        if (triTex == null) PlayIconTex();
        GUI.color = col;
        GUI.DrawTexture(new Rect(r.center.x - 7f, r.center.y - 11f, 19f, 22f), triTex);
        GUI.color = Color.white;
    }

    /// <summary>
    /// Fills a 64×64 alpha mask for a right-pointing triangle. x is the column's fraction across,
    /// and dy is the distance from the middle row (0 at the middle, 1 at the top and bottom).
    /// inside = 1 - x - dy is positive inside the triangle, whose base is the left edge and whose
    /// tip is the middle of the right edge.
    /// </summary>
    void PlayIconTex()
    {
        int size = 64;
        triTex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        var right = new Color[size * size];
        for (int row = 0; row < size; row++)
        {
            for (int col = 0; col < size; col++)
            {
                float x = (col + 0.5f) / size;
                float dy = Mathf.Abs((row + 0.5f) / size - 0.5f) * 2f;
                float inside = 1f - x - dy;
                // Scaling by size × 0.5 = 32 makes alpha change by 0.5 per pixel step, which gives
                // an edge about two pixels wide. Near the middle of the left edge, inside is about
                // 0.98, so alpha clamps to 1.
                right[row * size + col] = new Color(1f, 1f, 1f, Mathf.Clamp01(inside * size * 0.5f));
            }
        }
        triTex.SetPixels(right);
        triTex.Apply();

        // Reversing the columns mirrors the triangle into a left-pointing copy in triTexL. The
        // shape is symmetric top to bottom, so row order does not matter.
        var left = new Color[size * size];
        for (int row = 0; row < size; row++)
            for (int col = 0; col < size; col++)
                left[row * size + col] = right[row * size + (size - 1 - col)];
        triTexL = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        triTexL.SetPixels(left);
        triTexL.Apply();
    }

    /// <summary>
    /// Splits only on " + " with its spaces. A single code comes back unchanged, and "A + B + C"
    /// becomes "A  +2".
    /// </summary>
    static string ShortCode(string c)
    {
        string[] parts = c.Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1) return c;
        return parts[0] + "  +" + (parts.Length - 1);
    }

    static Color TeamCol(int tm)
    {
        switch (tm)
        {
            case 1: return PlayerRig.Blue;
            case 0: return PlayerRig.Red;
        }
        // Team 1 is blue and team 0 is red. Any other value gets neutral grey.
        return new Color(0.5f, 0.5f, 0.55f);
    }

    static string Clean(string s)
    {
        // Blank or null names show as "?". Angle brackets are swapped for look-alike characters,
        // so the text never holds < or >, which Unity rich-text styles read as tags.
        if (string.IsNullOrWhiteSpace(s)) return "?";
        return s.Trim().Replace("<", "‹").Replace(">", "›");
    }

    /// <summary>
    /// Tries a direct MapNames lookup first, then a lookup of PickScene's result. Failing both, it
    /// spaces the raw name: underscores become spaces, and a space goes before each capital that
    /// follows a lower-case letter. So "GrassPitch_Night" becomes "Grass Pitch Night". Null or
    /// empty gives "".
    /// </summary>
    static string Nice(string scene)
    {
        if (string.IsNullOrEmpty(scene)) return "";
        string nice;
        if (MapNames.TryGetValue(scene, out nice)) return nice;
        string picked = PickScene(scene);
        if (picked != null && MapNames.TryGetValue(picked, out nice)) return nice;

        var sb = new StringBuilder();
        for (int i = 0; i < scene.Length; i++)
        {
            char ch = scene[i];
            if (ch == '_')
            {
                sb.Append(' ');
                continue;
            }
            if (i > 0 && char.IsUpper(ch) && char.IsLower(scene[i - 1]))
                sb.Append(' ');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each line is code|map|unix-seconds. Lines with an empty code are skipped, and a missing or
    /// unreadable time becomes 0. A missing file leaves the list empty. Any exception is swallowed,
    /// keeping whatever lines were parsed before it.
    /// </summary>
    void LoadRecent()
    {
        recent.Clear();
        try
        {
            if (!File.Exists(RecentFile)) return;
            foreach (string line in File.ReadAllLines(RecentFile))
            {
                string[] f = line.Split('|');
                if (f.Length < 1 || f[0].Length == 0) continue;
                long when;
                long.TryParse(f.Length > 2 ? f[2] : "0", out when);
                recent.Add((f[0], f.Length > 1 ? f[1] : "", when));
            }
        }
        catch { }
    }

    void SaveRecent()
    {
        try
        {
            // Rewrites the whole file in list order, newest first. Write errors are ignored, so
            // the list only lives in memory until the next successful save.
            File.WriteAllLines(RecentFile, recent.ConvertAll(r => r.code + "|" + r.map + "|" + r.when));
        }
        catch { }
    }

    void AddRecent(string c, string scene)
    {
        // Removing the same code first moves it to the front instead of adding a duplicate.
        recent.RemoveAll(r => r.code == c);
        // Stores the prettified map name from Nice, not the scene id, with the time in UTC Unix
        // seconds.
        recent.Insert(0, (c, Nice(scene), DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        // Trims to the 20 newest and saves on every add.
        if (recent.Count > 20) recent.RemoveRange(20, recent.Count - 20);
        SaveRecent();
    }
}
