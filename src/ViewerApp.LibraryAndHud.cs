/*
 * Stores and draws the viewer's watched-replay library and favourites, and draws the HUD shown
 * during replay. Both lists are read from and written to pipe-separated text files, one entry per
 * line, and any file error is swallowed, which leaves the list empty or partly loaded. RecentPage
 * shows the recent list when the search box is blank, and otherwise up to 40 matching library
 * entries; either list can start the Load coroutine or toggle a favourite. Hud fades most of its
 * controls by a hover and idle alpha, but ScoreBug and GoalBanner are drawn first, at full
 * opacity. GoalBanner keeps lastT between calls so it can detect the goals crossed since the
 * previous call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ViewerApp : MonoBehaviour
{
    // ---------------- recent views ----------------

    void LoadLibrary()
    {
        // Clearing first means a missing or unreadable file gives an empty library rather than
        // stale entries.
        library.Clear();
        try
        {
            if (!File.Exists(LibFile)) return;
            foreach (var raw in File.ReadAllLines(LibFile))
            {
                // Each line is code|map|players|played|when, and lines with fewer than five fields
                // are skipped.
                var c = raw.Split('|');
                if (c.Length < 5) continue;
                // A number that fails to parse stays 0, which PlayedText and Ago both show as
                // blank.
                long.TryParse(c[3], out long played);
                long.TryParse(c[4], out long when);
                library.Add(new LibItem { code = c[0], map = c[1], players = c[2], played = played, when = when });
            }
        }
        catch { }
    }

    void SaveLibrary()
    {
        // Writes the same five-field layout that LoadLibrary reads, in list order, so the
        // newest-first order survives a restart.
        try { File.WriteAllLines(LibFile, library.ConvertAll(x => x.code + "|" + x.map + "|" + x.players + "|" + x.played + "|" + x.when)); }
        catch { }
    }

    void AddToLibrary(string code, string map, string players, long played)
    {
        // Dropping any entry with the same code before inserting at index 0 keeps codes unique and
        // moves a rewatched replay to the top, stamped with the current UTC seconds.
        library.RemoveAll(x => x.code == code);
        library.Insert(0, new LibItem { code = code, map = map, players = players, played = played,
            when = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        // Caps the library at 500 by cutting the oldest entries from the tail; with 501 entries
        // this is RemoveRange(500, 1).
        if (library.Count > 500) library.RemoveRange(500, library.Count - 500);
        SaveLibrary();
    }

    static long PlayedFromId(string id)
    {
        // "f133322280081973-1785024411" -> 1785024411
        var p = (id ?? "").Split('-');
        // Only the part after the first dash is read. A null id, an id with no dash, or a
        // non-numeric part gives 0.
        return p.Length > 1 && long.TryParse(p[1], out long n) ? n : 0;
    }

    static string PlayedText(long unix)
    {
        // Zero or negative means the time is unknown, so it shows as blank.
        if (unix <= 0) return "";
        return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("d MMM yyyy");
    }

    void RecentPage(Rect pane)
    {
        // A search box holding only whitespace counts as not searching.
        bool searching = !string.IsNullOrWhiteSpace(librarySearch);
        var matched = new List<LibItem>();
        if (searching)
        {
            var q = librarySearch.Trim();
            foreach (var x in library)
            {
                // The searchable date holds both the short form and the full month name with year,
                // so a query can match either.
                string date = PlayedText(x.played) + " " + (x.played > 0 ? DateTimeOffset.FromUnixTimeSeconds(x.played).LocalDateTime.ToString("MMMM yyyy") : "");
                if ((x.code + " " + x.map + " " + x.players + " " + date).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    matched.Add(x);
                // The library is scanned front to back and stops at 40 matches, so the newest
                // matches win.
                if (matched.Count >= 40) break;
            }
        }
        // Sizes the box as 190 plus one row height per row, with at least one row kept for the
        // empty message, plus 44 for the Clear all button; for example, 3 recent rows give 190 +
        // 3*52 + 44 = 390.
        int rows = searching ? matched.Count : Mathf.Min(recent.Count, 10);
        // Row is 52pt (68 for library items).
        var box = PaneBox(pane, 190 + Mathf.Max(1, rows) * (searching ? 68 : 52) + (!searching && recent.Count > 0 ? 44 : 0),
            "Recent Replays");
        var searchRow = new Rect(box.x, box.y, box.width, 44);
        GUI.SetNextControlName("libsearch");
        // Input is capped at 60 characters.
        librarySearch = GUI.TextField(searchRow, librarySearch ?? "", 60, new GUIStyle(sField) { fontSize = 16, padding = new RectOffset(16, 16, 0, 0) });
        // The placeholder is drawn only while the field is empty and unfocused, so it disappears
        // once the field is clicked.
        if (string.IsNullOrEmpty(librarySearch) && GUI.GetNameOfFocusedControl() != "libsearch")
            Label(new Rect(searchRow.x + 16, searchRow.y, searchRow.width, searchRow.height),
                "Search by player, map, code or date", 15, new Color(1, 1, 1, 0.35f), false, TextAnchor.MiddleLeft);

        // 44 for the search row plus a 14pt gap.
        float y = box.y + 44 + 8 + 6;   // below the search row
        if (searching && matched.Count == 0)
        {
            Label(new Rect(box.x, y, box.width, 30), "Nothing in your watched replays matches that.", 15, Dim);
            return;
        }
        // Returning here also skips the Clear all button.
        if (!searching && recent.Count == 0)
        {
            Label(new Rect(box.x, y, box.width, 44), "Replays you watch show up here.", 15, Dim, false, TextAnchor.UpperLeft); return;
        }

        if (searching)
        {
            // The library itself, the games you have actually watched.
            foreach (var x in matched)
            {
                // Search rows are 62 tall and spaced 68 apart; recent rows are 44 tall and spaced
                // 52 apart.
                var r = new Rect(box.x, y, box.width, 62);
                Panel(r, Hover(r) ? new Color(1, 1, 1, 0.08f) : new Color(1, 1, 1, 0.035f), 10, Color.clear, 0);
                // Two lines: the map beside its code, the date and roster below.
                Label(new Rect(r.x + 16, r.y + 6, 300, 22), ShortCode(x.code) + "   " + x.map, 15, Text, true);
                // Players are stored separated by semicolons and shown separated by commas.
                string teams = string.IsNullOrEmpty(x.players) ? "" : x.players.Replace(";", ", ");
                Label(new Rect(r.x + 16, r.y + 30, r.width - 240, 28),
                    (PlayedText(x.played) + "   " + teams).Trim(), 12, Dim, false, TextAnchor.UpperLeft, true);
                bool sv = IsFav(x.code);
                GUI.enabled = loadingWhat == null;
                // Sets code and page before starting the coroutine; the button is disabled while
                // loadingWhat is non-null.
                if (Button(new Rect(r.xMax - 210, r.y + (r.height - 30) / 2f, 80, 30), "Watch", false, 13, true, 8)) { code = x.code; page = Page.Load; StartCoroutine(Load(x.code)); }
                GUI.enabled = true;
                // Toggles the favourite: removes every favourite with this code, or inserts one at
                // the front with the map as its text and an empty name, then saves at once.
                if (Button(new Rect(r.xMax - 122, r.y + (r.height - 30) / 2f, 70, 30), sv ? "Saved" : "Save", sv, 13))
                { if (sv) favorites.RemoveAll(f => f.code == x.code); else favorites.Insert(0, (x.code, x.map, "")); SaveFavs(); }
                y += 68;
            }
            return;
        }
        for (int i = 0; i < rows; i++)
        {
            var x = recent[i];
            var r = new Rect(box.x, y, box.width, 44);
            Panel(r, Hover(r) ? new Color(1, 1, 1, 0.08f) : new Color(1, 1, 1, 0.035f), 10, Color.clear, 0);
            Label(new Rect(r.x + 16, r.y, 170, 44), ShortCode(x.code), 16, Text, true);
            Label(new Rect(r.x + 180, r.y, r.width - 400, 44), x.map, 14, Dim, false, TextAnchor.MiddleLeft);
            Label(new Rect(r.xMax - 330, r.y, 110, 44), Ago(x.when), 13, Dim, false, TextAnchor.MiddleRight);
            // Dim only the watch button while a load is already running.
            GUI.enabled = loadingWhat == null;
            if (Button(new Rect(r.xMax - 208, r.y + 7, 80, 30), "Watch", false, 13, true, 8)) { code = x.code; page = Page.Load; StartCoroutine(Load(x.code)); }
            GUI.enabled = true;
            bool sv = IsFav(x.code);
            if (Button(new Rect(r.xMax - 122, r.y + 7, 70, 30), sv ? "Saved" : "Save", sv, 13))
            { if (sv) favorites.RemoveAll(f => f.code == x.code); else favorites.Insert(0, (x.code, x.map, "")); SaveFavs(); }
            // Removing the entry shifts later indexes and can leave recent shorter than rows, so
            // the loop stops here; the rest of the list is drawn on the next GUI pass.
            if (Button(new Rect(r.xMax - 44, r.y + 7, 36, 30), "×", false, 16))
            { recent.RemoveAt(i); SaveRecent(); break; }
            y += 52;
        }
        // y is now just below the last row drawn.
        if (Button(new Rect(box.x, y + 4, 120, 32), "Clear all", false, 13)) { recent.Clear(); SaveRecent(); }
    }

    static string Ago(long when)
    {
        if (when <= 0) return "";
        // Elapsed seconds; a timestamp in the future gives a negative d and shows "just now".
        long d = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - when;
        if (d < 60) return "just now";
        if (d < 3600) return (d / 60) + " min ago";
        if (d < 86400) return (d / 3600) + " h ago";
        // For example, 90000 s gives "1 day ago" and 200000 s gives "2 days ago"; from 30 days on,
        // the date is shown without a year.
        if (d < 86400 * 30) return (d / 86400) + (d / 86400 == 1 ? " day ago" : " days ago");
        return DateTimeOffset.FromUnixTimeSeconds(when).LocalDateTime.ToString("d MMM");
    }

    // ---------------- favourites ----------------

    void LoadFavs()
    {
        favorites.Clear();
        try
        {
            if (File.Exists(FavFile))
                foreach (var l in File.ReadAllLines(FavFile))
                {
                    // Strips a byte-order mark and surrounding whitespace. Fields are
                    // code|text|name, and everything after the second pipe is joined back, so a
                    // name may contain '|'.
                    var f = l.TrimStart('\uFEFF').Trim().Split('|');
                    // Blank lines give an empty code and are skipped.
                    if (f[0].Length > 0) favorites.Add((f[0], f.Length > 1 ? f[1] : "", f.Length > 2 ? string.Join("|", f, 2, f.Length - 2) : ""));
                }
        }
        catch { }
    }

    void SaveFavs()
    {
        // Newlines become spaces so each favourite stays on one line; null names are written as
        // empty.
        try { File.WriteAllLines(FavFile, favorites.ConvertAll(f => f.code + "|" + f.text + "|" + (f.name ?? "").Replace('\n', ' '))); }
        catch { }
    }

    /// <summary>
    /// Linear scan for an exact code match.
    /// </summary>
    bool IsFav(string c) => favorites.Exists(f => f.code == c);

    void ToggleFav()
    {
        // Needs both a code and a loaded rep, because a new favourite's text comes from rep.scene.
        if (string.IsNullOrEmpty(code) || rep == null) return;
        if (IsFav(code)) favorites.RemoveAll(f => f.code == code);
        else favorites.Insert(0, (code, Nice(rep.scene), ""));
        SaveFavs();
    }

    // ---------------- HUD ----------------

    void Hud()
    {
        // Hide while the mouse is away
        bool hover = Event.current.mousePosition.y > H - 160f || showPlayers || showSpots || showSpeed || showStudio;
        // The target is 0 only when auto-hide is on, the replay is playing, the pointer is outside
        // the bottom 160pt, no panel is open, and the input has been idle for HideDelay.
        float want = (autoHide && playing && !hover && UTime - lastMove >= HideDelay) ? 0f : 1f;
        // At 4 units per second, a full fade in or out takes 0.25 s.
        hud = Mathf.MoveTowards(hud, want, UDt * 4f);

        // Drawn before GUI.color is faded, so the score and the goal banner stay fully visible while
        // the rest of the HUD hides.
        ScoreBug();
        GoalBanner();

        var keep = GUI.color;
        GUI.color = new Color(1, 1, 1, hud);
        // Controls stop responding at 0.3 alpha or below, so faded buttons cannot be clicked.
        GUI.enabled = hud > 0.3f;
        string title = map != null ? Nice(rep.scene) : rep.scene;
        float titleW = new GUIStyle(TextStyle(15, Text, true)) { wordWrap = false }.CalcSize(new GUIContent(title)).x;
        // The pill width adds the title to the padding, the Save button (64) and the Menu button
        // (100), with a minimum of 280; a 100pt title gives 316.
        float pillW = Mathf.Max(280, titleW + 16 + 12 + 64 + 8 + 100 + 16);
        var pill = new Rect(20, 20, pillW, 44);
        Panel(pill, Ink, 14, new Color(1, 1, 1, 0.08f), 1);
        Label(new Rect(pill.x + 16, pill.y, titleW + 8, pill.height), title, 15, Text, true);
        if (Button(new Rect(pill.x + 16 + titleW + 12, pill.y + 7, 64, 30), IsFav(code) ? "Saved" : "Save", IsFav(code), 13, false, 10)) ToggleFav();
        if (Button(new Rect(pill.x + 16 + titleW + 12 + 64 + 8, pill.y + 7, 100, 30), "Menu", false, 13, false, 10))
        { home = true; page = Page.Load; }
        StudioButton(pill);

        // A zero-width anchor 8pt in from the right edge of the screen.
        var right = new Rect(W - 8, 20, 0, 44);
        if (mode == Cam.Follow || mode == Cam.POV)
        {
            // Guards the index into rigs; an invalid target draws no label.
            if (target >= 0 && target < rigs.Count)
            {
                // Right stack: label + colour dot are measured, not a fixed band.
                var rig = rigs[target];
                string tgt = (mode == Cam.POV ? "POV:  " : "Following:  ") + Clean(rig.p.name);
                float tgtTextW = new GUIStyle(TextStyle(14, Text)) { wordWrap = false }.CalcSize(new GUIContent(tgt)).x;
                // The extra 80 covers the team dot, the padding and the close button.
                float stackW    = tgtTextW + 80;
                float stackX    = right.x - 12 - stackW;
                var box = new Rect(stackX, 20, stackW, 44);
                Panel(box, Ink, 12, Color.clear, 0);
                var col = TeamCol(rig.p.TeamAt(t));
                Panel(new Rect(box.x + 12, box.y + 15, 14, 14), col, 7, Color.clear, 0);
                Label(new Rect(box.x + 34, box.y, stackW - 34 - 32, 44), tgt, 14, Text, false);
                // Closing returns the camera to Broadcast mode.
                if (Button(new Rect(box.xMax - 32, box.y + 10, 24, 24), "×", false, 16, false, 12))
                    mode = Cam.Broadcast;
            }
        }

        ControlBar();

        if (showPlayers) PlayersPanel();
        if (showStudio) StudioPanel();

        // Restores the enabled state and colour so GUI drawn after this is not faded.
        GUI.enabled = true;
        GUI.color = keep;
    }

    void ScoreBug()
    {
        // The score as of now.
        int a = baseA, b = baseB;
        // The score comes from the last goal in list order whose time is at or before t; before
        // any goal, baseA and baseB are used.
        foreach (var g in goals) if (g.at <= t) { a = g.a; b = g.b; }

        // A 500-wide bar centred horizontally, 18pt from the top.
        float w = 500, h = 54, x = (W - w) / 2, y = 18;
        Panel(Grow(new Rect(x, y, w, h), 1), new Color(1, 1, 1, 0.1f), 15, Color.clear, 0);
        Panel(new Rect(x, y, w, h), new Color(0.025f, 0.03f, 0.045f, 0.94f), 14, Color.clear, 0);
        // red left, blue right, so the numbers sit beside their own sides
        float tw = 150, bw = 54;
        // The red score tile sits just right of the red name band, and the blue tile just left of
        // the blue band.
        var red = new Rect(x, y, tw, h); var redBox = new Rect(red.xMax, y + 7, bw, h - 14);
        var blue = new Rect(x + w - tw, y, tw, h); var blueBox = new Rect(blue.x - bw, y + 7, bw, h - 14);
        Label(new Rect(red.x + 22, red.y, red.width - 30, h), "RED", 16, Text, true);
        Label(new Rect(blue.x + 8, blue.y, blue.width - 30, h), "BLUE", 16, Text, true, TextAnchor.MiddleRight);
        Panel(redBox, PlayerRig.Red, 10, default, 0);
        Label(redBox, a.ToString(), 26, Color.white, true, TextAnchor.MiddleCenter);
        Panel(blueBox, PlayerRig.Blue, 10, default, 0);
        Label(blueBox, b.ToString(), 26, Color.white, true, TextAnchor.MiddleCenter);
        // The clock fills the gap between the two score tiles.
        Label(new Rect(redBox.xMax, y, blueBox.x - redBox.xMax, h), Clock(), 22, Text, true, TextAnchor.MiddleCenter);
        // Underline each side in its own team's colour
        Panel(new Rect(x + 14, y + h - 4, tw - 28, 3), PlayerRig.Red, 1);
        Panel(new Rect(x + w - tw + 14, y + h - 4, tw - 28, 3), PlayerRig.Blue, 1);

        // Slow play and pause say so
        if (speed != 1 || !playing)
        {
            // Shows PAUSED, or the speed multiplier such as "0.5×".
            string sp = !playing ? "PAUSED" : speed + "×";
            var pill = new Rect((W - 96) / 2, y + h + 8, 96, 24);
            Panel(pill, Ink, 12, new Color(1, 1, 1, 0.08f), 1);
            Label(pill, sp, 12, playing ? Accent : Dim, true, TextAnchor.MiddleCenter);
        }
    }

    // A goal gets a beat of its own
    void GoalBanner()
    {
        if (playing && rep != null)
            // Only small steps in time count, so jumping past a goal
            // does not announce it.
            foreach (var g in goals)
                if (g.at > lastT && g.at <= t && t - lastT < 1.0)
                { goalAt = UTime; goalText = $"{g.a}  –  {g.b}"; goalCol = g.red ? PlayerRig.Red : PlayerRig.Blue; }
        // lastT is updated on every call, even when paused or with no replay, so resuming does not
        // announce a goal again.
        lastT = t;

        // forceGoal pins age at 1, holding the banner at full visibility.
        float age = forceGoal ? 1f : UTime - goalAt;
        if (age > 4f) return;
        // Fades in over the first 0.25 s and out over the last 0.5 s; at age 3.75, alpha is 1 ×
        // 0.5 = 0.5.
        float a = Mathf.Clamp01(age * 4) * Mathf.Clamp01((4 - age) * 2);
        // At age 0 the banner sits 40pt higher and settles into place over the first third of a
        // second.
        float rise = (1 - Mathf.Clamp01(age * 3)) * 40;
        var keep = GUI.color; GUI.color = new Color(1, 1, 1, a);
        var box = new Rect((W - 520) / 2, H * 0.24f - rise, 520, 130);
        Panel(box, new Color(goalCol.r * 0.85f, goalCol.g * 0.85f, goalCol.b * 0.85f, 0.94f), 20, default, 0);
        Label(new Rect(box.x, box.y + 14, box.width, 64), "GOAL!", 56, Text, true, TextAnchor.MiddleCenter);
        Label(new Rect(box.x, box.y + 78, box.width, 36), "RED   " + goalText + "   BLUE", 22, new Color(1, 1, 1, 0.9f), true, TextAnchor.MiddleCenter);
        GUI.color = keep;
    }
}
