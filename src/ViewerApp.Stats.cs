/*
 * Draws a modal match-statistics overlay with Unity's immediate-mode GUI, redrawn on every GUI
 * pass from the loaded `stats` object and a few view fields (`statsTab`, `statsPick`,
 * `statsScroll`, `shotFilter`, `tmR`). StatsPanel draws the frame and tab strip, shows a loading,
 * not-analysed or error message while `stats` is null, and otherwise hands the body rectangle to
 * one tab method. The Players tab switches between a table and a single-player detail view through
 * `statsPick`. All the scroll views share `statsScroll`, so every tab change or pick resets it.
 * The 3-man tab filters events to the current replay and can close the overlay and start playback
 * just before a chosen event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Networking;

public partial class ViewerApp : MonoBehaviour
{
    /// <summary>
    /// Runs on each GUI pass; items drawn later appear on top, so the backdrop, frame and header
    /// come before the body.
    /// </summary>
    void StatsPanel()
    {
        // Dims the whole screen with half-transparent black, then resets GUI.color to white so
        // later drawing is not tinted.
        GUI.color = new Color(0, 0, 0, 0.5f);
        GUI.DrawTexture(new Rect(0, 0, W, H), Texture2D.whiteTexture); GUI.color = Color.white;
        // The panel is at most 1240 by 800 and shrinks to keep at least 30 px of margin at the
        // sides and 35 at top and bottom; for example W = 1000 gives w = 940, centred at x = 30.
        float w = Mathf.Min(1240, W - 60), h = Mathf.Min(800, H - 70);
        Rect r = new Rect((W - w) / 2, (H - h) / 2, w, h);
        // A rectangle 1 px larger on every side, drawn first in faint white, shows as a border
        // around the main panel.
        Panel(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), new Color(1, 1, 1, 0.10f), 21, default, 0);
        Panel(r, new Color(0.05f, 0.065f, 0.10f, 0.98f), 20, default, 0);
        Label(new Rect(r.x + 30, r.y + 20, 300, 36), "Match stats", 26, Text, true);
        if (stats != null) {
            Label(new Rect(r.x + 230, r.y + 26, 420, 26),
                  stats.replays > 1 ? $"whole match · {stats.replays} replays" : "whole match", 14, Dim);
        }
        // Closing only clears showStats; the overlay simply stops being drawn on the next pass.
        if (Button(new Rect(r.xMax - 58, r.y + 18, 36, 36), "×", false, 20, false, 18)) { showStats = false; }
        string[] tabs = { "Match", "Players", "Shots", "3-man" };
        // The tab strip is right-aligned and ends 12 px left of the close button, with each tab
        // taking 112 px; with r.xMax = 1000 the strip starts at 1000 - 58 - 12 - 448 = 482.
        float tx = r.xMax - 58 - 12 - tabs.Length * 112;
        Panel(new Rect(tx - 4, r.y + 18, tabs.Length * 112 + 8, 40), new Color(1, 1, 1, 0.05f), 14, default, 0);
        // A tab is highlighted when it is the current tab and no player is picked, or when it is
        // Players and a player is picked, because the detail view belongs to Players. Clicking
        // clears the pick and the scroll so the tab opens at the top.
        for (int i = 0; i < tabs.Length; i++)
            if (Button(new Rect(tx + i * 112, r.y + 22, 108, 32), tabs[i], statsTab == i && statsPick == null || i == 1 && statsPick != null, 14, false, 10))
                { statsTab = i; statsPick = null; statsScroll = Vector2.zero; }

        Rect b = new Rect(r.x + 30, r.y + 76, r.width - 60, r.height - 100);
        if (stats == null) {
            // Any statsState other than "loading" or "none" shows the could-not-reach message.
            string msg = statsState == "loading" ? "Loading the match stats…"
                       : statsState == "none" ? "This match hasn't been analysed on Match Stats yet."
                       : "Couldn't reach Match Stats right now.";
            Label(new Rect(b.x, b.y + 80, b.width, 40), msg, 22, Text, true, TextAnchor.MiddleCenter);
            if (statsState == "none")
                Label(new Rect(b.x + 120, b.y + 130, b.width - 240, 60),
                      "Add this replay's code on Match Stats once (analyse the match there). "
                    + "From then on its heatmaps, xG, shots and ratings show up here.", 15, Dim, false, TextAnchor.UpperCenter, true);
            // The && means the retry button is drawn only in the "error" state; clicking restarts
            // FetchStats for the current code.
            if (statsState == "error" && Button(new Rect(b.center.x - 70, b.y + 140, 140, 40), "Try again", false, 15, true))
                StartCoroutine(FetchStats(code));
            return;
        }
        switch (statsTab) {
            case 0: StatsMatch(b); break;
            // The detail view is shown only while the picked id still resolves through stats.Find;
            // an id that no longer matches falls back to the table.
            case 1: if (statsPick != null && stats.Find(statsPick) != null) StatsPlayer(b, stats.Find(statsPick)); else StatsPlayers(b); break;
            case 2: StatsShots(b); break;
            default: StatsThreeMan(b); break;
        }
    }

    void StatsMatch(Rect b)
    {
        // Teams are indexed 0 and 1, so the opponent is always 1 - left, and the left-hand team is
        // shown on the left.
        int left = LeftSide, op = 1 - left;
        var a = stats.teams[left]; var o = stats.teams[op];
        Label(new Rect(b.x, b.y, 330, 44), SideName(left), 24, SideCol(left), true);
        Label(new Rect(b.xMax - 330, b.y, 330, 44), SideName(op), 24, SideCol(op), true, TextAnchor.MiddleRight);
        Label(new Rect(b.center.x - 160, b.y - 4, 320, 52), $"{a.score}   –   {o.score}", 40, Text, true, TextAnchor.MiddleCenter);

        // Each row holds a label, the two numeric values that size the comparison bar, and the two
        // display strings.
        var rows = new List<(string, double, double, string, string)>();
        rows.Add(("Possession", a.poss, o.poss, $"{a.poss:0}%", $"{o.poss:0}%"));
        // The local function captures a and o, reads the same key from both teams and formats both
        // values with f.
        void AddStat(string name, string k, string f) => rows.Add((name, a.N(k), o.N(k), a.N(k).ToString(f), o.N(k).ToString(f)));
        AddStat("Expected goals (xG)", "xg", "0.00");
        AddStat("Shots", "shots", "0");
        AddStat("Shots on target", "sot", "0");
        AddStat("Big chances missed", "bigMissed", "0");
        // The pass rate is guarded against zero passes and shows 0%; 45 of 60 reads "45 / 60
        // (75%)". The bar compares completed passes, not rates.
        rows.Add(("Passes completed", a.N("passOk"), o.N("passOk"),
            $"{a.N("passOk"):0} / {a.N("passes"):0}  ({(a.N("passes") > 0 ? 100 * a.N("passOk") / a.N("passes") : 0):0}%)",
            $"{o.N("passOk"):0} / {o.N("passes"):0}  ({(o.N("passes") > 0 ? 100 * o.N("passOk") / o.N("passes") : 0):0}%)"));
        AddStat("Key passes", "keyPasses", "0");
        AddStat("Final-third passes", "final3", "0");
        AddStat("Touches", "touches", "0");
        AddStat("Touches in the box", "boxTouches", "0");
        AddStat("Duels won", "duelsWon", "0");
        AddStat("Interceptions", "intercept", "0");
        AddStat("Clearances", "clear", "0");
        AddStat("Pressures", "press", "0");
        AddStat("Distance covered (km)", "dist", "0.0");

        Rect list = new Rect(b.x, b.y + 64, b.width, b.height - 64);
        float rh = 54;
        // The content height is rows × 54 plus 10; GUIStyle.none hides the scrollbars, so the view
        // scrolls only by wheel or drag.
        statsScroll = GUI.BeginScrollView(list, statsScroll, new Rect(0, 0, list.width - 6, rows.Count * rh + 10), false, false,
                                          GUIStyle.none, GUIStyle.none);
        float y = 0;
        foreach (var (name, vk, vo, sk, so) in rows) {
            Label(new Rect(0, y, 260, 28), sk, 19, Text, true, TextAnchor.MiddleLeft);
            Label(new Rect(list.width - 6 - 260, y, 260, 28), so, 19, Text, true, TextAnchor.MiddleRight);
            Label(new Rect((list.width - 6) / 2 - 140, y, 280, 28), name, 15, Dim, false, TextAnchor.MiddleCenter);
            double tot = vk + vo;
            // frac is the left team's share of the total, so 3 against 1 gives 0.75; when both are
            // zero the bar splits evenly.
            float frac = tot > 0 ? (float)(vk / tot) : 0.5f;
            float bw = list.width - 6;
            Panel(new Rect(0, y + 32, bw, 8), new Color(1, 1, 1, 0.07f), 4, default, 0);
            // A side's bar is skipped when its share falls outside 2%–98%, and is otherwise at
            // least 8 px wide, with a 4 px gap at the split point.
            if (frac > 0.02f) Panel(new Rect(0, y + 32, Mathf.Max(8, bw * frac - 2), 8), SideCol(left), 4, default, 0);
            if (frac < 0.98f) Panel(new Rect(bw * frac + 2, y + 32, Mathf.Max(8, bw * (1 - frac) - 2), 8), SideCol(op), 4, default, 0);
            y += rh;
        }
        GUI.EndScrollView();
    }

    void StatsPlayers(Rect b)
    {
        // Column offsets are shared by the header and the rows; the header adds b.x + 14, while
        // the rows use them directly inside the scroll view's own coordinates.
        float[] cx = { 0f, 54f, 330f, 392f, 462f, 520f, 578f, 650f, 724f, 840f, 920f };
        string[] head = { "#", "Player", "Pos", "Rating", "G", "A", "xG", "Shots", "Passes", "Km", "Top km/h" };
        for (int i = 0; i < head.Length; i++)
            Label(new Rect(b.x + 14 + cx[i], b.y, 140, 24), head[i], 12, Dim, true, i <= 1 ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter);
        Rect list = new Rect(b.x, b.y + 28, b.width, b.height - 28);
        int n = stats.players.Count;
        float rh = 38f;
        // The height allows for the two team heading rows as well as the n players: (n + 2) × 38 +
        // 20.
        float contentH = (n + 2) * rh + 20;
        statsScroll = GUI.BeginScrollView(list, statsScroll, new Rect(0, 0, list.width - 6, contentH), false, false,
                                          GUIStyle.none, GUIStyle.none);
        float y = 0;
        // The left-hand team is listed first, and each team's players are sorted by rating,
        // highest first.
        int[] order = { LeftSide, 1 - LeftSide };
        foreach (int side in order) {
            Panel(new Rect(0, y + 10, 5, 18), SideCol(side), 2, default, 0);
            Label(new Rect(14, y + 4, 400, 30), SideName(side), 14, SideCol(side), true);
            y += rh;
            foreach (var p in stats.players.Where(q => q.side == side).OrderByDescending(q => q.rating)) {
                var row = new Rect(0, y, list.width - 6, rh - 4);
                Panel(row, Hover(row) ? new Color(1, 1, 1, 0.09f) : new Color(1, 1, 1, 0.03f), 9, default, 0);
                bool mvp = p.id == stats.mvp;
                Label(new Rect(cx[0], y, 50, rh), p.number ?? "", 15, Text, false, TextAnchor.MiddleLeft);
                Label(new Rect(cx[1], y, 270, rh), p.name + (mvp ? "   ★" : ""), 15, mvp ? Sky : Text, true, TextAnchor.MiddleLeft);
                Label(new Rect(cx[2], y, 50, rh), p.pos, 15, Dim, false, TextAnchor.MiddleLeft);
                // Ratings of 8 or more use Accent, 6.5 or more use Text, and lower ones Dim; a
                // rating of zero or less shows as a dash.
                Color rc = p.rating >= 8 ? Accent : (p.rating >= 6.5 ? Text : Dim);
                Label(new Rect(cx[3], y, 52, rh), p.rating > 0 ? p.rating.ToString("0.0") : "–", 15, rc, true, TextAnchor.MiddleCenter);
                Label(new Rect(cx[4], y, 50, rh), CountOrBlank(p.N("goals")), 15);
                Label(new Rect(cx[5], y, 50, rh), CountOrBlank(p.N("assists")), 15);
                Label(new Rect(cx[6], y, 50, rh), p.N("xg") > 0 ? p.N("xg").ToString("0.00") : "", 15);
                Label(new Rect(cx[7], y, 50, rh), CountOrBlank(p.N("shots")), 15);
                Label(new Rect(cx[8], y, 64, rh), p.N("passes") > 0 ? $"{p.N("passOk"):0}/{p.N("passes"):0}" : "", 15);
                Label(new Rect(cx[9], y, 56, rh), p.N("dist").ToString("0.0"), 15);
                Label(new Rect(cx[10], y, 56, rh), p.N("top").ToString("0"), 15);
                // An invisible button covering the whole row, drawn after the labels, makes the
                // row clickable; setting statsPick switches the Players tab to the detail view on
                // the next pass.
                if (GUI.Button(row, GUIContent.none, sNone)) { statsPick = p.id; statsScroll = Vector2.zero; }
                y += rh;
            }
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Zero and negative counts show as blank, so empty cells stay quiet.
    /// </summary>
    static string CountOrBlank(double v) => v > 0 ? v.ToString("0") : "";

    void StatsPlayer(Rect b, MatchStats.Pl p)
    {
        // Returning right after clearing the pick stops the rest of the detail view from drawing
        // on this pass.
        if (Button(new Rect(b.x, b.y, 110, 36), "← Players", false, 14, false, 10)) { statsPick = null; return; }
        Color c = SideCol(p.side);
        Panel(new Rect(b.x + 130, b.y + 4, 8, 28), c, 4, default, 0);
        Label(new Rect(b.x + 150, b.y - 2, 520, 40), (string.IsNullOrEmpty(p.number) ? "" : p.number + "  ") + p.name, 26, Text, true);
        Label(new Rect(b.x + 150, b.y + 34, 520, 22), (p.pos + (string.IsNullOrEmpty(p.role) ? "" : "  ·  " + p.role)).Trim(), 14, Dim);
        Label(new Rect(b.xMax - 150, b.y - 6, 150, 50), p.rating > 0 ? p.rating.ToString("0.0") : "–", 40,
              p.rating >= 8 ? Accent : Text, true, TextAnchor.MiddleRight);
        Label(new Rect(b.xMax - 300, b.y + 8, 130, 24), "RATING", 12, Dim, true, TextAnchor.MiddleRight);
        // Follow and POV appear only when a rig has this player's id; they set the camera target
        // and mode, then close the overlay.
        int ri = rigs.FindIndex(x => x.p.id == p.id);
        if (ri >= 0) {
            if (Button(new Rect(b.xMax - 450, b.y + 2, 100, 34), "Follow", false, 13, false, 9)) { target = ri; mode = Cam.Follow; showStats = false; }
            if (Button(new Rect(b.xMax - 342, b.y + 2, 80, 34), "POV", false, 13, false, 9)) { target = ri; mode = Cam.POV; showStats = false; }
        }

        // heatmap on a pitch
        float ph = Mathf.Min(b.width * 0.58f, (b.height - 90) * 210f / 144f);
        // The width is capped at 58% of the body, and the 210:144 aspect must also fit in the body
        // height minus 90; with a body of 1000 × 600 this gives min(580, 743.75) = 580 wide and
        // about 398 high.
        var pm = new PitchMap { r = new Rect(b.x, b.y + 74, ph, ph * 144f / 210f), xa = -105, xb = 105 };
        DrawPitch(pm);
        // The heatmap texture is drawn over the pitch only when the array has at least 16 × 24
        // cells; otherwise the bare pitch remains.
        if (p.heat != null && p.heat.Length >= 16 * 24) {
            GUI.color = Color.white; GUI.DrawTexture(pm.r, p.HeatTex);
        }
        Label(new Rect(pm.r.x, pm.r.yMax + 6, pm.r.width, 22), "HEATMAP  ·  attacking →", 12, Dim, true, TextAnchor.MiddleCenter);

        // the stat grid
        var grid = new List<(string, string)> {
            ("Minutes", p.N("min").ToString("0")),
            ("Distance", $"{p.N("dist"):0.0} km"),
            ("Top speed", $"{p.N("top"):0} km/h"),
            ("Sprints", p.N("sprints").ToString("0")),
            ("Touches", p.N("touches").ToString("0")),
            ("Goals", p.N("goals").ToString("0")),
            ("Assists", p.N("assists").ToString("0")),
            ("Shots (on target)", $"{p.N("shots"):0} ({p.N("sot"):0})"),
            ("xG", p.N("xg").ToString("0.00")),
            ("Passes", p.N("passes") > 0 ? $"{p.N("passOk"):0}/{p.N("passes"):0}  {100 * p.N("passOk") / p.N("passes"):0}%" : "–"),
            ("Key passes", p.N("keyPasses").ToString("0")),
            ("Take-ons", p.N("takeOnAtt") > 0 ? $"{p.N("takeOns"):0}/{p.N("takeOnAtt"):0}" : "–"),
            ("Duels won", $"{p.N("duelsWon"):0} / {p.N("duelsWon") + p.N("duelsLost"):0}"),
            ("Interceptions", p.N("intercept").ToString("0")),
            ("Clearances", p.N("clear").ToString("0")),
            ("Box touches", p.N("boxTouches").ToString("0")),
            ("Ball retention", p.N("retention").ToString("0") + "%"),
        };
        // For a goalkeeper, Saves and Goals conceded are inserted at indices 5 and 6, between
        // Touches and Goals.
        if (p.pos == "GK") { grid.Insert(5, ("Saves", p.N("saves").ToString("0"))); grid.Insert(6, ("Goals conceded", p.N("conceded").ToString("0"))); }
        float x0 = pm.r.xMax + 28, w0 = b.xMax - x0, ry = b.y + 74, rh2 = 33f;
        foreach (var (k, v) in grid) {
            // The grid does not scroll; rows that would cross the body's bottom edge are dropped.
            if (ry + rh2 > b.yMax) break;
            Panel(new Rect(x0, ry, w0, rh2 - 4), new Color(1, 1, 1, 0.035f), 8, default, 0);
            Label(new Rect(x0 + 14, ry, w0 * 0.55f, rh2 - 4), k, 14, Dim, false, TextAnchor.MiddleLeft);
            Label(new Rect(x0 + w0 * 0.45f, ry, w0 * 0.55f - 14, rh2 - 4), v, 15, Text, true, TextAnchor.MiddleRight);
            ry += rh2;
        }
    }

    void StatsShots(Rect b)
    {
        // shotFilter 0 shows both teams, 1 the left-hand team and 2 the other team.
        string[] filt = { "Both teams", SideName(LeftSide), SideName(1 - LeftSide) };
        for (int i = 0; i < 3; i++)
            if (Button(new Rect(b.x + i * 150, b.y, 142, 34), filt[i], shotFilter == i, 13, false, 17)) shotFilter = i;

        float top = b.y + 48, fh = b.height - 96;
        // The pitch keeps a 144:120 width-to-height ratio; if that is wider than 62% of the body,
        // the width is capped there and the height recomputed from it.
        float fw = fh * 144f / 120f;
        if (fw > b.width * 0.62f) { fw = b.width * 0.62f; fh = fw * 120f / 144f; }
        var pm = new PitchMap { r = new Rect(b.x, top, fw, fh), rot = true, xa = -15, xb = 105 };
        DrawPitch(pm);
        int left = LeftSide;
        foreach (var s in stats.shots.OrderBy(s => s.xg)) {     // big ones drawn last
            // The filter indices follow the button order above, so the filter follows whichever
            // team is currently on the left.
            if (shotFilter == 1 && s.side != left) continue;
            if (shotFilter == 2 && s.side != 1 - left) continue;
            Vector2 p = pm.Pt((float)s.x, (float)s.z);
            // The radius grows with the square root of xG, so the area tracks the chance: xG 0.04
            // gives 4 + 0.2 × 15 = 7 px, and xG 0.64 gives 16 px.
            float rr = 4 + Mathf.Sqrt((float)s.xg) * 15;
            Color c = SideCol(s.side);
            // A goal gets a white disc 2 px larger behind it; other shots get a team-coloured 2 px
            // ring. The fill is opaque for goals, 60% for saved shots and 28% for the rest.
            bool goal = s.res == "goal", svd = goal || s.res == "saved";
            Panel(new Rect(p.x - rr - (goal ? 2 : 0), p.y - rr - (goal ? 2 : 0), (rr + (goal ? 2 : 0)) * 2, (rr + (goal ? 2 : 0)) * 2),
                  goal ? Color.white : new Color(0, 0, 0, 0), (int)rr + 2, goal ? default : new Color(c.r, c.g, c.b, 0.9f), 2);
            Panel(new Rect(p.x - rr + 2, p.y - rr + 2, (rr - 2) * 2, (rr - 2) * 2),
                  new Color(c.r, c.g, c.b, goal ? 1f : (svd ? 0.60f : 0.28f)), (int)rr, default, 0);
            Rect hit = new Rect(p.x - rr, p.y - rr, rr * 2, rr * 2);
            // The tooltip is sized by measuring the text without wrapping plus 22 px, kept
            // horizontally within the pitch, and placed 34 px above the marker.
            if (hit.Contains(Event.current.mousePosition)) {
                string who = stats.Find(s.pid)?.name ?? "?";
                string info = $"{who}   {s.min:0}'   {s.res}   xG {s.xg:0.00}";
                float tw = new GUIStyle(TextStyle(13, Text, true, TextAnchor.MiddleLeft)) { wordWrap = false }
                               .CalcSize(new GUIContent(info)).x + 22;
                Rect tt = new Rect(Mathf.Clamp(p.x - tw / 2, pm.r.x, pm.r.xMax - tw), p.y - rr - 34, tw, 28);
                Panel(tt, new Color(0.10f, 0.13f, 0.20f, 0.98f), 9, new Color(1, 1, 1, 0.12f), 1);
                Label(tt, info, 13, Text, true, TextAnchor.MiddleCenter);
            }
        }
        Label(new Rect(pm.r.x, pm.r.yMax + 6, pm.r.width, 22), "Bigger = better chance (xG)  ·  filled = on target  ·  white = goal", 12, Dim, false, TextAnchor.MiddleCenter);

        // goals list
        float x0 = pm.r.xMax + 28, w0 = b.xMax - x0, gy = top;
        Label(new Rect(x0, gy - 4, w0, 26), "GOALS", 12, Dim, true);
        gy += 28;
        if (stats.goals.Count == 0) Label(new Rect(x0, gy, w0, 26), "No goals", 14, Dim);
        foreach (var g in stats.goals) {
            // The goals list does not scroll; it stops at the first goal whose 50 px row would
            // overflow the body.
            if (gy + 50 > b.yMax) break;
            var row = new Rect(x0, gy, w0, 46);
            Panel(row, new Color(1, 1, 1, 0.04f), 9, default, 0);
            Panel(new Rect(row.x + 10, row.y + 12, 6, 22), SideCol(g.side), 3, default, 0);
            // A goal with no resolvable scorer shows "Goal", and one with no resolvable assist
            // leaves the second line blank.
            var who = g.pid != null ? stats.Find(g.pid) : null;
            var ast = g.assist != null ? stats.Find(g.assist) : null;
            Label(new Rect(row.x + 26, row.y + 3, row.width - 90, 22), who != null ? who.name : "Goal", 15, Text, true);
            Label(new Rect(row.x + 26, row.y + 24, row.width - 90, 18), ast != null ? "assist " + ast.name : "", 12, Dim);
            Label(new Rect(row.xMax - 62, row.y, 50, row.height), $"{g.min:0}'", 15, Dim, true, TextAnchor.MiddleRight);
            gy += 52;
        }
    }

    /// <summary>
    /// Unknown ids show as "?", and the tooltip and goal rows use the same fallback.
    /// </summary>
    string TmName(string id) => stats.Find(id)?.name ?? "?";

    // the gathered 3-mans at the radius, for this clip / the shown replay.
    public List<MatchStats.ThreeMan> ThreeMenHere()
    {
        // With no stats or no replay loaded, an empty list is returned, so callers never see null.
        if (stats == null || rep == null) return new List<MatchStats.ThreeMan>();
        // A thisRep of 0 accepts events from any replay. `into` may lie up to 2 s outside the
        // replay's length; for a replay from 100 to 130, that is −2 to 32. Results are sorted by
        // time into the replay.
        return stats.threeMen.Where(m => m.close <= tmR
            && (stats.thisRep == 0 || m.rep == stats.thisRep)
            && m.into >= -2 && m.into <= rep.end - rep.start + 2)
            .OrderBy(m => m.into).ToList();
    }

    // the same instant, positioned on this replay's own clock (so it also works on a full match)
    public double TmT(MatchStats.ThreeMan m) => rep.start + m.into;

    string VictimName(MatchStats.ThreeMan m) => TmName(m.victim);

    // close the panel and play this replay from 4 s before the 3-man
    void GoTo3Man(MatchStats.ThreeMan m)
    {
        // Playback starts 4 s earlier but never before the replay's start, so into = 2 gives t =
        // rep.start.
        double at = rep.start + m.into;
        t = Math.Max(rep.start, at - 4);
        playing = true;
        showStats = false;
        // The speed, spots and players overlays are also closed so the event plays with nothing on
        // top.
        showSpeed = showSpots = showPlayers = false;
        // The camera follows the player on the ball only when that player has a rig; otherwise the
        // camera is left as it is.
        int ri = rigs.FindIndex(r => r.p.id == m.victim);
        if (ri >= 0) { target = ri; mode = Cam.Follow; }
    }

    void StatsThreeMan(Rect b)
    {
        int[] radii = { 3, 4, 5, 6 };
        // Changing tmR needs no refresh, because ThreeMenHere is called again on every pass.
        for (int i = 0; i < 4; i++)
            if (Button(new Rect(b.x + i * 96, b.y, 90, 34), $"{radii[i]} m", tmR == radii[i], 14, false, 17)) tmR = radii[i];
        Label(new Rect(b.x + 384 + 8, b.y, b.width - 400, 34), "three players of one team within this distance of the opponent on the ball", 13, Dim);

        var list = ThreeMenHere();
        float top = b.y + 50;
        if (list.Count == 0) {
            Label(new Rect(b.x, top + 60, b.width, 40), $"No 3-mans at {tmR} m in this replay.", 20, Text, true, TextAnchor.MiddleCenter);
            // The hint is hidden at 6 m, the largest radius on offer.
            if (tmR < 6) Label(new Rect(b.x, top + 100, b.width, 30), "Try a bigger distance above.", 14, Dim, false, TextAnchor.MiddleCenter);
            return;
        }

        var bref = new Rect(b.x, top, b.width, b.height - 56);
        float rh = 64;
        // Each row takes 64 px plus an 8 px gap; the 18 px trimmed from the width keeps rows clear
        // of the view's right edge.
        float content = list.Count * (rh + 8);
        statsScroll = GUI.BeginScrollView(bref, statsScroll, new Rect(0, 0, bref.width - 18, content), false, false, GUIStyle.none, GUIStyle.none);
        for (int i = 0; i < list.Count; i++) {
            var m = list[i];
            var row = new Rect(0, i * (rh + 8), bref.width - 18, rh);
            Panel(row, Hover(row) ? new Color(1, 1, 1, 0.09f) : new Color(1, 1, 1, 0.04f), 10, default, 0);
            Panel(new Rect(row.x + 10, row.y + 14, 6, rh - 28), SideCol(m.side), 3, default, 0);
            // when
            Label(new Rect(row.x + 28, row.y, 70, rh), $"{m.min:0}'", 18, Sky, true);
            // the team's players
            Label(new Rect(row.x + 100, row.y + 8, row.width - 330, 26),
                  string.Join(", ", m.pids.Select(TmName)), 16, Text, true);
            // `into` is formatted with Fmt as a time within the replay, matching the clock that
            // GoTo3Man uses.
            Label(new Rect(row.x + 100, row.y + 34, row.width - 330, 22),
                  $"on {TmName(m.victim)}  ·  {m.dur:0.0} s  ·  3rd player within {m.close:0.0} m  ·  {Fmt((float)m.into)} into the replay",
                  13, Dim);
            // Clicking jumps through GoTo3Man, which closes this overlay.
            if (Button(new Rect(row.xMax - 130, row.y + 14, 116, 36), "Go to it", false, 14, true))
                GoTo3Man(m);
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Toggles the studio panel, resets its pick to 0 and clears keyboard focus with
    /// GUI.FocusControl(null), so no text field keeps typed input.
    /// </summary>
    void StudioButton(Rect tl)
    {
        // beside the title pill; the panel opens under it
        if (Button(new Rect(tl.xMax + 10, tl.y, 100, tl.height), "Studio", showStudio, 14, false, 14)) { showStudio = !showStudio; pick = 0; GUI.FocusControl(null); }
    }
}
