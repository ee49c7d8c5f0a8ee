/*
 * Draws the replay viewer's Studio panel, where the user restyles the match ball, one player
 * (keyed by Studio.Who), or everyone ("*"), one slot at a time. StudioPanel runs on every GUI
 * pass. It lays out the target list and the slot tabs, then hands the area below to BadgeSettings,
 * SlotSettings or Picker according to the shared pick mode: 0 is settings, 1 is item, 2 to 4 are
 * texture maps and 5 is league badge. Edits write into looks from Studio.Own(..., true) and raise
 * stDirty. The panel saves and reapplies those edits itself, so every editor relies on stDirty
 * rather than saving directly. Say posts a footer message that StudioPanel shows for five seconds
 * of UTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Object = UnityEngine.Object;

public partial class ViewerApp : MonoBehaviour
{
    /// <summary>
    /// Runs every GUI pass; the rects depend on W and H, so the layout follows the window size each
    /// frame.
    /// </summary>
    void StudioPanel()
    {
        // Width is capped at 1000 with 20 px margins, and 160 px are left at the bottom for the
        // message strip drawn at pr.yMax + 10.
        var pw = Mathf.Min(1000, W - 40);
        var pr = new Rect(20, 76, pw, H - 76 - 160);
        Panel(pr, Ink2, 18, new Color(1, 1, 1, 0.08f));

        // ---- who ---------------------------------------------------------------
        var left = new Rect(pr.x + 16, pr.y + 16, 250, pr.height - 32);
        Label(new Rect(left.x + 4, left.y, left.width, 30), "Studio", 22, Text, true);
        Label(new Rect(left.x + 4, left.y + 30, left.width, 20), "Only in your own build", 12, Dim);

        // Two fixed targets come first. Each rig then adds its Studio.Who key once, so two rigs
        // with the same key show one row, and rigs whose key is empty are left out.
        var who = new List<(string, string, Color)> { ("*", "Everyone", Accent), ("#ball", "Match ball", Color.white) };
        foreach (var rg in rigs)
        {
            var w = Studio.Who(rg.p.name);
            if (w.Length > 0 && !who.Exists(x => x.Item1 == w))
                who.Add((w, Clean(rg.p.name), TeamCol(rg.p.TeamAt(t))));
        }
        var lr = new Rect(left.x, left.y + 62, left.width, left.height - 62);
        // The content height is 40 px per row, and the scrollbars are hidden by passing
        // GUIStyle.none.
        whoScroll = GUI.BeginScrollView(lr, whoScroll,
            new Rect(0, 0, lr.width - 4, who.Count * 40), false, false, GUIStyle.none, GUIStyle.none);
        for (var i = 0; i < who.Count; i++)
        {
            var (key, name, tint) = who[i];
            var rc = new Rect(0, i * 40, lr.width - 4, 36);
            var on = stWho == key;
            Panel(rc, on ? new Color(Accent.r, Accent.g, Accent.b, 0.18f) : Hover(rc) ? new Color(1, 1, 1, 0.07f) : new Color(1, 1, 1, 0.025f), 9,
                on ? new Color(Accent.r, Accent.g, Accent.b, 0.6f) : default, on ? 1 : 0);
            Panel(new Rect(rc.x + 12, rc.y + 12, 12, 12), tint, 6);
            Label(new Rect(rc.x + 34, rc.y, rc.width - 60, 36), name, 14, on ? Accent : Text, on, wrap: false);
            // A small accent dot marks a target that has at least one non-empty own look.
            if (Customised(key))
                Panel(new Rect(rc.xMax - 20, rc.y + 14, 8, 8), Accent, 4);
            // An invisible button is laid over the whole row so that a click anywhere on it
            // selects the target.
            if (GUI.Button(rc, GUIContent.none, sNone))
            {
                stWho = key;
                // Switching target closes any open picker and returns to the settings view.
                pick = 0;
                // The ball has only its own slot, which players don't have.
                if (key == "#ball") stSlot = "ball";
                else if (stSlot == "ball") stSlot = "boots";
                // Clearing focus stops a text field, such as the picker search, from keeping
                // keyboard input.
                GUI.FocusControl(null);
            }
        }
        GUI.EndScrollView();

        // ---- which item --------------------------------------------------------
        var body = new Rect(left.xMax + 20, pr.y + 16, pr.xMax - left.xMax - 36, pr.height - 32);
        // If stWho is not among this replay's rigs, Find returns a default tuple whose Item2 is
        // null, so the raw key is shown instead.
        Label(new Rect(body.x, body.y, body.width - 50, 30), stWho == "*" ? "Everyone" : stWho == "#ball" ? "Match ball" : who.Find(x => x.Item1 == stWho).Item2 ?? stWho, 20, Text, true);
        if (Button(new Rect(body.xMax - 36, body.y, 34, 32), "×", false, 18, false, 16))
        {
            showStudio = false;
            GUI.FocusControl(null);
        }
        Label(new Rect(body.x, body.y + 28, body.width, 20),
            stWho == "*" ? "Applies to every player, unless a player has their own look for that slot"
            : stWho == "#ball" ? "The ball in every replay" : "Just this player, in every replay they're in", 12, Dim);

        // The ball target offers only the "ball" slot.
        string[] slots = stWho == "#ball" ? new[] { "ball" } : Studio.PlayerSlots;
        var sx = body.x;
        var sy = body.y + 58;
        foreach (var slot in slots)
        {
            // Each tab is as wide as its bold 14 pt label plus 30 px.
            var w = new GUIStyle(TextStyle(14, Text, true)) { wordWrap = false }.CalcSize(new GUIContent(Studio.SlotName(slot))).x + 30;
            // A tab that would overflow moves to a new row 40 px lower. The first tab in a row is
            // placed even if it is too wide, so layout cannot loop on one wide tab.
            if (sx + w > body.xMax && sx > body.x) { sx = body.x; sy += 40; }
            if (Button(new Rect(sx, sy, w, 34), Studio.SlotName(slot), stSlot == slot, 14, false))
            {
                stSlot = slot;
                pick = 0;
                GUI.FocusControl(null);
            }
            // A dot on the tab shows that this target has its own non-empty look for that slot.
            if (Studio.Own(stWho, slot) is { Empty: false })
                Panel(new Rect(sx + w - 9, sy + 3, 7, 7), Accent, 3);
            sx += w + 6;
        }

        // The editor area starts 50 px below the last row of tabs, so it moves down when the tabs
        // wrap.
        var inner = new Rect(body.x, sy + 50, body.width, body.yMax - sy - 50);
        // The badge slot has its own editor; every other slot uses the shared item, texture and
        // look editor.
        if (pick == 0)
        {
            if (stSlot == "badge") BadgeSettings(inner);
            else SlotSettings(inner);
        }
        else Picker(inner);

        // ---- footer ------------------------------------------------------------
        if (stMsg != null && UTime - stMsgAt < 5)
        {
            var fr = new Rect(pr.x + 16, pr.yMax + 10, pr.width - 32, 34);
            Panel(fr, new Color(0.08f, 0.1f, 0.16f, 0.97f), 10, new Color(1, 1, 1, 0.1f));
            Label(fr, stMsg, 14, Text, true, TextAnchor.MiddleCenter);
        }
        // Save and reapply wait while dragSlider is set. Slider drags then write to disk and
        // re-dress once after release, instead of on every frame of the drag.
        if (stDirty && dragSlider == null)
        {
            stDirty = false;
            Studio.Save();
            ApplyStudio();
        }
    }

    /// <summary>
    /// Returns true as soon as any slot for the target has a non-empty own look; the ball checks
    /// only its "ball" slot.
    /// </summary>
    bool Customised(string who)
    {
        foreach (var slot in who == "#ball" ? new[] { "ball" } : Studio.PlayerSlots)
            if (Studio.Own(who, slot) is { Empty: false })
                return true;
        return false;
    }

    /// <summary>
    /// The time is stored so that StudioPanel can hide the message after five seconds.
    /// </summary>
    void Say(string m)
    {
        stMsg = m;
        stMsgAt = UTime;
    }

    /// <summary>What <paramref name="who"/> originally wears in a slot in this replay, or null
    /// for nothing or a default item.</summary>
    string OriginalOf(string who, string slot)
    {
        // For the ball, the replay's ball name counts as original unless IsDefaultBall says it is
        // a default.
        if (who == "#ball") return IsDefaultBall(rep?.ballName) ? null : rep.ballName;
        // The first rig with a matching key and a real item wins. Empty values count as nothing,
        // and keys starting with "def_" in any case count as default, so "DEF_hat" also gives
        // null.
        foreach (var r in rigs)
            if (Studio.Who(r.p.name) == who && r.p.clothes.TryGetValue(slot, out var k) &&
                !string.IsNullOrEmpty(k) && !k.StartsWith("def_", StringComparison.OrdinalIgnoreCase))
                return k;
        return null;
    }

    /// <summary>The item a slot is showing right now, i.e. what "Export" should export;
    /// null if there is none.</summary>
    string WornNow(string who, string slot)
    {
        // The ball exports whatever BallKey makes of the replay's ball name.
        if (who == "#ball") return BallKey(rep?.ballName);
        // For everyone there is no single original, so only an explicit own item counts. Both null
        // (original) and "" (taken off) give null.
        if (who == "*") return Studio.Own(who, slot)?.item is { } own && own != "" ? own : null;
        // For a player, Studio.Item resolves the shown item from their look, with this replay's
        // original as the fallback.
        return Studio.Item(who, slot, OriginalOf(who, slot));
    }

    /// <summary>
    /// lk is the target's own look, or a fresh blank one that is not stored. Writes therefore go
    /// through Studio.Own(..., true), and eff from Studio.Get supplies the values that rows show
    /// when lk has none.
    /// </summary>
    void SlotSettings(Rect b)
    {
        var lk = Studio.Own(stWho, stSlot) ?? new Studio.Look();
        var eff = Studio.Get(stWho, stSlot) ?? new Studio.Look();
        var x = b.x;
        var y = b.y;
        var w = b.width;

        // ---- ITEM - everything but the shirt -----------------------------------
        if (stSlot != "shirt")
        {
            y = Section(x, y, w, "ITEM");
            var orig = OriginalOf(stWho, stSlot);
            // item has three states: null means original, "" means taken off, and any other value
            // is an item key shown by its name.
            var name = lk.item == null
                ? stWho == "*" ? "Original  (each player's own)"
                    : "Original  (" + (orig != null ? Studio.ItemName(orig) : stSlot == "ball" ? "default ball" : "nothing") + ")"
                : lk.item == "" ? "None  (taken off)"
                : Studio.ItemName(lk.item);
            Label(new Rect(x, y, w - 390, 40), name, 17, lk.item == null ? Text : Accent, true);
            // Original stores null and None stores "", which keeps the two states apart for
            // WornNow and the label above.
            if (Button(new Rect(x + w - 384, y, 110, 38), "Original", lk.item == null, 13)) { Studio.Own(stWho, stSlot, true).item = null; Changed(); }
            if (Button(new Rect(x + w - 268, y, 90, 38), "None", lk.item == "", 13)) { Studio.Own(stWho, stSlot, true).item = ""; Changed(); }
            // Opening the item picker resets the search text and scroll so that a previous search
            // doesn't filter the new list.
            if (Button(new Rect(x + w - 172, y, 172, 38), "Choose item…", false, 13, true))
            {
                pick = 1;
                pickSearch = "";
                pickScroll = Vector2.zero;
                GUI.FocusControl(null);
            }
            y += 56;
        }

        // ---- TEXTURES - the slot's pictures ------------------------------------
        y = Section(x, y, w, stSlot == "shirt" ? "SHIRT PICTURE  (the kit texture)" : "TEXTURES  (PNG / JPG from the Studio\\textures folder)");
        // The numbers 2, 3 and 4 become the pick mode when Choose is pressed. Picker maps 2 to
        // tex, 3 to normal, and any other texture mode to gloss.
        TexRow(x, ref y, w, stSlot == "shirt" ? "Shirt" : "Albedo / colour", lk.tex, eff.tex, 2, v => Studio.Own(stWho, stSlot, true).tex = v);
        if (stSlot != "shirt")
        {
            TexRow(x, ref y, w, "Normal map", lk.normal, eff.normal, 3, v => Studio.Own(stWho, stSlot, true).normal = v);
            TexRow(x, ref y, w, "Metallic (R) / gloss (A)", lk.gloss, eff.gloss, 4, v => Studio.Own(stWho, stSlot, true).gloss = v);

            // ---- LOOK - tint, metallic, smoothness -----------------------------
            y += 6;
            y = Section(x, y, w, "LOOK");
            Label(new Rect(x, y, 150, 36), "Tint", 16, Text);
            var cx = x + 150;
            foreach (var (tname, tint) in Tints)
            {
                var rc = new Rect(cx, y + 3, 30, 30);
                // maxColorComponent looks only at r, g and b and keeps the sign. Checking both
                // differences therefore means every channel is within 0.01. For example, 0.505
                // against 0.5 passes both ways.
                var sel = lk.tint is Color c && (c - tint).maxColorComponent < 0.01f && (tint - c).maxColorComponent < 0.01f;
                Panel(Grow(rc, sel ? 3 : 0), sel ? Accent : new Color(1, 1, 1, Hover(rc) ? 0.5f : 0.15f), 9);
                Panel(Grow(rc, -2), tint, 8);
                if (GUI.Button(rc, GUIContent.none, sNone))
                {
                    Studio.Own(stWho, stSlot, true).tint = tint;
                    Changed();
                }
                cx += 36;
            }
            // Off clears the tint only on a look that already exists; it never creates an empty
            // one.
            if (Button(new Rect(cx + 6, y + 2, 70, 32), "Off", lk.tint == null, 12, false, 8))
            {
                if (Studio.Own(stWho, stSlot) is { } o)
                {
                    o.tint = null;
                    Changed();
                }
            }
            y += 50;

            var half = (w - 30) / 2;
            var sy = y;
            // The sliders start from the own value, then the effective one, then 0 for metallic
            // and 0.5 for smoothness. The value label reads "original" until an own value is set.
            var metal = lk.metal ?? eff.metal ?? 0f;
            var smooth = lk.smooth ?? eff.smooth ?? 0.5f;
            // Slider edits set stDirty directly; this is the same flag Changed sets.
            if (Slider(x, ref y, half - 40, "Metallic", ref metal, 0, 1, lk.metal == null ? "original" : metal.ToString("0.00")))
            {
                Studio.Own(stWho, stSlot, true).metal = metal;
                stDirty = true;
            }
            // This × shows only when lk.metal is set, which means lk is the stored look, so
            // clearing it in place takes effect.
            if (lk.metal != null && Button(new Rect(x + half - 32, sy + 22, 30, 30), "×", false, 15, false, 15))
            {
                lk.metal = null;
                Changed();
            }
            // The smoothness slider starts at the same top, sy, so the two sliders sit side by
            // side while y follows the first.
            var py = sy;
            if (Slider(x + half + 30, ref py, half - 40, "Smoothness", ref smooth, 0, 1, lk.smooth == null ? "original" : smooth.ToString("0.00")))
            {
                Studio.Own(stWho, stSlot, true).smooth = smooth;
                stDirty = true;
            }
            if (lk.smooth != null && Button(new Rect(x + w - 32, sy + 22, 30, 30), "×", false, 15, false, 15))
            {
                lk.smooth = null;
                Changed();
            }
        }

        // ---- footer ------------------------------------------------------------
        var fy = b.yMax - 44;
        // The folder is created first so that the opened file URL points at something. Backslashes
        // become forward slashes for the URL.
        if (Button(new Rect(x, fy, 190, 42), "Open textures folder", false, 13, false, 10))
        {
            Directory.CreateDirectory(Studio.TexDir);
            Application.OpenURL("file:///" + Studio.TexDir.Replace('\\', '/'));
        }
        if (Button(new Rect(x + 198, fy, 150, 42), "Reload pictures", false, 13, false, 10))
        {
            Studio.ReloadTextures();
            ApplyStudio();
            Say("Pictures reloaded from the textures folder");
        }
        // The shirt slot has no export because it has no item of its own.
        if (stSlot != "shirt" && Button(new Rect(x + 356, fy, 210, 42), "Export item + UV map", false, 13, false, 10))
        {
            var ex = WornNow(stWho, stSlot);
            if (ex == null)
                Say(stWho == "*" ? "Pick a player (or choose an item here) to export what they wear" : "Nothing is worn in this slot (the default can't be exported)");
            else
            {
                // Each export goes into a folder under ExportDir named after the item key.
                var dir = Path.Combine(Studio.ExportDir, ex);
                // A false result is reported as the item not being downloaded yet; the right-hand
                // copy is attempted only after the main export succeeds.
                if (Items.Export(ex, dir))
                {
                    // Hats, glasses, mouth items and the ball have no right-hand copy; every other item does.
                    if (stSlot != "hat" && stSlot != "glass" && stSlot != "mouth" && stSlot != "ball")
                        Items.Export(ex + "r", dir + "_right");
                    // The export folder is opened in the system file browser.
                    Application.OpenURL("file:///" + dir.Replace('\\', '/'));
                    Say("Exported " + Studio.ItemName(ex) + ": its pictures, uv_layout.png and model.obj");
                }
                else Say("That item hasn't downloaded yet - try again in a moment");
            }
        }
        // ResetSlot is followed by an immediate reapply and does not wait on stDirty.
        if (Button(new Rect(b.xMax - 150, fy, 150, 42), "Reset slot", false, 13, false, 10))
        {
            Studio.ResetSlot(stWho, stSlot);
            ApplyStudio();
            Say(Studio.SlotName(stSlot) + " is back to the original");
        }
    }

    /// <summary>
    /// Returns the badge of the first rig with this key. A result of 0 means either that no rig
    /// matched or that the player has no badge.
    /// </summary>
    int OriginalBadge(string who)
    {
        foreach (var r in rigs)
            if (Studio.Who(r.p.name) == who)
                return r.p.badge;
        return 0;
    }

    void BadgeSettings(Rect b)
    {
        var lk = Studio.Own(stWho, "badge");
        var bx = b.x;
        var y = b.y;
        var w = b.width;
        y = Section(bx, y, w, "BADGE  (next to the name, and in the players list)");

        // Everyone gets -1, so no single original badge is named or drawn.
        var orig = stWho == "*" ? -1 : OriginalBadge(stWho);
        // badge null means original, 0 means taken off, and any other number is a badge id.
        var name = lk?.badge is int bd
            ? bd == 0 ? "None  (badge taken off)" : Badges.Name(bd)
            : stWho != "*" ? "Original  (" + (orig > 0 ? Badges.Name(orig) : "no badge") + ")"
            : "Original  (each player's own)";
        // The preview shows the own badge, else the original if it is above 0, else id 0. For
        // example, with no own look and an original of 3 it draws Badges.Tex(3); a null texture
        // skips the picture.
        var shown = Badges.Tex(lk?.badge ?? (orig > 0 ? orig : 0));
        var imgw = 0f;
        if (shown != null)
        {
            var ih = 26f;
            // The picture is scaled to 26 px tall by its aspect ratio; a 64×32 texture becomes 52
            // px wide, plus a 10 px gap before the label.
            imgw = ih * shown.width / shown.height;
            // Textures are drawn only on the Repaint event, as the other passes don't draw.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(bx, y + 6, imgw, ih), shown, ScaleMode.ScaleToFit, true);
            imgw += 10;
        }
        Label(new Rect(bx + imgw, y, w - 300 - imgw, 40), name, 17, lk?.badge == null ? Text : Accent, true);
        if (Button(new Rect(bx + w - 202, y, 110, 38), "Original", lk?.badge == null, 13, false, 9))
        {
            // Original sets the badge back to null without creating a look; Changed still marks
            // the panel dirty.
            if (Studio.Own(stWho, "badge") is { } o) o.badge = null;
            Changed();
        }
        if (Button(new Rect(bx + w - 86, y, 86, 38), "None", lk?.badge == 0, 13, false, 9))
        {
            Studio.Own(stWho, "badge", true).badge = 0;
            Changed();
        }
        y += 58;

        y = Section(bx, y, w, "GAME BADGES");
        // Three columns with 8 px gaps share the width, and each row is 52 px tall.
        var cell = (w - 16) / 3f;
        for (var i = 0; i < GameBadges.Length; i++)
        {
            var id = GameBadges[i];
            var rc = new Rect(bx + (i % 3) * (cell + 8), y + (i / 3) * 52, cell, 46);
            var on = lk?.badge == id;
            Panel(rc, on ? new Color(Accent.r, Accent.g, Accent.b, 0.18f) : Hover(rc) ? new Color(1, 1, 1, 0.08f) : new Color(1, 1, 1, 0.03f), 10,
                on ? new Color(Accent.r, Accent.g, Accent.b, 0.7f) : new Color(1, 1, 1, 0.06f));
            var img = Badges.Tex(id);
            var iw = 24f;
            if (img != null)
            {
                // Badge id 1 is drawn 24 px tall and the others 20 px.
                float ih = id == 1 ? 24 : 20;
                iw = ih * img.width / img.height;
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(new Rect(rc.x + 12, rc.y + (46 - ih) / 2f, iw, ih), img, ScaleMode.ScaleToFit, true);
            }
            Label(new Rect(rc.x + 22 + iw, rc.y, rc.width - 34 - iw, 46), Badges.Name(id), 14, on ? Accent : Text, on);
            if (GUI.Button(rc, GUIContent.none, sNone))
            {
                Studio.Own(stWho, "badge", true).badge = id;
                Changed();
                Say(Badges.Name(id) + " -> " + (stWho == "*" ? "everyone" : "this player"));
            }
        }
        y += 118;

        y = Section(bx, y, w, "LEAGUE BADGES");
        // Ids above 7 are treated as league badges, so the label and accent colour reflect a
        // chosen league badge only.
        Label(new Rect(bx, y, w - 200, 38), lk?.badge is int lb && lb > 7 ? Badges.Name(lb) : "Any league's badge (owner, champion, staff...)",
            15, lk?.badge is int lb2 && lb2 > 7 ? Accent : Dim, lk?.badge is int lb3 && lb3 > 7);
        if (Button(new Rect(bx + w - 190, y, 190, 38), "Choose league badge...", false, 13, true))
        {
            // Mode 5 opens the league badge list in Picker. Its choice is written to stSlot, which
            // is "badge" here.
            pick = 5;
            pickSearch = "";
            pickScroll = Vector2.zero;
            GUI.FocusControl(null);
        }

        var fy = b.yMax - 44;
        if (Button(new Rect(b.xMax - 150, fy, 150, 42), "Reset badge", false, 13, false, 10))
        {
            Studio.ResetSlot(stWho, "badge");
            ApplyStudio();
            Say("Badge is back to the original");
        }
    }

    /// <summary>One texture row: what's chosen, plus Paste, Choose and Clear.</summary>
    void TexRow(float x, ref float y, float w, string label, string own, string merged, int mode, Action<string> set)
    {
        Label(new Rect(x, y, 230, 38), label, 16, Text);
        var show = own ?? (merged != null ? merged + "  (everyone)" : "original");
        var missing = own != null && !File.Exists(Path.Combine(Studio.TexDir, own));
        Label(new Rect(x + 230, y, w - 230 - 300, 38), missing ? own + "  (file missing)" : show, 14,
            missing ? new Color(1, 0.55f, 0.5f) : own != null ? Accent : Dim, own != null);
        if (Button(new Rect(x + w - 300, y + 2, 100, 34), "Paste", false, 13, false, 8))
        {
            var pasted = Studio.Paste();
            if (pasted.Count > 0)
            {
                set(pasted[0]);
                Changed();
                Say("Pasted " + pasted[0] + " → " + label);
            }
            else Say("Nothing to paste - copy an image (or PNG / JPG / WebP files) first");
        }
        if (Button(new Rect(x + w - 194, y + 2, 110, 34), "Choose…", false, 13, false, 8))
        {
            pick = mode;
            pickSearch = "";
            pickScroll = Vector2.zero;
            // The file list is read once when the picker opens and reused while it stays open.
            pickFiles = Studio.TextureFiles();
            GUI.FocusControl(null);
        }
        // Clear appears only when the target has its own value, so an inherited texture cannot be
        // cleared from here.
        if (own != null && Button(new Rect(x + w - 78, y + 2, 78, 34), "Clear", false, 13, false, 8))
        {
            set(null);
            Changed();
        }
        y += 46;
    }

    /// <summary>
    /// Builds a filtered list for the current pick mode, draws only the rows in view, and writes
    /// the clicked id into the look for stWho and stSlot before returning to settings.
    /// </summary>
    void Picker(Rect b)
    {
        var item = pick == 1;
        var league = pick == 5;
        Label(new Rect(b.x, b.y, b.width - 120, 30),
            league ? "Choose a league badge" : item ? "Choose " + Studio.SlotName(stSlot).ToLowerInvariant() : pick == 2 ? "Choose the picture" : pick == 3 ? "Choose the normal map" : "Choose the metallic / gloss map",
            17, Text, true);
        if (Button(new Rect(b.xMax - 110, b.y - 2, 110, 34), "Back", false, 13))
        {
            pick = 0;
            GUI.FocusControl(null);
        }
        // Pasting is offered only for picture modes. The file list is re-read afterwards so new
        // files show up at once.
        if (!item && !league && Button(new Rect(b.xMax - 300, b.y - 2, 180, 34), "Paste from clipboard", false, 13, true))
        {
            var pasted = Studio.Paste();
            pickFiles = Studio.TextureFiles();
            Say(pasted.Count > 0 ? "Added " + string.Join(", ", pasted) : "Nothing to paste - copy an image (or PNG / JPG / WebP files) first");
        }

        GUI.SetNextControlName("studioSearch");
        // Search input is capped at 60 characters.
        pickSearch = GUI.TextField(new Rect(b.x, b.y + 40, b.width, 44), pickSearch ?? "", 60, new GUIStyle(sField) { fontSize = 17 });
        // The placeholder is drawn only on Repaint and only while the field is empty.
        if (string.IsNullOrEmpty(pickSearch) && Event.current.type == EventType.Repaint)
            Label(new Rect(b.x + 20, b.y + 40, b.width, 44), "Search…", 16, new Color(1, 1, 1, 0.3f));
        // The trimmed, lower-cased query matches anywhere in a name; an empty query keeps
        // everything.
        var q = (pickSearch ?? "").Trim().ToLowerInvariant();

        var list = new List<(string Id, string Label, string Note)>();
        if (league)
        {
            var ids = new List<int>(BadgeNames.League.Keys);
            // League badges are sorted by name with ordinal comparison, so capitals sort before
            // lower case.
            ids.Sort((p1, p2) => string.CompareOrdinal(BadgeNames.League[p1], BadgeNames.League[p2]));
            foreach (var id in ids)
            {
                var nm = BadgeNames.League[id];
                if (q == "" || nm.ToLowerInvariant().Contains(q))
                    list.Add((id.ToString(), nm, "#" + id));
            }
        }
        else if (item)
        {
            // Catalog entries are limited to the slot's category and match on either the name or
            // the key.
            var cat = Studio.SlotCat(stSlot);
            foreach (var (k, nm, c) in Studio.Catalog)
                if (c == cat && (q == "" || nm.ToLowerInvariant().Contains(q) || k.ToLowerInvariant().Contains(q)))
                    list.Add((k, nm, k));
        }
        else
            foreach (var f in pickFiles)
                if (q == "" || f.ToLowerInvariant().Contains(q))
                    list.Add((f, f, null));

        var lr = new Rect(b.x, b.y + 96, b.width, b.height - 96);
        // An empty list shows a reason and returns before opening the scroll view, so there is no
        // unmatched EndScrollView.
        if (list.Count == 0)
        {
            Label(new Rect(lr.x, lr.y + 10, lr.width, 60),
                item ? Studio.Catalog.Count == 0 ? "The item catalog (Studio\\catalog.json) is missing." : "No items match."
                     : league ? "No league badges match."
                     : "No pictures here yet. Copy an image and click Paste from clipboard, or put PNG / JPG / WebP files in the textures folder.",
                15, Dim, false, TextAnchor.UpperLeft, true);
            return;
        }
        pickScroll = GUI.BeginScrollView(lr, pickScroll, new Rect(0, 0, lr.width - 16, list.Count * 40), false, true);
        // Only visible rows are drawn, with one extra row before and a few after. For example,
        // scrolling to 400 in a 300 px view draws rows 9 to 18.
        var first = Mathf.Max(0, (int)(pickScroll.y / 40) - 1);
        var last = Mathf.Min(list.Count, first + (int)(lr.height / 40) + 3);
        for (var i = first; i < last; i++)
        {
            var rc = new Rect(0, i * 40, lr.width - 20, 36);
            Panel(rc, Hover(rc) ? new Color(1, 1, 1, 0.08f) : new Color(1, 1, 1, 0.025f), 8);
            var textX = 14f;
            if (league)
            {
                // The badge's image; its number goes at the right.
                textX = 70;
                // The id string was built from an int key, so it parses back to the badge number.
                var img = Badges.Tex(int.Parse(list[i].Id));
                if (img != null)
                {
                    var ih = 20f;
                    var iw = ih * img.width / img.height;
                    if (Event.current.type == EventType.Repaint)
                        GUI.DrawTexture(new Rect(rc.x + 12, rc.y + (rc.height - ih) / 2, iw, ih), img, ScaleMode.ScaleToFit, true);
                    textX = 22 + iw;
                }
            }
            Label(new Rect(rc.x + textX, rc.y, rc.width * 0.6f, rc.height), list[i].Label, 15, Text, true);
            if (list[i].Note != null)
                Label(new Rect(rc.x + rc.width * 0.6f, rc.y, rc.width * 0.4f - 14, rc.height), list[i].Note, 12, Dim, false, TextAnchor.MiddleRight);
            if (GUI.Button(rc, GUIContent.none, sNone))
            {
                var lk = Studio.Own(stWho, stSlot, true);
                var v = list[i].Id;
                // Mode 5 stores a number, mode 1 an item key, and the other modes a file name in
                // the matching map field.
                if (pick == 5) lk.badge = int.Parse(v);
                else if (item) lk.item = v;
                else if (pick == 2) lk.tex = v;
                else if (pick == 3) lk.normal = v;
                else lk.gloss = v;
                pick = 0;
                GUI.FocusControl(null);
                Changed();
                // Items and badges are named by their label, and pictures by their file name.
                Say((item | league ? list[i].Label : v) + " → " + Studio.SlotName(stSlot));
            }
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Only marks the panel dirty; StudioPanel saves and reapplies at the end of the pass.
    /// </summary>
    void Changed() => stDirty = true;

    /// <summary>
    /// Does nothing without a loaded replay. Otherwise it re-dresses the ball, or the rigs matching
    /// the selected target, which is every rig for "*".
    /// </summary>
    void ApplyStudio()
    {
        if (rep == null) return;
        if (stWho == "#ball")
        {
            RedressBall();
            return;
        }
        foreach (var r in rigs)
            if (stWho == "*" || Studio.Who(r.p.name) == stWho)
                r.Redress();
    }
}
