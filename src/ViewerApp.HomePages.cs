/*
 * Draws the viewer's home pages with Unity's immediate-mode GUI: a page for entering one or more
 * replay codes and starting a load, a list of favourite replays with rename and delete, and a
 * settings panel split into categories, plus the card, toggle, slider and choice widgets those
 * pages share. Each method runs once per GUI event, so anything that must last between events
 * lives in fields such as code, extraCodes, favorites, renaming, setCat, setScroll and dragSlider.
 * Loads always start through the Load coroutine. Settings edits raise a changed flag that is
 * applied once, at the end of SettingsPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Cache;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

public partial class ViewerApp : MonoBehaviour
{
    // ===================================================================== PAGES

    void LoadPage(Rect pane)
    {
        // While loadingWhat holds a message, the inputs are disabled and a progress bar replaces
        // the hint text.
        bool loading = loadingWhat != null;
        int extra = extraCodes.Count;

        // The box height follows the content: 250 as a base, 80 when there are recent chips, 66
        // per extra code field, and 40 for the add-row button. For example, one extra code with
        // recents while idle gives 250+80+66+40 = 436.
        Rect b = PaneBox(pane, 250 + (recent.Count > 0 ? 80 : 0) + extra * 66 + (extra < 2 && !loading ? 40 : 0), "Load Replay by Code");
        float y = b.y;

        // Inputs are also locked while confirmMulti is set, so the codes cannot change while a
        // merge is waiting for an answer.
        GUI.enabled = !loading && !confirmMulti;
        Rect field = new Rect(b.x, y, b.width - 150f, 56f);
        codeRect = field;
        // The control name lets the focus checks below show the placeholder only when the field is
        // unfocused, and treat Enter as Watch.
        GUI.SetNextControlName("code");
        code = GUI.TextField(field, code, 20, sField);
        if (string.IsNullOrEmpty(code) && GUI.GetNameOfFocusedControl() != "code")
            Label(new Rect(field.x + 20f, field.y, field.width, field.height), "Paste a replay code", 20, new Color(1, 1, 1, .35f));
        bool go = Button(new Rect(field.xMax + 12f, y, 138f, 56f), loading ? "Loading" : "Watch", false, 19, true, 12);
        // Pressing Enter in the focused field acts like the Watch button. The key event is not
        // consumed here.
        if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && GUI.GetNameOfFocusedControl() == "code")
            go = true;
        y += 72f;

        // extra codes for the same match (multi-POV), each with its own remove button
        for (int i = 0; i < extraCodes.Count; i++)
        {
            Rect e = new Rect(b.x, y - 6f, b.width - 150f, 52f);
            // Extra fields are named code2, code3 and so on, matching the "Part N" placeholder.
            // The add button below focuses a new field by the same scheme.
            GUI.SetNextControlName("code" + (i + 2));
            extraCodes[i] = GUI.TextField(e, extraCodes[i], 20, sField);
            if (string.IsNullOrEmpty(extraCodes[i]) && GUI.GetNameOfFocusedControl() != "code" + (i + 2))
                Label(new Rect(e.x + 20f, e.y, e.width, e.height), "Part " + (i + 2) + " of the match (replay code)", 18, new Color(1, 1, 1, .35f));
            if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && GUI.GetNameOfFocusedControl() == "code" + (i + 2))
                go = true;
            if (Button(new Rect(e.xMax + 12f, e.y, 52f, 52f), "×", false, 20, false, 12))
            {
                // The loop breaks straight after the removal so this event never reads the shifted
                // list at a stale index; the remaining rows redraw on the next event. Focus is
                // cleared so it does not land on a field that moved.
                extraCodes.RemoveAt(i);
                GUI.FocusControl(null);
                break;
            }
            y += 66f;
        }
        // At most two extra fields can be added, which allows three codes in total.
        if (extraCodes.Count < 2 && !loading)
        {
            if (Button(new Rect(b.x, y - 8f, 300f, 34f), "+  Add another replay of this match", false, 14, false, 10))
            {
                extraCodes.Add("");
                // After Add, Count+1 names the new field: the first extra makes Count 1, so
                // "code2" gets focus.
                GUI.FocusControl("code" + (extraCodes.Count + 1));
            }
            y += 40f;
        }

        if (go && !loading && !confirmMulti)
        {
            GUI.FocusControl(null);
            // The main code comes first, then the extras. Blank or whitespace-only fields are
            // dropped, so an empty extra row does not count as a part.
            var codes = new List<string> { code };
            codes.AddRange(extraCodes);
            codes.RemoveAll(string.IsNullOrWhiteSpace);
            if (codes.Count > 1)
            {
                // two or more replays of one match: merge them, ask first
                pendingCodes = string.Join(" + ", codes);
                confirmMulti = true;
            }
            else if (codes.Count == 1)
            {
                // A single remaining code loads at once. If every field is blank, pressing Watch
                // does nothing.
                StartCoroutine(Load(codes[0]));
            }
        }
        // Re-enable GUI so the status text and recent chips below are not drawn greyed out.
        GUI.enabled = true;

        if (loading)
        {
            Label(new Rect(b.x, y, b.width, 22f), loadingWhat, 15, Text);
            y += 28f;
            Rect barR = new Rect(b.x, y, b.width, 8f);
            Panel(barR, new Color(1f, 1f, 1f, 0.08f), 4);
            // A progress of zero or more is a known fraction, and the bar never drops below 8 px
            // so it stays visible at 0. A negative value switches to the sliding animation.
            if (progress >= 0f)
            {
                Panel(new Rect(barR.x, barR.y, Mathf.Max(8f, barR.width * progress), 8f), Accent, 4);
            }
            else
            {
                // Waiting: a bar segment sliding across.
                float t = Mathf.Repeat(UTime * 0.6f, 1.4f) - 0.4f;
                // t cycles from -0.4 to 1.0 every 1.4/0.6 ≈ 2.3 s, and the segment spans t to
                // t+0.4, clamped to the bar. At t = -0.2 the segment is the first fifth of the
                // bar; near t = 1 it shrinks out at the right end.
                float s = barR.x + barR.width * Mathf.Clamp01(t);
                float e = barR.x + barR.width * Mathf.Clamp01(t + 0.4f);
                // Segments 8 px wide or less are not drawn.
                if (e - s > 8f) Panel(new Rect(s, barR.y, e - s, 8f), Accent, 4);
            }
            y += 22f;
        }
        else
        {
            // A status is shown in red unless it is null, contains "players" or starts with
            // "Paste". In those cases the default hint is shown instead.
            bool bad = status != null && !status.Contains("players") && !status.StartsWith("Paste");
            Label(new Rect(b.x, y, b.width, 40f), bad ? status : "Find the code in VRFS under your match history.", 14, bad ? new Color(1f, .55f, .5f) : Dim, false, TextAnchor.UpperLeft);
            y += 46f;
        }

        if (recent.Count > 0)
        {
            Label(new Rect(b.x, y, b.width, 20f), "RECENT", 12, Dim, true);
            y += 26f;
            // As many recent chips as fit the panel, one row.
            float cx = b.x;
            foreach (var r in recent)
            {
                string lbl = r.code + (string.IsNullOrEmpty(r.map) ? "" : "  ·  " + r.map);
                // A fresh style is built for each chip on every event so its width can be measured
                // without wrapping.
                var chipStyle = new GUIStyle(TextStyle(14, Text, true)) { wordWrap = false };
                // Each chip is as wide as its text plus 30, capped at the panel width. The loop
                // stops at the first chip that would overrun the right edge, so later recents are
                // hidden rather than wrapped.
                float bw = Mathf.Min(chipStyle.CalcSize(new GUIContent(lbl)).x + 30f, b.width);
                if (cx + bw > b.xMax) break;
                GUI.enabled = !loading;
                if (Button(new Rect(cx, y, bw, 36f), lbl, false, 14, false, 18))
                {
                    // A chip copies its code into the field and loads it straight away. It
                    // bypasses the extra-code fields and the merge prompt.
                    code = r.code;
                    StartCoroutine(Load(r.code));
                }
                GUI.enabled = true;
                cx += bw + 8f;
            }
        }
    }

    void FavPage(Rect pane)
    {
        int n = favorites.Count;
        // At least one row of height is reserved so the empty-list message has room.
        Rect b = PaneBox(pane, 130 + Mathf.Max(1, n) * 62, "Favorite Replays");

        if (n == 0)
        {
            Label(new Rect(b.x, b.y, b.width, 44f), "No favourites yet. While watching, press  Save  (top left) to keep a replay here.", 15, Dim, false, TextAnchor.UpperLeft);
            return;
        }
        float fy = b.y;
        Event ev = Event.current;
        for (int i = 0; i < n; i++)
        {
            var f = favorites[i];
            Rect r = new Rect(b.x, fy, b.width, 54f);
            // The row being renamed gets an accent tint. Other rows brighten on hover.
            Panel(r, renaming == i ? new Color(Accent.r, Accent.g, Accent.b, 0.10f) : Hover(r) ? new Color(1f, 1f, 1f, 0.08f) : new Color(1f, 1f, 1f, .035f), 10);

            if (renaming == i)
            {
                // Name field: Enter saves, Escape cancels.
                Rect nf = new Rect(r.x + 10f, r.y + 8f, r.width - 200f, 38f);
                // Enter and Escape are read before the text field is drawn, so the field's own
                // handling of the key event cannot hide them.
                bool enter = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && GUI.GetNameOfFocusedControl() == "favname";
                bool cancel = ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape && GUI.GetNameOfFocusedControl() == "favname";
                GUI.SetNextControlName("favname");
                renameText = GUI.TextField(nf, renameText, 40, new GUIStyle(sField) { fontSize = 16, padding = new RectOffset(12, 12, 0, 0) });
                // focusRename is a one-shot flag set by the Rename button. It moves focus into the
                // new field once and is then cleared.
                if (focusRename)
                {
                    GUI.FocusControl("favname");
                    focusRename = false;
                }
                // hint
                if (string.IsNullOrEmpty(renameText) && GUI.GetNameOfFocusedControl() != "favname")
                    Label(new Rect(nf.x + 14f, nf.y, nf.width, nf.height), "Name this replay", 15, new Color(1, 1, 1, .35f));
                if (Button(new Rect(r.xMax - 182f, r.y + 11f, 80f, 32f), "Save", false, 13, true, 8) || enter)
                {
                    // The name is stored trimmed and the favourites are saved. A name that trims
                    // to empty makes the row fall back to showing the code as its title.
                    favorites[i] = (f.code, f.text, renameText.Trim());
                    SaveFavs();
                    renaming = -1;
                    GUI.FocusControl(null);
                    // The Enter key is consumed so no later control acts on it during the same
                    // event.
                    if (enter) ev.Use();
                }
                if (Button(new Rect(r.xMax - 94f, r.y + 11f, 84f, 32f), "Cancel", false, 13, false, 8) || cancel)
                {
                    renaming = -1;
                    GUI.FocusControl(null);
                    if (cancel) ev.Use();
                }
                // The rename row skips the normal labels and buttons but still advances by the row
                // pitch of 62.
                fy += 62f;
                continue;
            }

            bool named = !string.IsNullOrEmpty(f.name);
            // A named row shows the name on top, with the code and text in small print below. An
            // unnamed row shows the code as a centred title and puts the text in a column at
            // x+170.
            Label(new Rect(r.x + 16f, r.y + (named ? 6 : 0), r.width - 290f, named ? 24f : 54f), named ? f.name : f.code, 16, Text, true);
            if (named)
                Label(new Rect(r.x + 16f, r.y + 29f, r.width - 290f, 18f), f.code + (string.IsNullOrEmpty(f.text) ? "" : "   ·   " + f.text), 12, Dim);
            else if (!string.IsNullOrEmpty(f.text))
                Label(new Rect(r.x + 170f, r.y, r.width - 440f, 54f), f.text, 14, Dim);
            GUI.enabled = loadingWhat == null;
            if (Button(new Rect(r.xMax - 236f, r.y + 12f, 80f, 30f), "Watch", false, 13, true, 8))
            {
                code = f.code;
                // Watch switches to the Load page, so the loading progress is visible, and then
                // starts the load.
                page = Page.Load;
                StartCoroutine(Load(f.code));
            }
            GUI.enabled = true;
            if (Button(new Rect(r.xMax - 148f, r.y + 12f, 96f, 30f), named ? "Rename" : "Name it", false, 13, false, 8))
            {
                renaming = i;
                // A null name opens the editor with empty text.
                renameText = f.name ?? "";
                focusRename = true;
            }
            if (Button(new Rect(r.xMax - 44f, r.y + 12f, 36f, 30f), "×", false, 16, false, 8))
            {
                // After a removal, n and the indices are stale, so drawing stops for this event.
                // The remaining rows reappear on the next event.
                favorites.RemoveAt(i);
                SaveFavs();
                return;
            }
            fy += 62f;
        }
    }

    void SettingsPage(Rect pane)
    {
        // Centred with generous margins; two columns on wide windows.
        pane.width = Mathf.Min(1120f, W - pane.x * 2f);
        Rect b = PaneBox(pane, Mathf.Clamp(H - pane.y - 70f, 380f, 760f), "Settings");
        bool changed = false;

        // The category column is 240 wide when the box is at least 860 wide, and 190 otherwise.
        float catW = b.width >= 860 ? 240f : 190f;
        float cy = b.y;
        for (int c = 0; c < SetCats.Length; c++)
        {
            Rect r = new Rect(b.x, cy, catW, 60f);
            bool on = setCat == c;
            float a = Anim(r, Hover(r), 12f, 7);
            Panel(r, on ? new Color(Accent.r, Accent.g, Accent.b, .13f) : new Color(1, 1, 1, .045f * a), 12, on ? new Color(Accent.r, Accent.g, Accent.b, .5f) : default, on ? 1 : 0);
            if (on) Panel(new Rect(r.x + 9, r.y + 17, 3, 26), Accent, 2);
            Label(new Rect(r.x + 24f, r.y + 9, catW - 32f, 24f), SetCats[c], 16, on ? Accent : Color.Lerp(Text, Color.white, a), true);
            Label(new Rect(r.x + 24f, r.y + 32, catW - 32f, 18f), SetCatSub[c], 12, Dim);
            // An invisible button covers the whole card. Picking a different category resets the
            // scroll to the top; clicking the active one does nothing.
            if (GUI.Button(r, GUIContent.none, sNone) && !on) { setCat = c; setScroll = Vector2.zero; }
            cy += 68f;
        }
        Rect reset = new Rect(b.x, b.yMax - 42f, catW, 42f);
        if (Button(reset, "Reset to defaults", false, 14, false, 10))
        {
            // ResetAdvanced is called, and ShowNames and autoHide are also set directly to true.
            ResetAdvanced();
            ShowNames = true;
            autoHide = true;
        }
        // The last item-load problem, for diagnosing missing visuals.
        if (Items.LastProblem != null)
            Label(new Rect(b.x + 4f, cy + 10f, catW - 8f, reset.y - cy - 20f), "Last item problem: " + Items.LastProblem, 12, Dim, false, TextAnchor.UpperLeft, true);

        float px = b.x + catW + 30f;
        float pw = b.xMax - px;
        Panel(new Rect(px - 15f, b.y, 1, b.height), new Color(1, 1, 1, .07f), 1);
        Rect view = new Rect(px, b.y, pw, b.height);
        // setContentH is the content height measured at the last Repaint. Scroll mode starts once
        // it exceeds the view by more than 1 px, and the content then loses 18 px of width to make
        // room for the thin bar.
        bool scroll = setContentH > view.height + 1f;
        float cw = pw - (scroll ? 18 : 0);
        if (!scroll) setScroll = Vector2.zero;
        // The built-in scrollbars get GUIStyle.none so they are hidden; the thin bar drawn after
        // EndScrollView takes their place.
        setScroll = GUI.BeginScrollView(view, setScroll, new Rect(0, 0, cw, Mathf.Max(setContentH, view.height)), false, false, GUIStyle.none, GUIStyle.none);
        float y = 0f;
        // shown counts the cards drawn, so a category whose settings are all hidden shows a
        // message instead of an empty panel.
        int shown = 0;
        Label(new Rect(2f, 0, cw, 22f), SetCats[setCat].ToUpperInvariant(), 12, Accent, true);
        y += 32f;

        switch (setCat)
        {
            case 0:
                // Each setting is skipped when Off returns true for its key. Property-backed
                // values are copied into a local v, because a property cannot be passed by ref,
                // and written back only when toggled.
                if (!Off("names")) { shown++; changed |= SToggle(ref y, cw, "Player name tags", "Names and badges above the players' heads.", ref ShowNames); }
                if (!Off("namesface")) { shown++; bool v = NamesFacePlayer; if (SToggle(ref y, cw, "Names turn with the player", "Off: names always face the camera.", ref v)) { NamesFacePlayer = v; changed = true; } }
                if (!Off("namesize")) { shown++; changed |= SSlider(ref y, cw, "Name tag size", "How big the names are on screen.", ref NameScale, .5f, 3f, Mathf.RoundToInt(NameScale * 100) + "%"); }
                // Kits are saved through Items.SaveSettings rather than through the changed flag.
                if (!Off("kits")) { shown++; bool v = ShowKits; if (SToggle(ref y, cw, "Club kits", "Off: plain red and blue team shirts.", ref v)) { ShowKits = v; Items.SaveSettings(); } }
                // This card has no Off check and no control of its own; clicking anywhere on it
                // sets showSettings. Because of it, category 0 never reaches the empty message.
                shown++; if (GUI.Button(SCard(ref y, cw, 70, "Items & mod key", "The key the item site asks for, and an extra item cache folder.", null), GUIContent.none, sNone)) showSettings = true;
                // The simple-scene option goes through MapLoader.SetSimple instead of a plain
                // assignment.
                if (!Off("simple")) { shown++; bool v = MapLoader.Simple; if (SToggle(ref y, cw, "Simple scene", "Pitch only, like the VRFS setting. Runs faster on older PCs.", ref v)) { MapLoader.SetSimple(v); changed = true; } }
                if (!Off("cleannames")) { shown++; bool v = CleanViewNames; if (SToggle(ref y, cw, "Names in Clean View", "Show player names and badges even in Clean View mode.", ref v)) { CleanViewNames = v; changed = true; } }
                break;

            case 1:
                if (!Off("smooth")) { shown++; bool v = Track.Smooth; if (SToggle(ref y, cw, "Smooth slow motion", "Fills in the moments between recorded frames.", ref v)) { Track.Smooth = v; changed = true; } }
                if (!Off("headmove")) { shown++; bool v = PlayerRig.HeadMove; if (SToggle(ref y, cw, "Head movement", "Players nod and turn their heads. Still being tuned.", ref v, "EXPERIMENTAL")) { PlayerRig.HeadMove = v; changed = true; } }
                if (!Off("threeman")) { shown++; bool v = ThreeManBeta; if (SToggle(ref y, cw, "3-man markers on the timeline", "Marks the moments three opponents closed one player down.", ref v, "BETA")) { ThreeManBeta = v; changed = true; } }
                if (!Off("ballsounds")) { shown++; bool v = BallSounds; if (SToggle(ref y, cw, "Ball sounds", "Play kick and bounce sounds when the ball is hit.", ref v, "EXPERIMENTAL")) { BallSounds = v; changed = true; } }
                // autoHide is assigned directly and does not set changed.
                if (!Off("autohide")) { shown++; bool v = autoHide; if (SToggle(ref y, cw, "Hide the controls while watching", "The bar fades out when the mouse is still.", ref v)) autoHide = v; }
                if (!Off("hidedelay")) { shown++; changed |= SSlider(ref y, cw, "Hide the controls after", "How long the mouse has to be still.", ref HideDelay, 1f, 10, HideDelay.ToString("0.0") + " s"); }
                break;

            case 2:
                if (!Off("quality")) { shown++; changed |= SChoice(ref y, cw, "Quality", "Ultra looks best. Low runs on any PC.", QualityNames, ref Quality); }
                if (!Off("fpslimit")) { shown++; changed |= SChoice(ref y, cw, "Frame rate limit", VSync ? "VSync is on, so the viewer follows your monitor." : "The most frames per second the viewer draws.", FpsNames, ref FpsIndex); }
                if (!Off("vsync")) { shown++; bool v = VSync; if (SToggle(ref y, cw, "VSync", "Stops screen tearing.", ref v)) { VSync = v; changed = true; } }
                if (!Off("fps")) { shown++; bool v = ShowFps; if (SToggle(ref y, cw, "Show FPS counter", "Frames per second, in the top right corner.", ref v)) { ShowFps = v; changed = true; } }
                break;

            case 3:
                if (!Off("sens")) { shown++; changed |= SSlider(ref y, cw, "Mouse sensitivity", "How fast the free camera turns.", ref LookSens, .5f, 8, LookSens.ToString("0.0")); }
                if (!Off("speed")) { shown++; changed |= SSlider(ref y, cw, "Move speed", "Hold Shift to go faster.", ref MoveSpeed, 3, 40, Mathf.RoundToInt(MoveSpeed) + " m/s"); }
                if (!Off("inverty")) { shown++; bool v = InvertY; if (SToggle(ref y, cw, "Invert mouse up / down", "Push the mouse up to look down.", ref v)) { InvertY = v; changed = true; } }
                break;
        }
        if (shown == 0)
        {
            Label(new Rect(2f, y, cw, 24f), "Nothing to change here right now.", 14, Dim);
            y += 30f;
        }
        // The height is measured only on Repaint and used by the next event. Right after a
        // category switch, the scroll decision can therefore still use the previous category's
        // height for one event.
        if (Event.current.type == EventType.Repaint) setContentH = y;
        GUI.EndScrollView();
        // thin scrollbar while the category is taller than the panel
        if (scroll)
        {
            Rect track = new Rect(view.xMax - 6f, view.y, 4f, view.height);
            float range = Mathf.Max(1f, setContentH - view.height);
            // The knob length is proportional to how much of the content is visible, with a
            // minimum of 40. For example, a 500 px view over 1000 px of content gives a 250 px
            // knob, placed by the scroll fraction setScroll.y / range.
            float knob = Mathf.Max(40f, view.height * view.height / setContentH);
            Panel(track, new Color(1, 1, 1, .06f), 2);
            Panel(new Rect(track.x, track.y + (view.height - knob) * Mathf.Clamp01(setScroll.y / range), 4f, knob), new Color(Accent.r, Accent.g, Accent.b, .75f), 2);
            if (Hover(view) && Event.current.type == EventType.ScrollWheel)
            {
                // The wheel scrolls 20 px per delta unit, clamped to the scrollable range, and the
                // event is consumed.
                setScroll.y = Mathf.Clamp(setScroll.y + Event.current.delta.y * 20f, 0f, range);
                Event.current.Use();
            }
        }
        // Changes are applied once per event, in this order: CtlEnforce, then SaveAdvanced, then
        // ApplyAdvanced.
        if (changed) { CtlEnforce(); SaveAdvanced(); ApplyAdvanced(); }
    }

    Rect SCard(ref float y, float w, float h, string title, string desc, string tag)
    {
        // The card is placed at x 0 because callers draw it inside the settings scroll view, so
        // coordinates are relative to that view. y moves down by h+10 and the rect is returned so
        // the caller can place its control and click target.
        Rect r = new Rect(0, y, w, h);
        float a = Anim(r, Hover(r), 12f, 5);
        Panel(r, new Color(1, 1, 1, 0.035f + 0.03f * a), 14, new Color(1, 1, 1, 0.06f + 0.05f * a), 1);
        Label(new Rect(20f, y + 12f, w - 40f, 24f), title, 16, Text, true);
        if (tag != null)
        {
            // badge just right of the title, with some padding
            float tw = new GUIStyle(TextStyle(16, Text, true) ) { wordWrap = false }.CalcSize(new GUIContent(title)).x;
            // The badge width is estimated at 8.4 px per character plus 16 of padding, and it sits
            // 10 px after the measured title width.
            Rect badge = new Rect(20f + tw + 10f, y + 14f, tag.Length * 8.4f + 16f, 20f);
            Panel(badge, new Color(Accent.r, Accent.g, Accent.b, 0.14f), 10, new Color(Accent.r, Accent.g, Accent.b, 0.7f), 1);
            Label(badge, tag, 10, Accent, true, TextAnchor.MiddleCenter);
        }
        // The description is 140 px narrower than the title, leaving room at the right for the
        // control.
        Label(new Rect(20f, y + 36f, w - 140f, 20f), desc, 13, Dim);
        y += h + 10f;
        return r;
    }

    bool SToggle(ref float y, float w, string title, string desc, ref bool v, string tag = null)
    {
        Rect r = SCard(ref y, w, 70, title, desc, tag);
        Rect t = new Rect(r.xMax - 20f - 52f, r.center.y - 13f, 52f, 26f);
        // p animates between 0 and 1 following v. It drives both the track colour and the knob
        // position, from the left inset (off) to 23 px from the right edge (on).
        float p = Anim(t, v, 14f, 9);
        Panel(t, Color.Lerp(new Color(1, 1, 1, 0.16f), Accent, p), 13);
        Panel(new Rect(Mathf.Lerp(t.x + 3, t.xMax - 23f, p), t.y + 3, 20f, 20f), Color.white, 10);
        // The whole card toggles v, and the method returns true only on the event the click
        // happened.
        if (GUI.Button(r, GUIContent.none, sNone)) { v = !v; return true; }
        return false;
    }

    bool SSlider(ref float y, float w, string title, string desc, ref float v, float min, float max, string shown)
    {
        Rect r = SCard(ref y, w, 100, title, desc, null);
        Label(new Rect(r.xMax - 140f, r.y + 12f, 120f, 24f), shown, 16, Accent, true, TextAnchor.MiddleRight);
        Rect rail = new Rect(r.x + 22f, r.y + 74f, r.width - 44f, 6f);
        Rect grab = new Rect(r.x + 12f, r.y + 62f, r.width - 24f, 30f);
        // InverseLerp clamps, so an out-of-range value draws at the nearest end of the rail.
        float f = Mathf.InverseLerp(min, max, v);
        Panel(rail, new Color(1, 1, 1, 0.14f), 3);
        Panel(new Rect(rail.x, rail.y, rail.width * f, rail.height), Accent, 3);
        float h = Anim(grab, Hover(grab) || dragSlider == title, 11f, 0);
        float th = 18f + 4f * h;
        Panel(new Rect(rail.x + rail.width * f - th / 2f, rail.center.y - th / 2f, th, th), Color.white, (int)(th / 2f));

        Event e = Event.current;
        float before = v;
        // A left press inside the grab area starts a drag keyed by the title and consumes the
        // event. A press anywhere else ends this slider's drag.
        if (e.type == EventType.MouseDown && e.button == 0) { if (grab.Contains(e.mousePosition)) { dragSlider = title; e.Use(); } else if (dragSlider == title) dragSlider = null; }
        // Used is accepted because the press that starts the drag has just been consumed, so the
        // value still jumps to the click point on that same event. The mouse x maps linearly over
        // the rail onto min..max and clamps at both ends.
        if (dragSlider == title && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag || e.type == EventType.MouseUp || e.type == EventType.Used))
            v = Mathf.Lerp(min, max, Mathf.InverseLerp(rail.x, rail.xMax, e.mousePosition.x));
        // rawType is checked because another control may already have consumed the release, which
        // changes type but not rawType.
        if (dragSlider == title && e.rawType == EventType.MouseUp) dragSlider = null;
        if (dragSlider == title && e.type == EventType.MouseDrag) e.Use();
        // The method reports a change only when the value actually moved, ignoring float noise.
        return !Mathf.Approximately(before, v);
    }

    bool SChoice(ref float y, float w, string title, string desc, string[] opts, ref int pick)
    {
        Rect r = SCard(ref y, w, 116, title, desc, null);
        // Each option gets an equal share of the card width after 20 px margins and 8 px gaps. For
        // example, a card 600 wide with 4 options gives (600-40-24)/4 = 134 per button.
        float cw = (r.width - 40f - 8 * (opts.Length - 1)) / opts.Length;
        int before = pick;
        for (int i = 0; i < opts.Length; i++)
            if (Button(new Rect(r.x + 20f + i * (cw + 8f), r.y + 66f, cw, 36f), opts[i], pick == i, 14, pick == i, 9))
                pick = i;
        return pick != before;
    }

    // ===================================================================== WIDGETS

    float Section(float x, float y, float w, string title)
    {
        // The method draws the heading and a rule beneath it, and returns the y 36 below where
        // content should continue.
        Label(new Rect(x, y, w, 24f), title, 12, Accent, true);
        Panel(new Rect(x, y + 26f, w, 1f), new Color(1, 1, 1, .08f), 1);
        return y + 36f;
    }

    bool Slider(float x, ref float y, float w, string label, ref float v, float min, float max, string shown)
    {
        Label(new Rect(x, y, w - 90f, 26f), label, 16, Text);
        Label(new Rect(x + w - 90f, y, 90f, 26f), shown, 15, Accent, true, TextAnchor.MiddleRight);
        Rect rail = new Rect(x + 2f, y + 36f, w - 4f, 6f);
        Rect grab = new Rect(x, y + 26f, w, 26f);
        // This mirrors SSlider without a card: dragSlider is keyed by the label, so two sliders
        // sharing a label would react to the same drag.
        float f = Mathf.InverseLerp(min, max, v);
        Panel(rail, new Color(1, 1, 1, .14f), 3);
        Panel(new Rect(rail.x, rail.y, rail.width * f, rail.height), Accent, 3);
        float h = Anim(grab, Hover(grab) || dragSlider == label, 11f, 0);
        float th = 18f + 4f * h;
        Panel(new Rect(rail.x + rail.width * f - th / 2f, rail.center.y - th / 2f, th, th), Color.white, (int)(th / 2f));

        Event e = Event.current;
        float before = v;
        // A left press in the grab strip starts a drag and consumes the event. A press elsewhere
        // ends a drag held by this label.
        if (e.type == EventType.MouseDown && e.button == 0)
        {
            if (grab.Contains(e.mousePosition)) { dragSlider = label; e.Use(); }
            else if (dragSlider == label) dragSlider = null;
        }
        // Used is included so the press that began the drag, already consumed above, still sets
        // the value.
        if (dragSlider == label && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag || e.type == EventType.MouseUp || e.type == EventType.Used))
            v = Mathf.Lerp(min, max, Mathf.InverseLerp(rail.x, rail.xMax, e.mousePosition.x));
        // rawType catches a release even after another control has consumed it.
        if (dragSlider == label && e.rawType == EventType.MouseUp) dragSlider = null;
        if (dragSlider == label && e.type == EventType.MouseDrag) e.Use();   // don't scroll the panel while dragging
        // Each slider takes a fixed 60 px row.
        y += 60f;
        return !Mathf.Approximately(before, v);
    }

    bool Choice(float x, ref float y, float w, string label, string[] opts, ref int pick)
    {
        Label(new Rect(x, y, w, 26f), label, 16, Text);
        // Buttons split the full width equally after 6 px gaps. For example, w = 300 with 3
        // options gives (300-12)/3 = 96.
        float bw = (w - 6 * (opts.Length - 1)) / opts.Length;
        int before = pick;
        for (int i = 0; i < opts.Length; i++)
            if (Button(new Rect(x + i * (bw + 6f), y + 32f, bw, 36f), opts[i], pick == i, 14, pick == i, 9))
                pick = i;
        // The label and the button row together take 80 px.
        y += 80f;
        return pick != before;
    }

    float Toggle(float x, float y, float w, string label, ref bool v)
    {
        Rect r = new Rect(x, y, w, 40f);
        Label(new Rect(x, y, w - 70f, 40f), label, 16, Text);
        Rect krect = new Rect(r.xMax - 56f, y + 8f, 52f, 26f);
        Panel(krect, v ? Accent : new Color(1, 1, 1, .18f), 13);
        Panel(new Rect(v ? krect.xMax - 23f : krect.x + 3f, krect.y + 3f, 20f, 20f), Color.white, 10);
        // The whole row flips v. Unlike SToggle, no change flag is returned, so callers must
        // compare the value themselves; the return is the next y, 48 lower.
        if (GUI.Button(r, GUIContent.none, sNone)) v = !v;
        return y + 48f;
    }

    // ===================================================================== json

    static string LibFile => Path.Combine(Application.persistentDataPath, "library.txt");
}
