/*
 * Keeps per-player, per-slot look overrides in memory, read lazily from Studio/studio.json on
 * first use and written back whole by Save. Get lays a player's own look over the "*" look field
 * by field, and Item, Badge and Skin read that merged view to swap an item key, a badge number or
 * a renderer's materials. Textures come from Studio/textures/, which TextureFiles (turning webp
 * into PNG with ffmpeg) and Paste (a PowerShell clipboard script) fill by starting hidden
 * processes through WinRun. The catalogue of item names is read once from catalog.json, and
 * Tonemap is a separate camera component that applies an exposure shader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

// Studio: the looks players' characters wear, slot by slot.
//
// Who a look is for is the player's nickname, lower-cased, with "*" for every player. The ball is
// one look under the name "#ball", which the "*" looks don't reach.
public static class Studio {
    public const bool On = false;

    public const string Everyone = "*";
    public const string Ball = "#ball";
    /// <summary>
    /// Stored as an item, this means the slot is worn empty; Item turns it into null, while a null
    /// item means there is no override at all.
    /// </summary>
    public const string None = "";

    /// <summary>
    /// Every field is nullable and null means "not set here", so Get can fall back to the "*" look
    /// one field at a time; Empty is true only when all eight fields are null, and Save leaves such
    /// looks out.
    /// </summary>
    public class Look {
        public string item;      // what the slot is filled with: an item key, or "" for nothing
        public string tex;       // a picture from Studio/textures/ as the albedo
        public string normal;    // another picture, as a bump map
        public string gloss;     // another picture, as a gloss map
        /// <summary>
        /// Only r, g and b are saved, and Load rebuilds the colour with alpha 1.
        /// </summary>
        public Color? tint;
        public float? metal;
        /// <summary>
        /// Save keeps three decimals, so 0.12345 is stored as 0.123.
        /// </summary>
        public float? smooth;
        /// <summary>
        /// Load truncates the JSON number, so 3.9 comes back as 3.
        /// </summary>
        public int? badge;
        public bool Empty =>
            item == null && tex == null && normal == null && gloss == null && !tint.HasValue &&
            !metal.HasValue && !smooth.HasValue && !badge.HasValue;
    }

    /// <summary>
    /// Maps who to slot to Look; it stays null until the Looks property first loads it.
    /// </summary>
    private static Dictionary<string, Dictionary<string, Look>> looks;
    /// <summary>
    /// Filled once by Catalog and never reloaded afterwards.
    /// </summary>
    private static List<(string key, string name, string kind)> catalog;

    /// <summary>
    /// "ball" is not listed here, because the ball's look lives under Ball rather than under a
    /// player.
    /// </summary>
    public static readonly string[] PlayerSlots = {
        "hat", "glass", "mouth", "boots", "shinpads", "glove", "shirt", "badge"
    };

    /// <summary>
    /// Gives display names; an unknown key is returned unchanged.
    /// </summary>
    public static string SlotName(string s) {
        switch (s) {
            case "hat": return "Hat";
            case "glass": return "Glasses";
            case "mouth": return "Mask";
            case "boots": return "Boots";
            case "shinpads": return "Shin pads";
            case "glove": return "Gloves";
            case "shirt": return "Shirt";
            case "ball": return "Ball";
            case "badge": return "Badge";
            default: return s;
        }
    }

    // Which folder of the catalogue a slot's items are filed under.
    public static string SlotCat(string s) {
        switch (s) {
            case "hat": return "Hats";
            case "glass": return "Glasses";
            case "mouth": return "Masks";
            case "boots": return "Boots";
            case "shinpads": return "Shin Pads";
            case "glove": return "Gloves";
            case "ball": return "Balls";
            // "shirt" and "badge", like any unknown key, have no folder and give null.
            default: return null;
        }
    }

    /// <summary>
    /// For a dataPath of C:/Game/Game_Data this gives C:/Game/Studio; "." is used when
    /// GetDirectoryName returns null.
    /// </summary>
    public static string Dir =>
        Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", "Studio");
    public static string TexDir => Path.Combine(Dir, "textures");
    public static string ExportDir => Path.Combine(Dir, "exports");
    private static string SaveFile => Path.Combine(Dir, "studio.json");

    /// <summary>
    /// Every member goes through here, so the save file is read on first use; Load always leaves
    /// looks non-null, even when reading fails.
    /// </summary>
    private static Dictionary<string, Dictionary<string, Look>> Looks {
        get { if (looks == null) Load(); return looks; }
    }

    /// <summary>
    /// For example, "  Bob " becomes "bob", and null becomes "".
    /// </summary>
    public static string Who(string playerName) =>
        (playerName ?? "").Trim().ToLowerInvariant();

    // A player's own look, else the one everybody shares, field by field.
    public static Look Get(string who, string slot) {
        // For example, an own look {tex:"a.png"} and a "*" look {tex:"b.png", tint:red} merge to
        // tex "a.png" with tint red. The result is a new Look, so editing it changes neither
        // stored look.
        Looks.TryGetValue(who, out var mine);
        Look mineSlot = null, any = null;
        mine?.TryGetValue(slot, out mineSlot);
        if (who != Ball && Looks.TryGetValue(Everyone, out var every))
            every.TryGetValue(slot, out any);
        // Null only when neither look exists; a look that exists but is empty still yields an
        // all-null Look.
        if (mineSlot == null && any == null) return null;
        mineSlot = mineSlot ?? new Look();
        any = any ?? new Look();
        return new Look {
            item = mineSlot.item ?? any.item, tex = mineSlot.tex ?? any.tex,
            normal = mineSlot.normal ?? any.normal, gloss = mineSlot.gloss ?? any.gloss,
            tint = mineSlot.tint ?? any.tint,
            metal = mineSlot.metal ?? any.metal, smooth = mineSlot.smooth ?? any.smooth,
            badge = mineSlot.badge ?? any.badge
        };
    }

    /// <summary>
    /// Returns the stored Look itself, unlike Get, so callers can edit it in place and then call
    /// Save. With make true, missing who and slot entries are created; without it the method
    /// returns null.
    /// </summary>
    public static Look Own(string who, string slot, bool make = false) {
        if (!Looks.TryGetValue(who, out var mine)) {
            if (!make) return null;
            Looks[who] = mine = new Dictionary<string, Look>();
        }
        if (!mine.TryGetValue(slot, out var look)) {
            if (!make) return null;
            mine[slot] = look = new Look();
        }
        return look;
    }

    /// <summary>
    /// Removes only the player's own entry, so any "*" look for that slot shows through Get again;
    /// Save runs even when nothing was removed.
    /// </summary>
    public static void ResetSlot(string who, string slot) {
        if (Looks.TryGetValue(who, out var mine)) mine.Remove(slot);
        Save();
    }

    // ---- what is folded over a body --------------------------------------------------------------
    // An item set to "" comes back null: the slot is worn empty.

    public static string Item(string who, string slot, string original) {
        // There are three outcomes: no override returns original, None returns null, and anything
        // else returns the override key.
        var look = Get(who, slot);
        if (look == null || look.item == null) return original;
        return look.item == None ? null : look.item;
    }

    /// <summary>
    /// Falls back to original when there is no look or its badge is unset.
    /// </summary>
    public static int Badge(string who, int original) =>
        Get(who, "badge")?.badge ?? original;

    // ---- textures ------------------------------------------------------------------------------
    // Pictures read straight off Studio/textures/ and cached by file, colour space and modified time.

    private static readonly Dictionary<string, (DateTime when, Texture2D tex)> texCache =
        new Dictionary<string, (DateTime, Texture2D)>();

    // Webp files are turned into PNG first, since only PNG and JPEG are listed.
    public static List<string> TextureFiles() {
        // Errors are caught, so if the folder fails the caller gets whatever had been listed up to
        // that point.
        var files = new List<string>();
        try {
            Directory.CreateDirectory(TexDir);
            // A webp whose PNG already exists is skipped, so each file is converted only once.
            foreach (var file in Directory.GetFiles(TexDir, "*.webp"))
                if (!File.Exists(Path.ChangeExtension(file, ".png"))) WebpToPng(file);
            foreach (var file in Directory.GetFiles(TexDir)) {
                var e = Path.GetExtension(file).ToLowerInvariant();
                if (e == ".png" || e == ".jpg" || e == ".jpeg") files.Add(Path.GetFileName(file));
            }
        } catch {}
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    /// <summary>
    /// Needs ffmpeg.exe inside Studio, and without it returns false. "-y" lets ffmpeg overwrite the
    /// PNG, and success is judged by the PNG existing afterwards rather than by ffmpeg's exit code.
    /// </summary>
    private static bool WebpToPng(string file) {
        var ffmpeg = Path.Combine(Dir, "ffmpeg.exe");
        if (!File.Exists(ffmpeg)) return false;
        Run(ffmpeg, "-y -loglevel error -i \"" + file + "\" \"" + Path.ChangeExtension(file, ".png") + "\"",
            20000, Path.ChangeExtension(file, ".png"));
        return File.Exists(Path.ChangeExtension(file, ".png"));
    }

    // Hidden, waiting up to ms for the file the program is supposed to make.
    private static void Run(string exe, string args, int ms, string waitFor) {
        // Problems are only logged, either a failed start or a missing output file, and callers
        // check the file themselves.
        if (!WinRun.Start(exe, args, null, true, ms, out var err)) {
            Debug.LogWarning("[studio] couldn't run " + exe + ": error " + err);
            return;
        }
        if (!File.Exists(waitFor))
            Debug.LogWarning("[studio] " + Path.GetFileName(exe) + " made no " + Path.GetFileName(waitFor));
    }

    // What's on the clipboard, into Studio/textures/: the picture files copied or, failing that,
    // the bitmap itself as PNG. PowerShell runs it in a single-threaded apartment and writes the
    // names it saved to paste.txt.
    public static List<string> Paste() {
        Directory.CreateDirectory(TexDir);
        // The script gathers the saved names in $o; its closing join is rewritten below into a
        // write to paste.txt, because Run captures no output.
        var script =
            "Add-Type -AssemblyName System.Windows.Forms,System.Drawing"
            + "; $d='" + TexDir.Replace("'", "''") + "'; $o=@(); "
            + "if ([Windows.Forms.Clipboard]::ContainsFileDropList()) {"
            + " foreach ($f in [Windows.Forms.Clipboard]::GetFileDropList()) {"
            + " if (@('.png','.jpg','.jpeg','.webp') -contains [IO.Path]::GetExtension($f).ToLower()) {"
            + " Copy-Item -LiteralPath $f -Destination $d -Force; $o += [IO.Path]::GetFileName($f) } } }"
            + " elseif ([Windows.Forms.Clipboard]::ContainsImage()) {"
            + " $n = 'pasted_' + (Get-Date -Format 'yyyyMMdd_HHmmss') + '.png';"
            + " [Windows.Forms.Clipboard]::GetImage().Save((Join-Path $d $n), [Drawing.Imaging.ImageFormat]::Png);"
            + " $o += $n }; $o -join '|'";
        var result = Path.Combine(Dir, "paste.txt");
        // The old result is deleted first so a leftover file isn't read as this paste's output.
        try { File.Delete(result); } catch {}
        script = script.Replace("$o -join '|'",
            "Set-Content -LiteralPath '" + result.Replace("'", "''") + "' -Value ($o -join '|')");
        // -EncodedCommand expects base64 of UTF-16LE, which is what Encoding.Unicode produces, so
        // the script needs no quoting on the command line.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var added = new List<string>();
        // Uses the full system path when it exists and otherwise relies on the search path.
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        Run(File.Exists(powershell) ? powershell : "powershell.exe",
            "-NoProfile -STA -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, 20000, result);
        var pasted = "";
        try {
            if (File.Exists(result)) { pasted = File.ReadAllText(result); File.Delete(result); }
        } catch {}
        Debug.Log("[studio] paste -> " + pasted.Trim());
        // Names are separated by "|"; an empty result splits into one empty name, which is
        // skipped.
        foreach (var name in pasted.Trim().Split('|')) {
            if (name.Length == 0) continue;
            // a webp went down as itself; WebpToPng says whether its PNG exists
            if (name.ToLowerInvariant().EndsWith(".webp"))
                { if (WebpToPng(Path.Combine(TexDir, name))) added.Add(Path.ChangeExtension(name, ".png")); }
            else added.Add(name);
        }
        return added;
    }

    // linear for the normal and gloss maps, sRGB for the albedo
    public static Texture2D Tex(string file, bool linear) {
        // The cache key joins the file name and the colour space, so "wood.png|False" (albedo) and
        // "wood.png|True" (a map) load the same file twice. A cached entry is reused only while
        // the write time matches and the texture hasn't been destroyed.
        if (string.IsNullOrEmpty(file)) return null;
        var path = Path.Combine(TexDir, file);
        if (!File.Exists(path)) return null;
        var stamp = File.GetLastWriteTimeUtc(path);
        var key = file + "|" + linear;
        if (texCache.TryGetValue(key, out var c) && c.when == stamp && c.tex) return c.tex;
        // 2x2 is only a starting size, since LoadImage resizes the texture to fit the picture;
        // mipmaps are on.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) {
            name = file, anisoLevel = 8
        };
        try { t.LoadImage(File.ReadAllBytes(path)); } catch { return null; }
        texCache[key] = (stamp, t);
        return t;
    }

    // ---- skin ------------------------------------------------------------------------------------

    public static void ReloadTextures() => texCache.Clear();

    // Keeps each material and changes its albedo and tint, then -- where the shader has them --
    // its bump map, gloss map, metal and smoothness.
    public static void Skin(GameObject go, string who, string slot) {
        var look = Get(who, slot);
        if (!go || look == null) return;
        // Item and badge are not material properties, so a look that sets only those leaves the
        // materials untouched.
        if (look.tex == null && look.normal == null && look.gloss == null && !look.tint.HasValue &&
            !look.metal.HasValue && !look.smooth.HasValue) return;
        var tex = Tex(look.tex, false);
        var bump = Tex(look.normal, true);
        var glossMap = Tex(look.gloss, true);
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
            // Only mesh renderers are changed; other renderers, and any object carrying a TextMesh
            // label, are left as they are.
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            if (r.GetComponent<TextMesh>()) continue;
            var mats = r.materials;   // an instance each
            foreach (var m in mats) {
                if (tex) m.mainTexture = tex;
                if (look.tint.HasValue) m.color = look.tint.Value;
                // Materials without _UseBump get only albedo and tint; the map and metal settings
                // below are applied only to shaders that have this property.
                if (!m.HasProperty("_UseBump")) continue;
                if (bump) { m.SetTexture("_BumpMap", bump); m.SetFloat("_UseBump", 1f); }
                if (glossMap) { m.SetTexture("_GlossMap", glossMap); m.SetFloat("_UseGloss", 1f); }
                // When metal or smoothness is set without a gloss map, _UseGloss is turned off so
                // the material takes these numbers instead of a map.
                if (look.metal.HasValue) { m.SetFloat("_Metal", look.metal.Value); if (!glossMap) m.SetFloat("_UseGloss", 0f); }
                if (look.smooth.HasValue) { m.SetFloat("_Smooth", look.smooth.Value); if (!glossMap) m.SetFloat("_UseGloss", 0f); }
            }
            // The edited array has to be assigned back, because reading materials hands out an
            // array rather than the renderer's own.
            r.materials = mats;
        }
    }

    // ---- the catalogue --------------------------------------------------------------------------

    public static List<(string key, string name, string kind)> Catalog {
        // Each entry is an array [key, name, kind], and entries shorter than three or not arrays
        // are skipped. A missing or unreadable file leaves an empty list, and that list stays
        // cached.
        get {
            if (catalog != null) return catalog;
            catalog = new List<(string, string, string)>();
            try {
                foreach (var t in Json.Arr(Json.Parse(File.ReadAllText(
                             Path.Combine(Dir, "catalog.json")))) ?? new List<object>()) {
                    var item = Json.Arr(t);
                    if (item != null && item.Count >= 3)
                        catalog.Add((Json.Str(item[0]), Json.Str(item[1]), Json.Str(item[2])));
                }
            } catch {}
            return catalog;
        }
    }

    // An item's name from the catalogue, else its key.
    public static string ItemName(string key) {
        if (key == null) return null;
        // A linear scan in which the first match wins when a key appears twice.
        foreach (var e in Catalog) if (e.key == key) return e.name;
        return key;
    }

    // ---- the save file --------------------------------------------------------------------------

    private static void Load() {
        // Expects JSON such as {"bob": {"hat": {"item": "", "tint": [1, 0, 0], "metal": 0.5}}}; if
        // an exception is thrown, looks keeps whatever was read before it.
        looks = new Dictionary<string, Dictionary<string, Look>>();
        try {
            if (!File.Exists(SaveFile)) return;
            var file = Json.Obj(Json.Parse(File.ReadAllText(SaveFile)));
            if (file == null) return;
            foreach (var who in file) {
                // The player is registered even when their slots value isn't an object.
                var mine = looks[who.Key] = new Dictionary<string, Look>();
                var slots = Json.Obj(who.Value);
                if (slots == null) continue;
                foreach (var slot in slots) {
                    var l = Json.Obj(slot.Value);
                    if (l == null) continue;
                    var look = new Look {
                        item = Json.Str(Json.Get(l, "item")), tex = Json.Str(Json.Get(l, "tex")),
                        normal = Json.Str(Json.Get(l, "normal")), gloss = Json.Str(Json.Get(l, "gloss")),
                        tint = null
                    };
                    var tint = Json.Arr(Json.Get(l, "tint"));
                    // Any value after the third is ignored, and alpha is always 1.
                    if (tint != null && tint.Count >= 3)
                        look.tint = new Color((float)Json.Num(tint[0]), (float)Json.Num(tint[1]),
                            (float)Json.Num(tint[2]), 1f);
                    // Only values that come back as double are taken; anything else leaves the
                    // field null.
                    if (Json.Get(l, "metal") is double m) look.metal = (float)m;
                    if (Json.Get(l, "smooth") is double s) look.smooth = (float)s;
                    if (Json.Get(l, "badge") is double b) look.badge = (int)b;
                    mine[slot.Key] = look;
                }
            }
        } catch (Exception e) { Debug.LogWarning("[studio] couldn't read studio.json: " + e.Message); }
    }

    /// <summary>
    /// Rewrites the whole store each time. Players whose looks are all Empty are left out entirely,
    /// so resetting a player's last slot removes that player from the file.
    /// </summary>
    public static void Save() {
        var sb = new StringBuilder("{\n");
        bool firstWho = true;
        foreach (var who in Looks) {
            var slots = new List<KeyValuePair<string, Look>>();
            foreach (var s in who.Value) if (!s.Value.Empty) slots.Add(s);
            if (slots.Count == 0) continue;
            if (!firstWho) sb.Append(",\n");
            firstWho = false;
            sb.Append("  ").Append(Quote(who.Key)).Append(": {");
            for (int i = 0; i < slots.Count; i++) {
                var look = slots[i].Value;
                var parts = new List<string>();
                if (look.item != null) parts.Add("\"item\": " + Quote(look.item));
                if (look.tex != null) parts.Add("\"tex\": " + Quote(look.tex));
                if (look.normal != null) parts.Add("\"normal\": " + Quote(look.normal));
                if (look.gloss != null) parts.Add("\"gloss\": " + Quote(look.gloss));
                if (look.tint.HasValue) { var c = look.tint.Value;
                    parts.Add("\"tint\": [" + Num(c.r) + ", " + Num(c.g) + ", " + Num(c.b) + "]"); }
                if (look.metal.HasValue) parts.Add("\"metal\": " + Num(look.metal.Value));
                if (look.smooth.HasValue) parts.Add("\"smooth\": " + Num(look.smooth.Value));
                if (look.badge.HasValue)
                    parts.Add("\"badge\": " + look.badge.Value.ToString(CultureInfo.InvariantCulture));
                // Each slot is written on its own line, for example "hat": { "item": "cap",
                // "metal": 0.5 }.
                sb.Append(i == 0 ? "\n" : ",\n").Append("    ")
                  .Append(Quote(slots[i].Key)).Append(": { ").Append(string.Join(", ", parts)).Append(" }");
            }
            sb.Append("\n  }");
        }
        sb.Append("\n}\n");
        // Failures are only logged, and the changes stay in memory.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(SaveFile, sb.ToString()); }
        catch (Exception e) { Debug.LogWarning("[studio] couldn't save: " + e.Message); }
    }

    /// <summary>
    /// Writes up to three decimals with "." whatever the locale: 0.5 becomes "0.5" and 0.12345
    /// becomes "0.123".
    /// </summary>
    private static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Escapes backslash first so the backslashes added for quotes aren't doubled again.
    /// </summary>
    private static string Quote(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}

// Tone mapping for a camera that writes HDR, through the Hidden/VRFSTonemap shader when it is
// there and a plain copy when it is not.
[RequireComponent(typeof(Camera))]
public class Tonemap : MonoBehaviour {
    /// <summary>
    /// Sent to _Exposure on every frame, so a change takes effect at once.
    /// </summary>
    public float exposure = 1f;
    private Material mat;

    /// <summary>
    /// HDR is turned on so src can hold values above 1 for the shader to map down.
    /// </summary>
    void OnEnable() { GetComponent<Camera>().allowHDR = true; }

    void OnRenderImage(RenderTexture src, RenderTexture dst) {
        // The shader is looked up lazily; while it is missing, each frame tries Find again and
        // copies the image unchanged.
        if (!mat) {
            var shader = Shader.Find("Hidden/VRFSTonemap");
            if (!shader) { Graphics.Blit(src, dst); return; }
            mat = new Material(shader);
        }
        mat.SetFloat("_Exposure", exposure);
        Graphics.Blit(src, dst, mat);
    }
}

// Windows' CreateProcess, used instead of System.Diagnostics.Process.
public static class WinRun {
    /// <summary>
    /// Field order and types follow Win32 STARTUPINFOW; only cb is set, so every other field is
    /// zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StartupInfo {
        public int cb; public string lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInfo { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    /// <summary>
    /// cmd is a StringBuilder because CreateProcessW may write into the command-line buffer it is
    /// given.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta,
        bool inherit, uint flags, IntPtr env, string cwd, ref StartupInfo si, out ProcessInfo pi);
    [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

    // Waits at most waitMs for the process to exit; a hidden child gets no window.
    public static bool Start(string exe, string args, string workDir, bool hide, int waitMs, out int error) {
        error = 0;
        var si = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
        // The exe is quoted as the first argument, as in "C:\Game\Studio\ffmpeg.exe" -y ..., while
        // args are appended as given, so callers quote their own paths.
        var cmd = new StringBuilder("\"" + exe + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args));
        const uint CREATE_NO_WINDOW = 0x08000000;
        if (!CreateProcessW(exe, cmd, IntPtr.Zero, IntPtr.Zero, false, hide ? CREATE_NO_WINDOW : 0,
                IntPtr.Zero, workDir, ref si, out var pi)) {
            // SetLastError on the import is what lets this read CreateProcessW's error code.
            error = Marshal.GetLastWin32Error();
            return false;
        }
        // With waitMs at zero or below, the method returns right after starting; after a timeout
        // it still returns true, with the process running.
        if (waitMs > 0) WaitForSingleObject(pi.hProcess, (uint)waitMs);
        // Both handles are closed whether or not the process has exited; closing them doesn't stop
        // the child.
        CloseHandle(pi.hProcess);
        CloseHandle(pi.hThread);
        return true;
    }
}
