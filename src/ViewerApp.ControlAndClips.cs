/*
 * Draws the frame-rate badge and applies a server settings file that can lock viewer options, show
 * announcements, rename maps and pin an image or video board by its hash. It also drives the
 * command-line clip recorder. CtlRead parses the settings JSON into shared fields (CtlOff, the
 * banner texts, MapNames, boardHash). When the disabled set changes it re-enforces the options,
 * and when the board hash changes it starts BoardFetch or BoardVideo, which stop once boardHash
 * moves on. ClipArgs reads the command line, ClipEntry picks ClipTest for a local run or ClipCi
 * for a queue-driven run, and both frame the scene with ClipScreen before recording; ClipCi gets
 * jobs from ParseJobs and uploads them through Put.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

public partial class ViewerApp : MonoBehaviour
{
    /// <summary>
    /// Counts only Repaint events, so layout passes don't inflate the rate. The shown value
    /// refreshes about every half second: 30 repaints over 0.51 s shows 59. Below 55 the text turns
    /// orange.
    /// </summary>
    private void FpsCounter()
    {
        if (Event.current.type != EventType.Repaint) return;
        fpsAcc += Time.unscaledDeltaTime; fpsFrames++;
        if (fpsAcc >= 0.5f) { fpsShown = fpsFrames / fpsAcc; fpsAcc = 0; fpsFrames = 0; }
        var r = new Rect(W - 16 - 90, 12, 90, 28);
        Panel(r, new Color(0.03f, 0.035f, 0.05f, 0.75f), 10, default, 0);
        Label(r, Mathf.RoundToInt(fpsShown) + " FPS", 13, fpsShown >= 55 ? Text : new Color(1f, 0.6f, 0.45f), true, TextAnchor.MiddleCenter);
    }
    // server control: a settings file can disable controls and carry announcements
    static string CtlFile { get { return Path.Combine(Application.persistentDataPath, "vcf.dat"); } }
    /// <summary>
    /// True when the last settings read listed this id under "off"; CtlOff is emptied and refilled
    /// on each CtlRead.
    /// </summary>
    public static bool Off(string id) { return CtlOff.Contains(id); }
    /// <summary>
    /// Null or empty input is treated as "{}", which clears every disabled id, banner and map name.
    /// A parse error is swallowed, keeping whatever fields were set before it, and the enforcement
    /// and board steps below still run.
    /// </summary>
    void CtlRead(string cfg) {
        // Snapshot of the old disabled set, so options are re-enforced only when the set really
        // changes.
        var prev = new HashSet<string>(CtlOff);
        CtlOff.Clear();
        ctlBanner = ""; ctlKind = "info"; ctlAnn = ""; ctlAnnKind = "info";
        MapNames.Clear();
        // Stays empty unless a well-formed hash arrives, and an empty value clears the board
        // below.
        string bh = "";
        try {
            var o = Json.Obj(Json.Parse(string.IsNullOrEmpty(cfg) ? "{}" : cfg));
            foreach (var x in Json.Arr(o != null ? Json.Get(o, "off") : null) ?? new List<object>()) {
                string id = Json.Str(x);
                if (!string.IsNullOrEmpty(id)) CtlOff.Add(id);
            }
            ctlBanner = (Json.Str(o != null ? Json.Get(o, "banner") : null) ?? "").Trim();
            // Banner text is capped at 240 characters to limit the height of its box.
            if (ctlBanner.Length > 240) ctlBanner = ctlBanner.Substring(0, 240);
            // Any kind other than exactly "warn", including a missing one, becomes "info".
            ctlKind = Json.Str(o != null ? Json.Get(o, "kind") : null) == "warn" ? "warn" : "info";
            var a = Json.Obj(o != null ? Json.Get(o, "ann") : null);
            if (a != null) {
                ctlAnn = (Json.Str(Json.Get(a, "msg")) ?? "").Trim();
                if (ctlAnn.Length > 240) ctlAnn = ctlAnn.Substring(0, 240);
                ctlAnnKind = Json.Str(Json.Get(a, "kind")) == "warn" ? "warn" : "info";
            }
            // official map names: {"<map name>": "Display name"}
            var mn = Json.Obj(o != null ? Json.Get(o, "maps") : null);
            if (mn != null) foreach (var kv in mn) {
                string nm = (Json.Str(kv.Value) ?? "").Trim();
                // Map keys longer than 40 characters and blank display names are skipped; display
                // names longer than 40 are cut.
                if (nm.Length > 0 && kv.Key.Length <= 40) MapNames[kv.Key] = nm.Length > 40 ? nm.Substring(0, 40) : nm;
            }
            // image board
            var bd = Json.Obj(o != null ? Json.Get(o, "board") : null);
            string bhash = Json.Str(bd != null ? Json.Get(bd, "h") : null) ?? "";
            // Anything but "video" is treated as an image.
            boardKind = Json.Str(bd != null ? Json.Get(bd, "kind") : null) == "video" ? "video" : "image";
            // Only 64 lowercase hex characters are accepted, the same form Sha256Hex returns, so
            // the downloaded content can be compared with it.
            if (System.Text.RegularExpressions.Regex.IsMatch(bhash, "^[a-f0-9]{64}$")) bh = bhash;
        } catch {
        }
        // CtlEnforce runs between LoadAdvanced and ApplyAdvanced, so forced values override the
        // reloaded ones before they are applied. When the set empties again, options are reloaded
        // without any enforcement.
        if (!prev.SetEquals(CtlOff)) {
            LoadAdvanced();
            CtlEnforce();
            ApplyAdvanced();
        }
        // board changed: fetch the new image or clear it
        if (bh != boardHash) {
            // Updated before the coroutine starts, so a fetch still running for the old hash sees
            // the mismatch and stops.
            boardHash = bh;
            if (bh == "") MapLoader.SetBannerSource(null);
            else StartCoroutine(boardKind == "video" ? BoardVideo(bh) : BoardFetch(bh));
        }
    }
    static string BoardDir { get { return Path.Combine(Application.persistentDataPath, "board"); } }
    /// <summary>
    /// Retries until the bytes hash to h, backing off 5, 10, 20, 40, 80, 160 s, then 300 s from the
    /// seventh attempt on (5*64 = 320, capped at 300).
    /// </summary>
    IEnumerator BoardFetch(string h) {
        var bytes = new byte[0]; string reason = "fetch failed"; int attempt = 0;
        // Also stops as soon as a newer settings read replaced the board hash.
        while (h == boardHash && (bytes.Length == 0 || Sha256Hex(bytes) != h)) {
            using var req = UnityWebRequest.Get("https://matchstats.example/api/v/board?k=v&h=" + h);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) { bytes = req.downloadHandler.data; if (Sha256Hex(bytes) != h) { reason = "board changed mid-download"; attempt++; yield return new WaitForSecondsRealtime(Mathf.Min(5 * (1 << Mathf.Min(attempt - 1, 6)), 300)); } }
            else { reason = (string.IsNullOrEmpty(req.error) ? "fetch failed" : req.error); attempt++; yield return new WaitForSecondsRealtime(Mathf.Min(5 * (1 << Mathf.Min(attempt - 1, 6)), 300)); }
        }
        // The board changed while downloading, so stale bytes are not applied.
        if (h != boardHash) yield break;
        try {
            if (Sha256Hex(bytes) != h) { UnityEngine.Debug.LogWarning("[board] image does not match the signed hash - ignored"); yield break; }
            MapLoader.SetBannerBytes(bytes);
        } catch (Exception e) { UnityEngine.Debug.Log("[board] " + e.Message + " (" + reason + ")"); }
    }
    // SHA-256 of bytes or of a file (streamed)
    static string Sha256Hex(byte[] b) {
        // Lowercase hex with the dashes removed: 32 hash bytes give 64 characters.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }
    static string Sha256File(string path) {
        // Hashes the file as a stream instead of reading it all into memory. Any IO error returns
        // "", which never equals a 64-character hash.
        try { using (var sha = SHA256.Create()) using (var fs = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
        catch { return ""; }
    }
    /// <summary>
    /// Reuses a cached video named by its hash if its content still hashes to h. Otherwise it
    /// downloads to h.part, verifies the result, names it by container type and clears the folder.
    /// At any point it quits once boardHash no longer equals h.
    /// </summary>
    IEnumerator BoardVideo(string h) {
        // name is the hash itself plus the container's extension
        string file = new[] { ".mp4", ".webm" }.Select(x => Path.Combine(BoardDir, h + x)).FirstOrDefault(File.Exists) ?? "";
        // hashing the file can take seconds and must not run on Unity's main thread
        var check = Task.Run(() => file != "" ? Sha256File(file) : "");
        while (!check.IsCompleted) yield return null;
        // Also true when no cached file exists, because the check then returns an empty string.
        if (check.Result != h) {
            string tmp = Path.Combine(BoardDir, h + ".part");
            // Removes a leftover partial file so the handler starts fresh; errors here are ignored
            // and show up later as a failed download.
            try { Directory.CreateDirectory(BoardDir); if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            using (var req = new UnityWebRequest("https://matchstats.example/api/v/board?k=v&h=" + h, "GET", new DownloadHandlerFile(tmp) { removeFileOnAbort = true }, null)) {
                // Timeout in seconds, 30 minutes, to allow large videos.
                req.timeout = 1800;
                // Not yielded on directly, so the loop below can check the size and the board each
                // frame.
                req.SendWebRequest();
                while (!req.isDone) {
                    // 520ul << 20 is 520 MiB (545,259,520 bytes). Aborting with removeFileOnAbort
                    // drops the partial file.
                    if (req.downloadedBytes > 520ul << 20 || h != boardHash) { req.Abort(); yield break; }
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success) {
                    UnityEngine.Debug.Log("[board] video download failed: " + req.error);
                    yield break;
                }
            }
            // Hashed on a worker thread for the same reason as the first check.
            var verify = Task.Run(() => Sha256File(tmp));
            while (!verify.IsCompleted) yield return null;
            // A mismatch deletes the download rather than keeping a file whose name claims a hash
            // it doesn't have.
            if (verify.Result != h) {
                try { File.Delete(tmp); } catch { }
                UnityEngine.Debug.LogWarning("[board] video does not match the signed hash");
                yield break;
            }
            {
                // pick the extension from the container header: WebM magic, else MP4
                var hdr = new byte[8];
                // If the read fails, hdr stays all zero and the file is named .mp4.
                try { using (var fh = File.OpenRead(tmp)) fh.Read(hdr, 0, 8); } catch { }
                file = Path.Combine(BoardDir, h + (hdr[0] == 0x1A && hdr[1] == 0x45 && hdr[2] == 0xDF && hdr[3] == 0xA3 ? ".webm" : ".mp4"));
                try {
                    // Deletes every other file in the folder, including older boards and a stale
                    // copy under the target name, so File.Move can't collide. Only the new video
                    // remains.
                    foreach (var old in Directory.GetFiles(BoardDir)) if (old != tmp) File.Delete(old);
                    File.Move(tmp, file);
                } catch { yield break; }
            }
        }
        // Checked again because verifying and moving took several frames.
        if (h != boardHash) yield break;
        MapLoader.SetBannerVideo(file);
    }
    // ---------------------------------------------------------------- pulse
    static bool StateSigOk(string msg, string sig) {
        // Checks an RSA PKCS#1 v1.5 SHA-256 signature over the UTF-8 message against the built-in
        // public key. Bad base64 or a bad key is logged and counts as a failed check.
        try {
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(StateKeyN), Exponent = Convert.FromBase64String(StateKeyE) });
                return rsa.VerifyData(Encoding.UTF8.GetBytes(msg), Convert.FromBase64String(sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        } catch (Exception e) { UnityEngine.Debug.LogWarning("[pulse] signature check failed: " + e.Message); return false; }
    }
    /// <summary>
    /// Each call advances pulseN. An even count or a changed open code gives the full URL,
    /// otherwise "&amp;s=0" is appended: calls 0, 1, 2 with the same code give full, &amp;s=0,
    /// full. An empty code omits the c parameter.
    /// </summary>
    string PulseUrl() {
        string code = OpenCode();
        bool first = pulseN++ % 2 == 0 || code != pulseCode;
        pulseCode = code;
        return "https://matchstats.example/api/v/state?v=1.2.18" + (code != "" ? "&c=" + code : "") + (first ? "" : "&s=0");
    }
    // ---------------------------------------------------------------- server control
    // force disabled controls back to their defaults
    void CtlEnforce() {
        // With nothing disabled, the user's own choices are left alone.
        if (CtlOff.Count == 0) return;
        // Each disabled id resets its option to a fixed value, not to the saved one.
        if (Off("names")) ShowNames = true;
        if (Off("kits")) ShowKits = true;
        if (Off("autohide")) autoHide = true;
        if (Off("namesize")) NameScale = 1f;
        if (Off("namesface")) NamesFacePlayer = true;
        if (Off("hidedelay")) HideDelay = 2.5f;
        if (Off("smooth")) Track.Smooth = true;
        if (Off("headmove")) PlayerRig.HeadMove = false;
        if (Off("threeman")) ThreeManBeta = false;
        if (Off("fps")) ShowFps = false;
        if (Off("quality")) Quality = 3;
        if (Off("fpslimit")) FpsIndex = 3;
        if (Off("vsync")) VSync = true;
        if (Off("sens")) LookSens = 3f;
        if (Off("speed")) MoveSpeed = 12f;
        if (Off("inverty")) InvertY = false;
        // a disabled camera falls back to the broadcast view
        if (CamOff(mode)) {
            // Only leaving the free camera needs FreeLock(false); spot markers are hidden for
            // every fallback.
            if (mode == Cam.Free) FreeLock(false);
            mode = Cam.Broadcast;
            showSpots = false;
        }
    }
    /// <summary>
    /// Broadcast and any unlisted mode can never be disabled, which keeps the CtlEnforce fallback
    /// always allowed.
    /// </summary>
    static bool CamOff(Cam c) {
        switch (c) {
            case Cam.Ball: return Off("cam_ball");
            case Cam.Follow: return Off("cam_follow");
            case Cam.POV: return Off("cam_pov");
            case Cam.Free: return Off("cam_free");
            case Cam.Spot: return Off("cam_spots");
            default: return false;
        }
    }
    // announcements: colored by kind (warn = red)
    void CtlBanner() {
        if (CleanView) return; // clean view: no announcements
        // Boxes stack downward from here, each BannerBox returning the next top. The banner shows
        // anywhere, the announcement only while a replay is open away from the home screen.
        float y = rep != null && !home ? 104 : 14;
        if (!string.IsNullOrEmpty(ctlBanner)) y = BannerBox(y, ctlBanner, ctlKind == "warn");
        if (!string.IsNullOrEmpty(ctlAnn) && rep != null && !home) y = BannerBox(y, ctlAnn, ctlAnnKind == "warn");
    }
    /// <summary>
    /// Height is the wrapped text measured at the label's inner width (box width minus 40) plus 34
    /// for padding and the caption row. Width is at most 900 and keeps 16 px on each side of narrow
    /// screens. Returns the box bottom plus an 8 px gap.
    /// </summary>
    float BannerBox(float y, string text, bool warn) {
        float w = Mathf.Min(900, W - 32);
        float h = TextStyle(15, Text, false, TextAnchor.MiddleCenter, true).CalcHeight(new GUIContent(text), w - 40) + 34;
        var r = new Rect((W - w) / 2, y, w, h);
        Panel(r, warn ? new Color(0.36f, 0.05f, 0.06f, 0.95f) : new Color(0.05f, 0.06f, 0.09f, 0.94f), 12,
            warn ? new Color(1f, 0.36f, 0.34f, 0.9f) : new Color(Accent.r, Accent.g, Accent.b, 0.75f), 1);
        Label(new Rect(r.x + 20, r.y + 6, r.width - 40, r.height - 26), text, 15, Text, false, TextAnchor.MiddleCenter, true);
        Label(new Rect(r.x + 20, r.yMax - 22, r.width - 34, 16), warn ? "WARNING" : "ANNOUNCEMENT", 10, warn ? new Color(1f, 0.82f, 0.8f) : Accent, true, TextAnchor.MiddleRight);
        return r.yMax + 8;
    }
    static string PulseFile { get { return Path.Combine(Application.persistentDataPath, "vst.dat"); } }
    /// <summary>
    /// Both cache files go through Pak.OpenCache, and a null result leaves that file's settings
    /// unapplied.
    /// </summary>
    void PulseLoad() {
        try {
            if (File.Exists(CtlFile)) {
                byte[] cfg = Pak.OpenCache(File.ReadAllBytes(CtlFile));
                // Loaded first, in its own try, so a missing or bad pulse file still lets the
                // settings file apply.
                if (cfg != null) CtlRead(Encoding.UTF8.GetString(cfg));
            }
        } catch { }
        try {
            if (!File.Exists(PulseFile)) return;
            byte[] raw = Pak.OpenCache(File.ReadAllBytes(PulseFile));
            if (raw == null) return;
            string state = Encoding.UTF8.GetString(raw);
            // The state is a one-character flag and a separator, then the message: "1|..." sets
            // pulseOff and anything else clears it. The message is everything after the first two
            // characters.
            pulseOff = state.StartsWith("1|");
            pulseMsg = state.Length > 2 ? state.Substring(2) : "";
        } catch { }
    }
    /// <summary>
    /// A blank stored message falls back to PulseDefault.
    /// </summary>
    string PulseText { get { return string.IsNullOrWhiteSpace(pulseMsg) ? PulseDefault : pulseMsg; } }
    // clip runs are tool-only and exempt from the check
    bool PulseExempt { get { return clipCi || clipCode != null; } }
    // ---------------------------------------------------------------- clips
    // command line: -ci, -clip <code>, -cliptimes <t,t,...>, -clipout <dir>, -ffmpeg <exe>, -clipscorer <name>, -fps <20|30|60>
    bool ClipArgs(string[] args) {
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "-ci") clipCi = true;
            if (i == args.Length - 1) continue;
            if (args[i] == "-clip") clipCode = args[i + 1];
            if (args[i] == "-cliptimes") clipTimes = args[i + 1];
            if (args[i] == "-clipout") clipOut = args[i + 1];
            if (args[i] == "-ffmpeg") clipFfmpeg = args[i + 1];
            if (args[i] == "-clipscorer") clipScorer = args[i + 1];
            int fps;
            if (args[i] == "-fps" && int.TryParse(args[i + 1], out fps)) clipFps = fps == 20 || fps == 30 || fps == 60 ? fps : 30;
        }
        if (clipFfmpeg == null) {
            // Without -ffmpeg, an ffmpeg.exe in the folder that contains Application.dataPath is
            // used if it exists.
            string ff = Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", "ffmpeg.exe");
            if (File.Exists(ff)) clipFfmpeg = ff;
        }
        return clipCi || clipCode != null;
    }
    /// <summary>
    /// When both -ci and -clip are given, the CI run is chosen.
    /// </summary>
    IEnumerator ClipEntry() { return clipCi ? ClipCi() : ClipTest(); }
    // the clip framing: broadcast camera, no names or overlays
    void ClipScreen() {
        home = false;
        CleanView = true;
        cleanAt = -10f;
        mode = Cam.Broadcast;
        ShowNames = false;
        showPlayers = showHelp = showSettings = false;
    }
    // local clip run: records the given times (or every goal) of one replay into clipOut
    IEnumerator ClipTest() {
        // all times the whole run, and sw only the replay load.
        var all = Stopwatch.StartNew();
        if (clipOut == null) clipOut = Path.Combine(Application.persistentDataPath, "clips");
        Directory.CreateDirectory(clipOut);
        var sw = Stopwatch.StartNew();
        yield return Load(clipCode);
        // A failed load leaves rep or ball null; the process exits with code 1.
        if (rep == null || ball == null) {
            UnityEngine.Debug.Log("[clip] failed to load " + clipCode + ": " + status);
            Application.Quit(1);
            yield break;
        }
        UnityEngine.Debug.Log(string.Format("[clip] replay + map + items loaded in {0:F1} s ({1} players, {2} goals)", sw.Elapsed.TotalSeconds, rigs.Count, goals.Count));
        var times = new List<double>();
        // Times are invariant-culture numbers: "812.5,1430" gives two clips, and unparsable parts
        // are dropped. Without -cliptimes, every goal after rep.start is recorded.
        if (!string.IsNullOrEmpty(clipTimes)) {
            foreach (var part in clipTimes.Split(',')) {
                double t;
                if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out t)) times.Add(t);
            }
        } else {
            foreach (var g in goals) if (g.Item1 > rep.start) times.Add(g.Item1);
        }
        ClipScreen();
        int n = 0;
        foreach (double gt in times) {
            n++;
            bool ok = false;
            // Clips are numbered from 1 in list order, e.g. code_1.mp4, code_2.mp4.
            yield return RecordClip(gt, clipFps, Path.Combine(clipOut, string.Format("{0}_{1}.mp4", clipCode, n)), r => ok = r);
            if (clipScorer != null) {
                byte[] png = ScorerPortrait(clipScorer, gt);
                if (png != null) File.WriteAllBytes(Path.Combine(clipOut, string.Format("{0}_{1}_scorer.png", clipCode, n)), png);
                UnityEngine.Debug.Log("[clip] portrait: " + (png != null ? png.Length + " bytes" : "none"));
            }
        }
        UnityEngine.Debug.Log(string.Format("[clip] all done: {0} clips in {1:F1} s total (since the viewer started: {2:F1} s)", times.Count, all.Elapsed.TotalSeconds, Time.realtimeSinceStartup));
        Application.Quit(0);
    }
    // CI run: polls the site's clip queue, records each goal, uploads the mp4 (and the scorer portrait),
    // deletes the local copy and quits when the queue is empty or the time limit is reached
    IEnumerator ClipCi() {
        // CCM_KEY is required. CCM_CODES optionally narrows the queue. CCM_MAXMIN caps the runtime
        // in minutes, and a missing, unparsable or non-positive value means 50.
        string key = Environment.GetEnvironmentVariable("CCM_KEY");
        string codes = Environment.GetEnvironmentVariable("CCM_CODES");
        int maxMin;
        int.TryParse(Environment.GetEnvironmentVariable("CCM_MAXMIN") ?? "50", out maxMin);
        if (maxMin <= 0) maxMin = 50;
        if (string.IsNullOrEmpty(key)) {
            UnityEngine.Debug.Log("[ci] no CCM_KEY - quitting");
            Application.Quit(1);
            yield break;
        }
        string dir = Path.Combine(Path.GetTempPath(), "rvclips");
        Directory.CreateDirectory(dir);
        var all = Stopwatch.StartNew();
        int done = 0, failed = 0, netFails = 0;
        // Jobs attempted in this run, keyed "game/key", so a job the queue still lists after a
        // failure isn't picked up again.
        var tried = new HashSet<string>();
        while (true) {
            if (all.Elapsed.TotalMinutes > maxMin) {
                UnityEngine.Debug.Log(string.Format("[ci] time limit reached - stopping ({0} uploaded, {1} failed)", done, failed));
                break;
            }
            string url = "https://matchstats.example/api/clips-queue?kind=goals" + (string.IsNullOrEmpty(codes) ? "" : "&codes=" + Uri.EscapeDataString(codes));
            // The request runs on a worker task that the coroutine polls each frame, keeping the
            // main thread running. A non-success status faults the task.
            var fetch = Task.Run(async () => {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("x-admin-key", key);
                var resp = await ClipHttp.SendAsync(req);
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync();
            });
            while (!fetch.IsCompleted) yield return null;
            if (fetch.IsFaulted) {
                UnityEngine.Debug.Log("[ci] couldn't reach the site: " + fetch.Exception?.GetBaseException().Message);
                // Four failed polls in a row end the run, with 20 s pauses between them; a success
                // resets the count.
                if (++netFails >= 4) break;
                yield return new WaitForSecondsRealtime(20f);
                continue;
            }
            netFails = 0;
            // Jobs of kind 3 and jobs already tried are skipped; an empty remainder ends the run.
            var jobs = ParseJobs(fetch.Result).Where(x => x.kind != 3 && !tried.Contains(x.game + "/" + x.key)).ToList();
            if (jobs.Count == 0) {
                UnityEngine.Debug.Log(string.Format("[ci] queue empty - {0} uploaded, {1} failed, {2:F1} min", done, failed, all.Elapsed.TotalMinutes));
                break;
            }
            UnityEngine.Debug.Log(string.Format("[ci] {0} goal clip(s) to record", jobs.Count));
            // Jobs are grouped by replay code so each replay loads once, and Clear drops the
            // previous replay first.
            foreach (var group in jobs.GroupBy(x => x.code)) {
                var sw = Stopwatch.StartNew();
                Clear();
                yield return Load(group.Key);
                if (rep == null || ball == null) {
                    UnityEngine.Debug.Log("[ci] replay " + group.Key + " didn't load: " + status);
                    foreach (var g in group) { tried.Add(g.game + "/" + g.key); failed++; }
                    continue;
                }
                UnityEngine.Debug.Log(string.Format("[ci] replay {0} loaded in {1:F1} s", group.Key, sw.Elapsed.TotalSeconds));
                ClipScreen();
                foreach (var job in group.OrderBy(x => x.rt)) {
                    // Marked as tried before recording, so a failed job isn't retried on the next
                    // poll.
                    tried.Add(job.game + "/" + job.key);
                    if (all.Elapsed.TotalMinutes > maxMin) break;
                    // rt is an absolute replay time. Without it, into is added to rep.start: a
                    // start of 100 and into 42.5 give 142.5.
                    double gt = job.rt > 0 ? job.rt : rep.start + job.into;
                    string file = Path.Combine(dir, job.game + "_" + job.key + ".mp4");
                    bool ok = false;
                    // Jobs may ask for 30 or 60 fps; anything else, including 20, records at 30.
                    yield return RecordClip(gt, job.fps == 30 || job.fps == 60 ? job.fps : 30, file, r => ok = r);
                    if (!ok) { failed++; continue; }
                    byte[] png = null;
                    try { png = ScorerPortrait(job.scorer, gt); }
                    catch (Exception e) { UnityEngine.Debug.Log("[ci] portrait failed: " + e.Message); }
                    // The portrait goes first and its failure is tolerated; only a failed video
                    // upload faults the task.
                    var up = Task.Run(async () => {
                        if (png != null) await Put("https://matchstats.example/api/clips/" + job.game + "/" + job.key + "/scorer.png", png, "image/png", key, false);
                        await Put("https://matchstats.example/api/clips/" + job.game + "/" + job.key, File.ReadAllBytes(file), "video/mp4", key, true);
                    });
                    while (!up.IsCompleted) yield return null;
                    if (up.IsFaulted) {
                        failed++;
                        UnityEngine.Debug.Log(string.Format("[ci] upload failed for {0} {1:F0}': {2}", job.scorer, job.min, up.Exception?.GetBaseException().Message));
                    } else {
                        done++;
                        UnityEngine.Debug.Log(string.Format("[ci] uploaded {0} {1:F0}' ({2:F1} MB)", job.scorer, job.min, new FileInfo(file).Length / 1048576.0));
                    }
                    // The local copy is deleted whether the upload worked or not.
                    try { File.Delete(file); } catch { }
                }
            }
        }
        // A capture frame rate of 0 turns fixed-step capture off before quitting.
        Time.captureFramerate = 0;
        UnityEngine.Debug.Log(string.Format("[ci] quitting - {0} uploaded, {1} failed, {2:F1} min", done, failed, all.Elapsed.TotalMinutes));
        Application.Quit(0);
    }
    // PUT with up to 3 retries; only a required upload reports its failure
    static async Task Put(string url, byte[] body, string type, string key, bool mustWork) {
        // Up to four tries in total, waiting 2, 4, then 6 s between them. If the fourth try fails,
        // by status or by exception, the error is thrown only when mustWork; otherwise the upload
        // is dropped.
        int attempt = 0;
        while (true) {
            try {
                var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(body) };
                req.Content.Headers.ContentType = new MediaTypeHeaderValue(type);
                req.Headers.Add("x-admin-key", key);
                var resp = await ClipHttp.SendAsync(req);
                if (resp.IsSuccessStatusCode) break;
                if (attempt >= 3) {
                    if (mustWork) throw new Exception("HTTP " + (int)resp.StatusCode);
                    break;
                }
            } catch when (attempt < 3) {
            } catch {
                if (mustWork) throw;
                break;
            }
            await Task.Delay(2000 * (attempt + 1));
            attempt++;
        }
    }
    /// <summary>
    /// Entries that aren't objects are skipped, and jobs missing game, key or code are dropped at
    /// the end. Missing numbers default to rt, min and into 0, fps 30 and kind 0.
    /// </summary>
    static List<ClipJob> ParseJobs(string json) {
        var jobs = new List<ClipJob>();
        foreach (var o in Json.Arr(Json.Parse(json)) ?? new List<object>()) {
            var d = Json.Obj(o);
            // Accepts a string or a number, so a numeric key 17 becomes "17" in invariant culture;
            // any other value gives null.
            string S(string k) {
                var s = Json.Get(d, k) as string;
                if (s != null) return s;
                var v = Json.Get(d, k);
                return v is double ? ((double)v).ToString(CultureInfo.InvariantCulture) : null;
            }
            if (d != null) jobs.Add(new ClipJob {
                game = S("game"), key = S("key"), code = S("code"), scorer = S("scorer") ?? "",
                rt = Json.Num(Json.Get(d, "rt"), 0), min = Json.Num(Json.Get(d, "min"), 0), into = Json.Num(Json.Get(d, "into"), 0),
                fps = (int)Json.Num(Json.Get(d, "fps"), 30), kind = (int)Json.Num(Json.Get(d, "kind"), 0)
            });
        }
        return jobs.Where(x => x.game != null && x.key != null && x.code != null).ToList();
    }
}
