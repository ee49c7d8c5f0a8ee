/*
 * Draws the viewer's screen-space interface each GUI event. OnGUI scales the layout to the window
 * height, sends Escape to one open layer at a time, then draws the match overlay, the home screen
 * and any dialogs in that order. Button, QuitButton and CheckUpdatesButton share one pattern: Anim
 * eases hover and press values kept in a dictionary keyed by the control's rectangle, the visible
 * box is scaled from those values, and an invisible GUI.Button over the unscaled rectangle reports
 * the click. Home draws the tab strip and hands the content area to one page method per tab. The
 * credits page reads its list from a JSON file once and rewrites the whole file after every
 * change.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
public partial class ViewerApp : MonoBehaviour
{
    /// <summary>
    /// Draws only on Repaint; on layout and input events it does nothing, so a label never takes
    /// clicks or changes hit testing.
    /// </summary>
    void Label(Rect r, string s, int size, Color col, bool bold = false, TextAnchor a = TextAnchor.MiddleLeft, bool wrap = false)
    {
        if (Event.current.type != EventType.Repaint) return;
        // The copied style is drawn with every state flag false, so the text never takes on hover
        // or active styling of its own.
        new GUIStyle(TextStyle(size, col, bold, a, wrap)).Draw(r, new GUIContent(s), false, false, false, false);
    }
    // Without a colour a label is drawn in the plain Text colour.
    void Label(Rect r, string s, int size) => Label(r, s, size, Text);
    bool Hover(Rect r) => r.Contains(Event.current.mousePosition);

    /// <summary>0‥1 that eases towards 1 while shown and back to 0 when hidden, whatever it's called —
    /// so an opening panel glides in and every panel closes the same way instead of snapping off.</summary>
    float Anim(Rect r, bool target, float speed = 11f, int salt = 0)
    {
        // The key hashes x and y at half-pixel precision plus width, height and salt, so two
        // controls with the same rectangle share one value unless their salt differs; the buttons
        // use salt 1 for the press so hover and press on one rectangle ease separately.
        int key = ((int)(r.x * 2) * 73856093) ^ ((int)(r.y * 2) * 19349663) ^ (int)r.width * 83492791 ^ (int)r.height * 40503 ^ salt * 6151;
        // A rectangle seen for the first time starts at 0, because TryGetValue leaves v at its
        // default.
        anim.TryGetValue(key, out var v);
        // Only Repaint advances the value, so the several GUI events in one frame don't speed it
        // up; at speed 11 and a step of 1/60 it moves about 0.18 per frame and takes six frames to
        // go from 0 to 1.
        if (Event.current.type == EventType.Repaint) { v = Mathf.MoveTowards(v, target ? 1f : 0f, UDt * speed); anim[key] = v; }
        // Smoothstep keeps 0, 0.5 and 1 in place and bends the rest, for example 0.25 becomes
        // about 0.16.
        return v * v * (3f - 2f * v);  // smooth in and out
    }

    /// <summary>
    /// Grows every side by px around the same centre, so a 100 by 40 rectangle grown by 5 becomes
    /// 110 by 50.
    /// </summary>
    static Rect Grow(Rect r, float px) => new Rect(r.x - px, r.y - px, r.width + px * 2, r.height + px * 2);
    /// <summary>Shrinks (or grows) <paramref name="r"/> around its own centre by a factor.</summary>
    static Rect Scaled(Rect r, float s) => new Rect(r.center.x - r.width * s / 2, r.center.y - r.height * s / 2, r.width * s, r.height * s);

    /// <summary>True while the left button is held somewhere over the control.</summary>
    bool Pressing(Rect r) { return GUI.enabled && Hover(r) && Input.GetMouseButton(0); }


    /// <summary>A button with a soft highlight around it, a little enlargement when the mouse is on it,
    /// and a press that shrinks it a touch — the feedback people expect from a normal app.</summary>
    bool Button(Rect r, string label, bool on = false, int size = 15, bool accent = false, int radius = 10)
    {
        // A disabled button never counts as hovered, so it neither glows nor grows.
        bool hover = Hover(r) && GUI.enabled;
        float a = Anim(r, hover);                 // soft highlight when the mouse is on it
        float press = Anim(r, Pressing(r), 22, 1); // quick press-down when the button is held
        // Hovered alone the box is 1.035 times its size; hovered and fully held it is 0.99,
        // slightly smaller than at rest.
        Rect b = Scaled(r, 1f + 0.035f * a - 0.045f * press);

        // Accent buttons get a wider, stronger glow and toggled-on plain buttons a fainter one;
        // plain buttons that are off get none.
        if (accent && a > 0.01f) Panel(Grow(b, 5 * a), new Color(Accent.r, Accent.g, Accent.b, 0.24f * a), radius + 5);
        else if (!accent && on && a > 0.01f) Panel(Grow(b, 3 * a), new Color(Accent.r, Accent.g, Accent.b, 0.12f * a), radius + 3);

        // An accent fill brightens towards white on hover and shifts towards a fixed darker colour
        // while held; an on button keeps a tinted accent fill; an off button goes from faint to
        // brighter white with hover.
        Color fill = accent ? Color.Lerp(Color.Lerp(Accent, Color.white, 0.22f * a), new Color(0.7f, 0.5f, 0.15f), press * 0.6f)
                            : on ? new Color(Accent.r, Accent.g, Accent.b, 0.22f + 0.1f * a)
                                 : Color.Lerp(new Color(1, 1, 1, 0.05f), new Color(1, 1, 1, 0.14f), a);
        Color edge = accent ? Color.clear : on ? new Color(Accent.r, Accent.g, Accent.b, 0.7f) : new Color(Accent.r, Accent.g, Accent.b, 0.55f * a);
        // The outline is 1 wide for a plain button that is on or visibly hovered and 0 otherwise;
        // accent buttons never get one.
        Panel(b, fill, radius, edge, (accent ? false : (on || a > 0.05f)) ? 1 : 0);

        Label(b, label, size, accent ? OnAccent : (on ? Accent : Color.Lerp(Text, Color.white, a)), true, TextAnchor.MiddleCenter);
        // The click is tested on the original r, not the scaled b, so the clickable area stays put
        // while the box animates; the sNone button adds no visuals of its own.
        return GUI.Button(r, GUIContent.none, sNone);
    }

    void OnGUI()
    {
        InitUI();
        // The layout is a fixed 1080 units tall: a 1440 high window gives a scale of 1.333, and a
        // 600 high one is clamped to 0.6, making H 1000.
        uiScale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1));
        W = Screen.width / uiScale; H = Screen.height / uiScale;
        // Watching needs both a loaded replay and a ball; without either, the home screen is drawn
        // instead of the match overlay.
        bool watching = rep != null && ball != null;
            // While the loading screen is up nothing else is drawn, and the matrix is reset before
            // returning, as at the end.
            if (LoadingScreen()) { GUI.matrix = Matrix4x4.identity; return; }

        // Nothing else registers while the mouse is taken — it owns the whole window until it's freed.
        if (freeLock && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { FreeLock(false); Event.current.Use(); }
        // Every mouse event is consumed here while the mouse is locked, so no control below can
        // react to it.
        if (freeLock && Event.current.isMouse) Event.current.Use();
        // lastMove keeps the time the mouse last moved.
        if (Input.mousePosition != lastMouse) { lastMouse = Input.mousePosition; lastMove = UTime; }
        // An Escape that stops highlights is consumed and so closes nothing else.
        if (hlOn && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { HighlightsStop(); Event.current.Use(); }
        // A single Escape closes only the topmost layer: player info first, then the studio
        // (clearing its pick before closing), then stats (clearing the selection first), then help
        // or settings, and finally leaves home for the match; while renaming, Escape is not
        // handled here.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape && renaming < 0
            && (playerInfo >= 0 || showStudio || showStats || showHelp || showSettings || home && watching))
        {
            if (playerInfo >= 0) playerInfo = -1;
            else if (showStudio) { if (pick != 0) pick = 0; else showStudio = false; GUI.FocusControl(null); }
            else if (showStats) { if (statsPick != null) statsPick = null; else showStats = false; }
            else if (showHelp || showSettings) showHelp = showSettings = false;
            else if (home && watching) home = false;
            Event.current.Use();
        }
        // Each branch that acts on Escape calls Use, which turns the event into a used one, so
        // clean view ends only on an Escape that nothing above has taken.
        if (CleanView && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        { CleanView = false; Event.current.Use(); }

        // The one hint that's always true: in free view you're looking around on your own.
        if (watching && mode == Cam.Free && !CleanView && !home && Event.current.type == EventType.Repaint)
        {
            string fl = freeLock ? "Mouse look ON   ·   Ctrl to use the mouse   ·   R back to broadcast"
                                 : "Mouse free   ·   Ctrl to lock mouse look   ·   R back to broadcast";
            var fst = TextStyle(13, Text, true);
            float fw = fst.CalcSize(new GUIContent(fl)).x + 36;
            // Centred horizontally, 196 units above the bottom edge, with 36 units of padding
            // around the text.
            Rect fp = new Rect((W - fw) / 2, H - 60 - 72 - 64, fw, 32);
            Panel(fp, new Color(0.05f, 0.07f, 0.1f, 0.78f), 12, new Color(1, 1, 1, 0.1f));
            Label(fp, fl, 13, freeLock ? Accent : Text, true, TextAnchor.MiddleCenter);
        }
        if (watching && !home && CleanView)
        {
            float since = UTime - cleanAt;
            if (since < 2.5f)
            {
                Color prev2 = GUI.color;
                // Alpha stays 1 until 2 seconds, then falls to 0 at 2.5 seconds; at 2.25 seconds
                // it is 0.5.
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01((2.5f - since) * 2f));
                Rect er = new Rect((W - 420) / 2, H - 80, 420, 40);
                Panel(er, Ink, 20);
                Label(er, "Clean view  ·  press C or Esc to show the controls", 14, Text, true, TextAnchor.MiddleCenter);
                GUI.color = prev2;
            }
            // Clean view returns here, so the HUD, dialogs, FPS counter and banner below are all
            // skipped.
            GUI.matrix = Matrix4x4.identity;
            return;
        }
        // The HUD is hidden while highlights play, but their own interface is still drawn.
        if (watching && !home) { if (!hlOn) Hud(); HighlightsUI(); }
        if (showStats && watching && !home) StatsPanel();
        // With no replay loaded the home screen always shows, whatever the home flag says.
        if (home || !watching) Home(watching);

        // Opening settings from elsewhere lands on the home Settings tab and loads the edit fields
        // the same way a tab click does; the items dialog stays open over it until saved or closed.
        if (showSettings && (!home || page != Page.Settings)) { home = true; page = Page.Settings; keyEdit = Items.ModKey; cacheEdit = Items.ExtraCache; }
        // The dialogs come after the pages so they are drawn on top of them, in this order.
        if (showSettings) SettingsDialog();
        if (showHelp) HelpDialog();
        if (confirmMulti) MultiDialog();
        if (playerInfo >= 0) PlayerInfoDialog();
        if (showUpdate) UpdateDialog();
        if (ShowFps) FpsCounter();
        if (!PulseExempt) CtlBanner();
        // The matrix is reset so other GUI code drawn after this runs unscaled.
        GUI.matrix = Matrix4x4.identity;
    }


    static string FavFile => Path.Combine(Application.persistentDataPath, "favorites.txt");

    void Home(bool watching)
    {
        // Both fade textures are built together the first time, so checking one of them is enough.
        if (fadeTex == null)
        {
            fadeTex = new Texture2D(256, 1, TextureFormat.RGBA32, false);
            fadeTex.wrapMode = TextureWrapMode.Clamp;
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                // Alpha runs from 0.7 at the left column to 0 at the right; the middle column gets
                // 0.35.
                float a = 0.70f * (1f - Mathf.SmoothStep(0f, 1f, t));
                fadeTex.SetPixel(x, 0, new Color(0, 0, 0, a));
            }
            fadeTex.Apply();
            topFade = new Texture2D(1, 128, TextureFormat.RGBA32, false);
            topFade.wrapMode = TextureWrapMode.Clamp;
            // Alpha rises from 0 in row 0 to 0.75 in row 127; texture rows count from the bottom,
            // so the dark end lands at the top of the strip.
            for (int y = 0; y < 128; y++) { float t = y / 127f; topFade.SetPixel(0, y, new Color(0, 0, 0, 0.75f * Mathf.SmoothStep(0f, 1f, t))); }
            topFade.Apply();
        }
        // While a match is loaded a 35 percent black veil dims it behind the home screen.
        if (watching) { GUI.color = new Color(0, 0, 0, 0.35f); GUI.DrawTexture(new Rect(0, 0, W, H), Texture2D.whiteTexture); GUI.color = Color.white; }
        GUI.DrawTexture(new Rect(0, 0, W * 0.75f, H), fadeTex); GUI.DrawTexture(new Rect(0, 0, W, 230), topFade);

        float pad = 64;

        Label(new Rect(pad, 44, 500, 30), "REPLAY VIEWER", 24, Text, true);
        Label(new Rect(pad + 1, 72, 500, 20), $"VRFS  ·  version {Version}", 12, Dim);

        // Quit sits at the top right; the updates button is right-aligned just below it, and the
        // back button sits 12 units to its left.
        Rect q = new Rect(W - pad - 120, 48, 120, 40);
        if (QuitButton(q)) Application.Quit();
        CheckUpdatesButton(new Rect(q.xMax - 190, q.yMax + 10, 190, 34));
        if (watching && Button(new Rect(q.x - 12 - 200, 48, 200, 40), "Back to the match", false, 15, true, 12)) home = false;

        // tabs
        var tabs = new (Page p, string name)[] { (Page.Load, "Watch"), (Page.Favorites, "Favorites"), (Page.Recent, "Recent"), (Page.Settings, "Settings"), (Page.Credits, "Credits") };
        float tx = pad, ty = 128;
        float uX = -1, uW = 0;
        foreach (var (p, name) in tabs)
        {
            var st = new GUIStyle(TextStyle(17, Text, true)); st.wordWrap = false;
            // Each tab is as wide as its measured text plus 40 units of padding, with a 4 unit gap
            // to the next.
            float tw = st.CalcSize(new GUIContent(name)).x + 40;
            Rect tr = new Rect(tx, ty, tw, 46);
            bool on = page == p, hv = Hover(tr);
            float ha = Anim(tr, hv);                          // glides in and out
            if (ha > 0.01f && !on)
                Panel(new Rect(tr.x + 4, tr.y + 4, tr.width - 8, tr.height - 10), new Color(1, 1, 1, 0.06f * ha), 10);
            Label(tr, name, 17, on ? Text : Color.Lerp(Dim, Text, ha), true, TextAnchor.MiddleCenter);
            // The underline target is the active tab inset by 14 units on each side.
            if (on) { uX = tr.x + 14; uW = tr.width - 28; }
            if (GUI.Button(tr, GUIContent.none, sNone))
            { page = p; GUI.FocusControl(null); if (p == Page.Settings) { keyEdit = Items.ModKey; cacheEdit = Items.ExtraCache; } }
            tx += tw + 4;
        }
        // The thin rule under the tabs runs from the left padding to 16 units past the last tab.
        Panel(new Rect(pad, ty + 46, tx - pad + 16, 1), new Color(1, 1, 1, 0.10f), 1);
        if (uX >= 0)
        {
            // A negative tabX means the underline has not been placed yet, so it snaps to the
            // target instead of sliding in from the edge.
            if (tabX < 0) { tabX = uX; tabW = uW; }
            // k is the same share of the remaining distance for a given elapsed time; with a step
            // of 1/60 it is about 0.21, so the underline covers about a fifth of the gap per call.
            float k = 1f - Mathf.Exp(-14f * UDt);
            tabX = Mathf.Lerp(tabX, uX, k); tabW = Mathf.Lerp(tabW, uW, k);
            Panel(new Rect(tabX, ty + 43, tabW, 3), Accent, 1);
        }

        // The content column is at most 760 wide and its height is 0; each page chooses its own
        // height.
        Rect pane = new Rect(pad, 214, Mathf.Min(760, W - 2 * pad), 0);
        switch (page)
        {
            case Page.Load: LoadPage(pane); break;
            case Page.Favorites: FavPage(pane); break;
            case Page.Settings: SettingsPage(pane); break;
            case Page.Recent: RecentPage(pane); break;
            case Page.Credits: CreditsPage(pane); break;
        }

        Label(new Rect(pad, H - 48, 900, 24), "Space  play / pause      H  controls      Esc  back", 13, new Color(1, 1, 1, 0.4f));

        // Clicking anywhere outside codeRect drops focus from the field named "code", so typing
        // stops going into it.
        if (Event.current.type == EventType.MouseDown && GUI.GetNameOfFocusedControl() == "code" && !codeRect.Contains(Event.current.mousePosition))
            GUI.FocusControl(null);
    }

    /// <summary>A button to look for a newer release by hand — or, when one is already known,
    /// to open the update dialog.</summary>
    void CheckUpdatesButton(Rect r)
    {
        // A short summary of the result sits under the button and then goes away on its own.
        float age = Time.unscaledTime - checkAt;
        // State 1 means a check is running, 2 means up to date and any higher value means the
        // check failed; a result is shown for 5 seconds and then cleared back to 0.
        if (checkState >= 2 && age > 5f) checkState = 0;

        bool busy = checkState == 1;
        bool has = UpdateAvailable;
        // One to three dots cycle three times a second.
        string label = busy ? "Checking" + new string('.', 1 + ((int)(Time.unscaledTime * 3f) % 3))
                     : has  ? "Update available"
                            : "Check for updates";

        // Hover and press feedback are turned off while a check runs.
        float ha = Anim(r, Hover(r) && !busy);
        float press = Anim(r, Pressing(r) && !busy, 22, 1);
        Rect b = Scaled(r, 1f + 0.02f * ha - 0.03f * press);

        Panel(b, Color.Lerp(new Color(1, 1, 1, 0.05f), new Color(Accent.r, Accent.g, Accent.b, 0.22f), ha),
              12, Color.Lerp(new Color(1, 1, 1, has ? 0.30f : 0.12f), Accent, Mathf.Max(ha, has ? 0.6f : 0)));
        Label(b, label, 13, Color.Lerp(has ? Accent : Dim, Color.white, ha), true, TextAnchor.MiddleCenter);
        if (has && !busy)
        {
            // A small dot with a gently breathing light — "new" without needing a badge.
            float pulse = 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 4f);
            // Alpha swings between 0.2 and 1.0 with a period of about 1.6 seconds.
            Panel(new Rect(b.x + 12, b.center.y - 4, 8, 8), new Color(Accent.r, Accent.g, Accent.b, pulse), 4);
        }
        // GUI.Button is evaluated before busy, so a click during a check is still consumed but
        // does nothing.
        if (GUI.Button(r, GUIContent.none, sNone) && !busy)
        {
            if (has) showUpdate = true; else StartCoroutine(CheckUpdate());
        }

        if (checkState >= 2)
        {
            Color prev = GUI.color;
            // The result fades in over its first sixth of a second and out over its last half
            // second; at age 4.75 its alpha is 0.5.
            GUI.color = new Color(1, 1, 1, Mathf.Clamp01((5f - age) * 2f) * Mathf.Clamp01(age * 6f));
            // The 420 wide message is right-aligned to the button's right edge, just below it.
            Label(new Rect(r.xMax - 420, r.yMax + 6, 420, 22),
                checkState == 2 ? $"You're up to date (version {Version})"
                                : "Couldn't reach the update site - try again later",
                13, checkState == 2 ? new Color(0.36f, 0.85f, 0.5f) : new Color(1f, 0.6f, 0.55f),
                true, TextAnchor.MiddleRight);
            GUI.color = prev;
        }
    }

    /// <summary>
    /// Works like Button, with hover and press easing and salt 1 for the press, but is tinted
    /// towards red on hover.
    /// </summary>
    bool QuitButton(Rect q)
    {
        float qa = Anim(q, Hover(q));
        float qp = Anim(q, Pressing(q), 22, 1);
        Rect b = Scaled(q, 1f + 0.02f * qa - 0.03f * qp);
        Panel(b, Color.Lerp(new Color(1, 1, 1, 0.05f), new Color(0.6f, 0.12f, 0.12f, 0.9f), qa),
            12, Color.Lerp(new Color(1, 1, 1, 0.12f), new Color(1f, 0.45f, 0.45f, 0.6f), qa));
        Label(b, "Quit", 15, Color.Lerp(new Color(1f, 0.7f, 0.68f), Color.white, qa), true, TextAnchor.MiddleCenter);
        return GUI.Button(q, GUIContent.none, sNone);
    }

    // ---------------- credits ----------------

    static string CreditsFile => Path.Combine(Application.persistentDataPath, "credits.json");
    /// <summary>
    /// Runs its body only once: afterwards credits is non-null even if the file is missing or
    /// unreadable. Entries that are not objects are skipped and missing fields become empty
    /// strings.
    /// </summary>
    void LoadCredits()
    {
        if (credits != null) return;
        credits = new List<CreditEntry>();
        try
        {
            if (File.Exists(CreditsFile))
                foreach (var v in Json.Arr(Json.Parse(File.ReadAllText(CreditsFile))))
                {
                    var o = Json.Obj(v);
                    if (o == null) continue;
                    credits.Add(new CreditEntry { name = Json.Str(Json.Get(o, "name")) ?? "", role = Json.Str(Json.Get(o, "role")) ?? "",
                                                  text = Json.Str(Json.Get(o, "text")) ?? "" });
                }
        }
        catch { }
        // Entries read before a parse error are kept; the built-in pair is added only when nothing
        // was read, and it stays in memory until the next save.
        if (credits.Count == 0)
        {
            credits.Add(new CreditEntry { name = "Theo Brandt", role = "Made the Replay Viewer", text = "Built this Replay Viewer — the maps, the players, the items, the cameras and everything you see here." });
            credits.Add(new CreditEntry { name = "Nilo", role = "Made the very first replay viewer", text = "Nilo made the very first version of a VRFS replay viewer. It was the inspiration for this one." });
        }
    }
    /// <summary>
    /// Rewrites the whole file from the in-memory list; a failed write is ignored and leaves the
    /// list changed in memory only.
    /// </summary>
    void SaveCredits()
    {
        try
        {
            var items = new List<string>();
            foreach (var c in credits)
                items.Add("{\"name\":" + JsonStr(c.name) + ",\"role\":" + JsonStr(c.role) + ",\"text\":" + JsonStr(c.text) + "}");
            File.WriteAllText(CreditsFile, "[" + string.Join(",", items) + "]");
        }
        catch { }
    }
    /// <summary>
    /// Backslashes are escaped first, so the ones added for quotes and newlines are not doubled;
    /// a"b becomes "a\"b".
    /// </summary>
    static string JsonStr(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\""; }

    void CreditsPage(Rect pane)
    {
        LoadCredits();
        // With three credits and one of them open for editing, the content is 124 + 124 + 252 + 84
        // = 584 tall.
        float rowH = 112, editH = 240, addH = 44;
        float total = 0;
        for (int i = 0; i < credits.Count; i++) total += (creditEdit == i ? editH : rowH) + 12;
        total += addH + 40;

        // The box fills the space down to 70 units above the bottom edge, kept between 380 and
        // 760.
        Rect box = PaneBox(pane, Mathf.Clamp(H - pane.y - 70, 380, 760), "Credits");
        Rect view = new Rect(box.x, box.y, box.width, box.height);
        // The scroll bars use GUIStyle.none so they are not drawn, and the content is never
        // shorter than the view.
        creditScroll = GUI.BeginScrollView(view, creditScroll, new Rect(0, 0, view.width - 18, Mathf.Max(total, view.height)), false, false, GUIStyle.none, GUIStyle.none);

        float y = 0;
        for (int i = 0; i < credits.Count; i++)
        {
            var c = credits[i];
            if (creditEdit == i)
            {
                Rect r = new Rect(0, y, view.width - 18, editH);
                Panel(r, new Color(Accent.r, Accent.g, Accent.b, 0.08f), 14, new Color(Accent.r, Accent.g, Accent.b, 0.4f), 1);
                Label(new Rect(r.x + 22, r.y + 10, 100, 20), "NAME", 11, Dim, true);
                // Name, role and description are capped at 60, 80 and 200 characters.
                ceditName = GUI.TextField(new Rect(r.x + 22, r.y + 30, r.width - 44, 32), ceditName, 60, sField);
                Label(new Rect(r.x + 22, r.y + 68, 100, 20), "ROLE", 11, Dim, true);
                ceditRole = GUI.TextField(new Rect(r.x + 22, r.y + 88, r.width - 44, 32), ceditRole, 80, sField);
                Label(new Rect(r.x + 22, r.y + 126, 100, 20), "DESCRIPTION", 11, Dim, true);
                ceditText = GUI.TextField(new Rect(r.x + 22, r.y + 146, r.width - 44, 42), ceditText, 200, sField);
                if (Button(new Rect(r.xMax - 230, r.yMax - 44, 100, 36), "Save", false, 14, true, 10))
                { credits[i] = new CreditEntry { name = ceditName.Trim(), role = ceditRole.Trim(), text = ceditText.Trim() }; SaveCredits(); creditEdit = -1; GUI.FocusControl(null); }
                if (Button(new Rect(r.xMax - 122, r.yMax - 44, 100, 36), "Cancel", false, 14, false, 10))
                { creditEdit = -1; GUI.FocusControl(null); }
                y += editH + 12;
            }
            else
            {
                Rect r = new Rect(0, y, view.width - 18, rowH);
                Panel(r, new Color(1, 1, 1, 0.035f), 14, new Color(1, 1, 1, 0.07f));
                Label(new Rect(r.x + 22, r.y + 14, r.width - 160, 28), c.name, 20, Text, true);
                Label(new Rect(r.x + 22, r.y + 40, r.width - 160, 20), c.role, 13, Accent, true);
                Label(new Rect(r.x + 22, r.y + 62, r.width - 44, 44), c.text, 14, Dim, false, TextAnchor.UpperLeft, true);
                // Only one row can be edited at a time, so opening another row drops the unsaved
                // text of the current one.
                if (Button(new Rect(r.xMax - 134, r.y + 12, 56, 28), "Edit", false, 12, false, 8)) { creditEdit = i; ceditName = c.name; ceditRole = c.role; ceditText = c.text; }
                // The loop stops after a removal because the following indices have shifted; an
                // open editor below the removed row moves up with its entry.
                if (Button(new Rect(r.xMax - 70, r.y + 12, 48, 28), "Remove", false, 12, false, 8)) { credits.RemoveAt(i); SaveCredits(); if (creditEdit == i) creditEdit = -1; else if (creditEdit > i) creditEdit--; break; }
                // Swapping with the neighbour saves at once; only one move happens per click. An
                // open editor on the neighbour follows it.
                if (i > 0 && Button(new Rect(r.xMax - 134, r.yMax - 40, 28, 24), "▲", false, 11, false, 6)) { var t = credits[i]; credits[i] = credits[i - 1]; credits[i - 1] = t; if (creditEdit == i - 1) creditEdit = i; SaveCredits(); break; }
                if (i < credits.Count - 1 && Button(new Rect(r.xMax - 100, r.yMax - 40, 28, 24), "▼", false, 11, false, 6)) { var t = credits[i]; credits[i] = credits[i + 1]; credits[i + 1] = t; if (creditEdit == i + 1) creditEdit = i; SaveCredits(); break; }
                y += rowH + 12;
            }
        }
        // The add button is hidden while an editor is open; the new entry opens straight in the
        // editor and is saved at once.
        if (creditEdit < 0 && Button(new Rect(0, y, 180, addH), "+  Add credit", false, 14, false, 12))
        {
            credits.Add(new CreditEntry { name = "New person", role = "Role", text = "" });
            creditEdit = credits.Count - 1; ceditName = "New person"; ceditRole = "Role"; ceditText = ""; SaveCredits();
        }
        y += addH + 8;
        // The version line follows the add button as the last item in the scrolled content.
        Label(new Rect(0, y, view.width - 18, 22), $"VRFS Replay Viewer  ·  version {Version}", 13, new Color(1, 1, 1, 0.4f));
        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws a card with a faint 1 unit halo, an accent bar and a title, and returns its content
    /// area inset 30 at the sides and 76 from the top; a card 400 tall gives a content area 300
    /// tall.
    /// </summary>
    Rect PaneBox(Rect pane, float h, string title)
    {
        Rect card = new Rect(pane.x, pane.y, pane.width, h);
        Panel(Grow(card, 1), new Color(1, 1, 1, 0.06f), 21);
        Panel(card, new Color(0.025f, 0.030f, 0.045f, 0.88f), 20, new Color(1, 1, 1, 0.08f));
        Panel(new Rect(card.x + 30, card.y + 26, 4, 26), Accent, 2);
        Label(new Rect(card.x + 44, card.y + 22, card.width - 74, 34), title, 24, Text, true);
        return new Rect(card.x + 30, card.y + 76, card.width - 60, h - 100);
    }
}
