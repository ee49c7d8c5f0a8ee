using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;

public partial class ViewerApp : MonoBehaviour {
    static bool IsMac => Application.platform == RuntimePlatform.OSXPlayer;
    // The self-updater lives next to the exe on Windows; a Mac runs a one-click script instead.
    static string UpdaterPath => Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", "VRFS Updater.exe");
    // The download site, where new versions and their version files are published.
    static class Dl { public const string Base = "https://replay-viewer.example/"; }

    // A player's team at time t, or -1 while spectating or outside both teams.
    static int TmTeam(ReplayPlayer p, double t) {
        int team = -1;
        // Each history is read as ordered by time: the loop keeps the last value set at or before
        // t and stops at the first later change.
        foreach (var (value, at) in p.team) { if (at > t) break; team = value; }
        bool spect = false;
        foreach (var (value, at) in p.spect) { if (at > t) break; spect = value; }
        // && binds tighter than || and ?: binds loosest, so this reads (spect || (team != 0 &&
        // team != 1)) ? -1 : team. A player with no team entry at or before t also gets -1.
        return spect || team != 0 && team != 1 ? -1 : team;
    }

    // Jump a few seconds ahead of a 3-man moment and follow the player it closed in on.
    void GoToLocal3Man(Tm m) {
        // The clamp keeps the seek from going before the replay's start: m.t0 = 2 with start 0
        // gives 0.
        t = Math.Max(rep.start, m.t0 - 4);
        playing = true;
        showStats = false;
        showSpeed = showSpots = showPlayers = false;
        // The player has no rig if they never joined team 0 or 1 or have no head data. In that
        // case the camera stays where it is.
        int i = rigs.FindIndex(r => r.p == rep.players[m.victim]);
        if (i >= 0) { target = i; mode = Cam.Follow; }
    }

    /// <summary>
    /// Both stay false until a check succeeds, so an offline viewer never prompts.
    /// </summary>
    bool Outdated => requiredVersion != null && CompareVersions(Version, requiredVersion) < 0;
    bool UpdateAvailable => latestVersion != null && CompareVersions(Version, latestVersion) < 0;

    // Dotted versions compared part by part; a missing or unreadable part counts as 0.
    static int CompareVersions(string a, string b) {
        // The parts compare as numbers, not text: "1.2.10" is newer than "1.2.9", and "1.2" equals
        // "1.2.0". TryParse leaves 0 for a part that fails.
        string[] x = a.Split('.'), y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
            int p = 0, q = 0;
            if (i < x.Length) int.TryParse(x[i], out p);
            if (i < y.Length) int.TryParse(y[i], out q);
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }

    IEnumerator CheckVersion() {
        using var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // JSON, or plain text "1.2.3" from a host that can't serve versions.json.
        var get = hc.GetStringAsync(Dl.Base + "versions.json");
        while (!get.IsCompleted) yield return null;
        // Any failure, including a timeout, 404 or no network, falls back to version.txt. If both
        // fail, the versions stay null and no prompt appears.
        if (get.Status != TaskStatus.RanToCompletion) {
            get = hc.GetStringAsync(Dl.Base + "version.txt");
            while (!get.IsCompleted) yield return null;
            if (get.Status != TaskStatus.RanToCompletion) yield break;
        }
        string text = get.Result.Trim();
        // Plain text sets the required and latest versions to the same number, so any newer number
        // is a forced update.
        if (!ReadVersionInfo(text)) requiredVersion = latestVersion = text;
        // A required update prompts at every start, an optional one once per version.
        if (Outdated || UpdateAvailable && PlayerPrefs.GetString("update_seen", "") != latestVersion) showUpdate = true;
        if (UpdateAvailable) PlayerPrefs.SetString("update_seen", latestVersion);
    }

    // versions.json: { "version": what players need by default,
    //                  "latest":  newest release when that's ahead (else equals version),
    //                  "log": [{"version":"1.2.1","notes":{"Added":["…"],"Changed":[],"Fixed":[],"Removed":[]}}, …],
    //                  "notes": same shape: the newest entry of the log, as a fallback. }
    bool ReadVersionInfo(string text) {
        var o = Json.Obj(SafeParse(text));
        string req = Json.Str(o != null ? Json.Get(o, "version") : null), latest = Json.Str(o != null ? Json.Get(o, "latest") : null);
        if (string.IsNullOrEmpty(req) && string.IsNullOrEmpty(latest)) return false; // plain-text legacy
        // One number stands in for the other. For example, "version":"1.3.0" with no "latest"
        // gives latest 1.3.0.
        if (string.IsNullOrEmpty(latest)) latest = req;
        if (string.IsNullOrEmpty(req)) req = latest;
        // For example, latest 1.2.9 with version 1.3.0 makes latest 1.3.0.
        if (CompareVersions(latest, req) < 0) latest = req; // never advertise an update that can't be installed
        requiredVersion = req;
        latestVersion = latest;
        // what's new since the running build: every changelog entry between both numbers.
        var log = Json.Arr(Json.Get(o, "log"));
        var merged = new Dictionary<string, object>();
        int folded = 0;
        if (log != null) foreach (var o2 in log) {
            var entry = Json.Obj(o2);
            string v = Json.Str(entry != null ? Json.Get(entry, "version") : null);
            var n = Json.Obj(entry != null ? Json.Get(entry, "notes") : null);
            // Only entries with Version < v <= latest are folded. For example, running 1.2.18 with
            // latest 1.2.21 takes 1.2.19 to 1.2.21, and skips 1.2.18 and anything past 1.2.21.
            if (string.IsNullOrEmpty(v) || n == null || CompareVersions(Version, v) >= 0 || CompareVersions(v, latest) > 0) continue;
            folded++;
            foreach (var cat in new[] { "Added", "Changed", "Fixed", "Removed" }) {
                var its = Json.Arr(Json.Get(n, cat)); if (its == null) continue;
                if (!merged.TryGetValue(cat, out var into)) merged[cat] = into = new List<object>();
                // An item equal to one already listed from an earlier entry is skipped, so a note
                // repeated across releases appears once.
                foreach (var it in its) if (!((List<object>)into).Contains(it)) ((List<object>)into).Add(it);
            }
        }
        // With no entry in that range (no log, or the running build already at latest), the
        // top-level "notes" are shown instead.
        ReadUpdateNotes(folded > 0 ? merged : Json.Obj(Json.Get(o, "notes")));
        return true;
    }
    IEnumerator ManualCheck() {
        showCheck = true;
        checkUntil = Time.realtimeSinceStartup + 2.5f;
        yield return CheckVersion();
        showCheck = false;
    }

    // On a Mac the updater is a script shipped in StreamingAssets; on Windows it's the exe
    // next to the viewer.
    void RunUpdater() {
        try {
            if (IsMac) {
                // write the app's own folder and VIEWER_PID into the script, with Unix line endings.
                string app = Path.GetFullPath(Path.Combine(Application.dataPath, "..", ".."));
                string script = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "update_mac.sh"));
                // The .command extension makes open run the script in Terminal.
                string path = Path.Combine(Path.GetTempPath(), "Update VRFS Replay Viewer.command");
                // The script must contain APP="${APP:-}" exactly, or nothing is substituted.
                // Carriage returns are stripped because the shell would read them as part of each
                // command.
                File.WriteAllText(path, script.Replace("APP=\"${APP:-}\"", $"APP=\"{app}\"; VIEWER_PID={System.Diagnostics.Process.GetCurrentProcess().Id}").Replace("\r\n", "\n"));
                // chmod has to finish before open, or the script has no execute permission. The
                // wait is capped at 3 s.
                System.Diagnostics.Process.Start("/bin/chmod", "+x \"" + path + "\"")?.WaitForExit(3000);
                System.Diagnostics.Process.Start("/usr/bin/open", "\"" + path + "\"");
            } else {
                if (!File.Exists(UpdaterPath)) {
                    status = "VRFS Updater.exe isn't in the viewer's folder - download the new version from replay-viewer.example."; return;
                }
                // If it can't be started, say so, don't quit blind.
                if (!WinRun.Start(UpdaterPath, null, Path.GetDirectoryName(UpdaterPath), false, 0, out int error)) {
                    status = "Couldn't start the updater (error " + error + ") - run VRFS Updater.exe from the viewer's folder."; return;
                }
            }
            // The viewer quits only once an updater was launched. The error branches above return
            // first and leave the message in status.
            Application.Quit();
        } catch (Exception e) { status = "Couldn't start the updater: " + e.Message; }
    }

    void ReadUpdateNotes(Dictionary<string, object> notes) {
        updateNotes.Clear();
        if (notes == null) return;
        foreach (var (cat, col) in new[] { ("Added", new Color(0.36f, 0.85f, 0.50f)), ("Changed", Accent), ("Fixed", new Color(0.5f, 0.7f, 1f)), ("Removed", new Color(1f, 0.45f, 0.42f)) }) {
            var items = new List<string>();
            foreach (var it in Json.Arr(Json.Get(notes, cat)) ?? new List<object>()) { string s = Json.Str(it); if (!string.IsNullOrWhiteSpace(s)) items.Add(s.Trim()); }
            if (items.Count > 0) updateNotes.Add((cat, col, items));
        }
    }

    /// <summary>
    /// UpdateLogH must match the drawing loop in UpdateDialog: 26 per heading, each item's height
    /// plus 5, and 8 after each category. Width 536 minus the 18-wide bullet column gives the 518
    /// used there. If they differ, the scroll content height is wrong.
    /// </summary>
    float UpdateLineH(string s, float w) => TextStyle(15, Dim, false, TextAnchor.UpperLeft, true).CalcHeight(new GUIContent(s), w);
    float UpdateLogH(float w) { float h = 0; foreach (var c in updateNotes) { h += 26; foreach (var it in c.Item3) h += UpdateLineH(it, w - 18) + 5; h += 8; } return h; }

    void UpdateDialog() {
        bool forced = Outdated;
        // The card is the log plus 56 for its title and padding, capped by screen height. With H =
        // 1080 the cap is 320, so a 500-high log scrolls. With H = 500 the cap bottoms out at 120.
        float logH = updateNotes.Count > 0 ? UpdateLogH(536) : 0, cardH = updateNotes.Count > 0 ? Mathf.Min(logH + 56, Mathf.Clamp(H - 460, 120, 320)) : 0;
        Dialog(640, 360 + cardH, forced ? "Update needed" : "Update available", out Rect d);
        string how = IsMac ? "Or open \"Update VRFS Replay Viewer\" from the download, or get the new version from replay-viewer.example."
                           : "Or run \"VRFS Updater.exe\" in the Replay Viewer's folder (next to VRFSReplay.exe) and wait for it to finish.";
        string body = forced ? $"A new version of the Replay Viewer is out ({latestVersion}). Update to keep watching replays — it only takes a minute, and your favourites stay."
                             : $"Version {latestVersion} of the Replay Viewer is out. This update is optional: install it now, or keep watching and get it later. It only takes a minute, and your favourites stay.";
        Label(new Rect(d.x, d.y, d.width, 140), body + "\n\n" + how, 16, Dim, false, TextAnchor.UpperLeft, true);
        if (cardH > 0) {
            var log = new Rect(d.x, d.y + 142, d.width, cardH - 8);
            Panel(log, new Color(1, 1, 1, 0.045f), 12);
            Label(new Rect(log.x + 16, log.y + 10, log.width - 32, 24), $"What's new since {Version}", 16, Text, true, TextAnchor.MiddleLeft, false);
            var view = new Rect(log.x + 16, log.y + 40, log.width - 26, log.height - 48);
            // Both scrollbars are hidden, which is why the "Scroll for more" hint below is needed.
            updateScroll = UnityEngine.GUI.BeginScrollView(view, updateScroll, new Rect(0, 0, view.width - 14, logH), false, false, GUIStyle.none, GUIStyle.none);
            float y = 0;
            foreach (var cat in updateNotes) {
                Label(new Rect(0, y, 536, 24), cat.Item1, 14, cat.Item2, true, TextAnchor.MiddleLeft, false);
                y += 26;
                foreach (var it in cat.Item3) {
                    float h = UpdateLineH(it, 518);
                    Label(new Rect(2, y, 16, 22), "\u2022", 15, cat.Item2, false, TextAnchor.UpperLeft, false);
                    Label(new Rect(18, y, 518, h), it, 15, Dim, false, TextAnchor.UpperLeft, true);
                    y += h + 5;
                }
                y += 8;
            }
            UnityEngine.GUI.EndScrollView();
            // The 1-pixel margin keeps rounding from showing the hint when the log just fits.
            if (logH > view.height + 1) Label(new Rect(log.xMax - 170, log.y + 10, 154, 24), "Scroll for more", 12, Dim, false, TextAnchor.MiddleRight, false);
        }
        float by = d.yMax - 54;
        // The prompt is closed before RunUpdater, so a failure message isn't hidden behind it.
        if (Button(new Rect(d.xMax - 200, by, 200, 52), "Update now", false, 17, true, 12)) { showUpdate = false; RunUpdater(); }
        // Both the required and the optional prompt can be dismissed. Only the label differs.
        if (Button(new Rect(d.xMax - 340, by, 128, 52), forced ? "Later" : "Not now", false, 16, false, 12)) showUpdate = false;
        // Escape closes the prompt too.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { showUpdate = false; Event.current.Use(); }
    }

    void Start() {
        Application.targetFrameRate = 144; // belt over vsync: never drive the GPU unbounded
        QualitySettings.vSyncCount = 1;
        QualitySettings.shadowDistance = 90; // shadow cascades fit the playing area, not a maximum
        // Anisotropic off behind scenery smears the turf's straight edge lines into wedges:
        // keep it on, with a high ceiling, and near field textures full resolution.
        QualitySettings.antiAliasing = 8;
        QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
        QualitySettings.globalTextureMipmapLimit = 0;
        Texture.SetGlobalAnisotropicFilteringLimits(16, 16);
        Items.LoadSettings();
        LoadAdvanced();
        ApplyAdvanced();
        BadgeNames.Sync();
        // These flags skip the resolution switch and the screen log, so captures keep the size
        // they were launched at.
        bool batch = Array.Exists(Environment.GetCommandLineArgs(), x => x=="-shot" || x=="-clip" || x=="-ci" || x=="-film" || x=="-screen-fullscreen" || x=="-batchmode");
        // The monitor's current resolution as a full-screen window.
        if (!batch) { var r = Screen.currentResolution; Screen.SetResolution(r.width, r.height, FullScreenMode.FullScreenWindow); }
        if (!batch) Invoke(nameof(LogScreen), 3f); // logged after the switch settles
        cam = Camera.main;
        cam.gameObject.AddComponent<Tonemap>(); // tone curve instead of a hard clip
        cam.nearClipPlane = 0.05f; cam.farClipPlane = 3000; cam.fieldOfView = 50;
        cam.transform.position = new Vector3(0, 30, -60); cam.transform.LookAt(Vector3.zero);
        var args = Environment.GetCommandLineArgs();
        // Stops one short of the end so args[i+1] exists. A flag given as the last argument is
        // ignored.
        for (int i = 0; i < args.Length - 1; i++) { if (args[i]=="-code") code=args[i+1]; if (args[i]=="-shot") shotPath=args[i+1];
            // Invariant culture lets "12.5" parse on comma-decimal systems. A value that fails to
            // parse leaves 0.
            if (args[i]=="-at") double.TryParse(args[i+1],NumberStyles.Float,CultureInfo.InvariantCulture,out shotAt);
            if (args[i]=="-cam") shotCam=args[i+1]; if (args[i]=="-follow") shotFollow=args[i+1]; if (args[i]=="-map") mapOnly=args[i+1];
            if (args[i]=="-lmgain" && float.TryParse(args[i+1],NumberStyles.Float,CultureInfo.InvariantCulture,out var g)) { MapLoader.LmGain = g; MapLoader.HdrGain = g; }
            if (args[i]=="-ui") shotUi=args[i+1]; if (args[i]=="-shotwait") float.TryParse(args[i+1],NumberStyles.Float,CultureInfo.InvariantCulture,out shotWait);
            if (args[i]=="-namescale" && float.TryParse(args[i+1],NumberStyles.Float,CultureInfo.InvariantCulture,out var ns)) NameScale = ns;
            if (args[i]=="-play") double.TryParse(args[i+1],NumberStyles.Float,CultureInfo.InvariantCulture,out shotPlay);
            // The order is x,y,z,yaw,pitch,fov. The 4th value is yaw, so "0,2,-10,30,15,50" means
            // yaw 30, pitch 15, fov 50.
            if (args[i]=="-pose") { var vals = Array.ConvertAll(args[i+1].Split(','), v => float.Parse(v, CultureInfo.InvariantCulture)); if (vals.Length>=6) { posed=true; posePos=new Vector3(vals[0],vals[1],vals[2]); poseRot=Quaternion.Euler(vals[4],vals[3],0); poseFov=vals[5]; } }
        }
        FilmArgs(args);
        AdArgs(args);
        // Each of these entries returns early and skips the version check and the home or replay
        // setup below. The order gives clip, then ad, then film precedence.
        if (ClipArgs(args)) { StartCoroutine(ClipEntry()); return; }
        if (adOut != null) { StartCoroutine(AdEntry()); return; }
        if (filmCode != null) { StartCoroutine(FilmEntry()); return; }
        if (shotPath==null || Array.IndexOf(args,"-pulse")>=0) StartCoroutine(PulseCheck());
        // only an interactive launch checks for a newer version.
        if (shotPath==null && !Array.Exists(args, x => x=="-clip" || x=="-ci" || x=="-film")) StartCoroutine(CheckVersion());
        if (Array.IndexOf(args,"-ui")>=0) {
            // dev preview: -update shows the required prompt, -updopt the optional one,
            // -updknown the optional one from a player who's already seen this version's note
            if (Array.Exists(args, x => x.Contains("update") || x.Contains("updopt") || x.Contains("updknown"))) {
                // requiredVersion equal to Version keeps Outdated false and gives only the
                // optional prompt.
                latestVersion = "9.9"; requiredVersion = Array.Exists(args, x => x.Contains("update")) ? "9.9" : Version; showUpdate = !Array.Exists(args, x => x.Contains("updknown"));
                string log = Path.Combine(Path.GetTempPath(), "vrfs_updatelog_test.json");
                if (File.Exists(log)) ReadUpdateNotes(Json.Obj(SafeParse(File.ReadAllText(log))));
            }
        }
        if (Array.IndexOf(args,"-updatenow")>=0) RunUpdater();
        if (Array.IndexOf(args,"-pulse")>=0) PulseLoad();
        // -map X  : just load scene X, fly at it, capture (map regression checks)
        if (mapOnly != null) {
            // A 0–1 s stub replay with an empty ball track lets Build run with no replay loaded.
            rep = new Replay { scene=mapOnly, start=0, end=1, ball=new Track() };
            Build(); home=false;
            if (shotPath!=null) StartCoroutine(Shot());
        } else {
            Backdrop();
            if (code != "") StartCoroutine(Load(code));
            else if (shotPath != null) StartCoroutine(ShotHome());
        }
    }

    void LogScreen() => Debug.Log($"[screen] {Screen.fullScreenMode} {Screen.width}x{Screen.height} (monitor {Screen.currentResolution.width}x{Screen.currentResolution.height})");

    // -shot path [-at seconds] [-cam pitch,yaw,dist[,ex,ey,ez]]: capture one frame after the
    // scene has been built, then quit.
    IEnumerator Shot() {
        for (int i = 0; i < 30; i++) yield return null;
        var sc = new float[6];
        var parts = (shotCam ?? "").Split(',');
        // Missing or unreadable -cam values stay 0.
        for (int i = 0; i < parts.Length && i < sc.Length; i++) float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out sc[i]);
        cam.transform.rotation = Quaternion.Euler(sc[0],sc[1],0);
        // A map-only shot with dist > 0 looks from (0, d, -0.85d), so dist 100 gives (0, 100,
        // -85). With a followed rig the camera sits dist behind it. Otherwise it uses ex,ey,ez.
        cam.transform.position = mapOnly!=null && sc[2]>0 ? new Vector3(0,sc[2],-sc[2]*0.85f) : target>=0 && target<rigs.Count ? rigs[target].root.transform.position + cam.transform.rotation*new Vector3(0,0,-sc[2]) : new Vector3(sc[3],sc[4],sc[5]);
        mode = Cam.Manual;
        // A negative -at means the midpoint: start 0 and end 600 give 300. Other values are
        // clamped to the end.
        t = shotAt >= 0 ? Math.Min(shotAt, rep.end) : 0.5 * (rep.start + rep.end);
        for (int i = 0; i < 12; i++) yield return null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < shotWait) yield return null;
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(shotPath);
        // The extra frames give the capture time to be written before quitting.
        yield return null; yield return null;
        Application.Quit();
    }

    // -ui home|credits|settings:
    IEnumerator ShotHome() {
        // Keywords are matched as substrings and can combine. Later lines win for page, so
        // settings overrides credits.
        if (shotUi.Contains("recent")) page = Page.Recent;
        if (shotUi.Contains("search")) { page = Page.Recent; librarySearch = "mbappe"; }
        if (shotUi.Contains("favs")) page = Page.Favorites;
        if (shotUi.Contains("credits")) page = Page.Credits;
        if (shotUi.Contains("settings")) page = Page.Settings;
        for (int i = 0; i < 4; i++) if (shotUi.Contains("setcat"+i)) setCat = i;
        // the loading overlay, as it stands over the home page
        if (shotUi.Contains("loading")) { loadingWhat = "Loading players' items  7 / 12"; progress = 0.58f; shownProgress = 0.58f; }
        if (shotUi.Contains("rename")) { renaming = 0; renameText = "Mbappe late winner"; }
        if (shotUi.Contains("multi")) { code = "563162236371"; extraCodes.Add("815611236371"); if (shotUi.Contains("multiask")) { pendingCodes = code + " + " + extraCodes[0]; confirmMulti = true; } }
        for (int i = 0; i < 120; i++) yield return null;
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(shotPath);
        yield return null; yield return null;
        Application.Quit();
    }

    static bool IsDefaultBall(string n) => string.IsNullOrEmpty(n) || n.StartsWith("def_ball", StringComparison.OrdinalIgnoreCase);
    // A branded ball replaces the default skin; a default-looking name keeps it. The Studio's ball
    // item comes over either.
    static string BallKey(string replayBall) => Studio.Item(Studio.Ball, "ball", IsDefaultBall(replayBall) ? null : replayBall);
    // A replay starts (and restarts) with the default ball: strip any previous replay's pack item.
    void RedressBall() {
        if (ball == null) return;
        // Goes backwards because removing a child shifts the later indices.
        for (int i = ball.childCount - 1; i >= 0; i--) {
            var c = ball.GetChild(i);
            // Unparenting first takes the item out of the hierarchy at once, since Destroy only
            // runs at the end of the frame.
            if (c.name.StartsWith("item ")) { c.SetParent(null); Destroy(c.gameObject); }
        }
        PlayerRig.LoadMesh("ball", out var hash);
        defaultBall.GetComponent<MeshRenderer>().sharedMaterial = PlayerRig.PlayerMat(PlayerRig.LoadTex(hash), new Color(0.93f, 0.93f, 0.93f));
        defaultBall.SetActive(true);
        // While a branded ball is pending, the default skin isn't applied.
        ballItemPending = BallKey(rep.ballName) != null;
        if (!ballItemPending) Studio.Skin(defaultBall, "#ball", "ball");
    }

    void Backdrop() { // scenery only, for the home screen
        // The first of these scenes that exists is used. If none does, there is no backdrop and
        // world stays null.
        foreach (string n in new[]{ "FoggyArena", "CoastArena_VRFS_Night", "IndoorStadium" })
            if (MapLoader.Has(n)) {
                world = new GameObject("World").transform;
                map = MapLoader.Load(n);
                map.root.transform.SetParent(world, true);
                cam.backgroundColor = map.background;
                cam.clearFlags = RenderSettings.skybox ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                backdropCentre = map.goals.Count>=2 ? (map.goals[0]+map.goals[1])*0.5f : Vector3.zero;
                backdropCentre.y = 0;
                if (map.flags.Count>0) {
                    // The flag goes 3.5 m outward from the corner with the smallest x+z,
                    // 1.2 m to the side and 1.15 m up.
                    Vector3 corner=map.flags[0]; foreach (var f in map.flags) if (f.x+f.z<corner.x+corner.z) corner=f;
                    Vector3 outward=corner-backdropCentre; outward.y=0; outward.Normalize();
                    backdropFlag=corner+outward*3.5f+Vector3.Cross(Vector3.up,outward)*1.2f+Vector3.up*1.15f;
                } else backdropFlag=backdropCentre+new Vector3(-60,8,-40);
                return;
            }
    }

    /// <summary>
    /// Malformed text gives null instead of throwing, which sends plain-text version files to the
    /// legacy path.
    /// </summary>
    static object SafeParse(string s) { try { return Json.Parse(s); } catch { return null; } }

    void Fail(string why) { status = why; loadingWhat = null; progress = -1; if (shotPath != null) { Debug.Log("[shot] failed to load: " + why); Application.Quit(1); } }
    void Clear() {
        // The map, ball and rigs all hang under world. Clearing the lists too keeps nothing
        // pointing at destroyed objects.
        if (world) Destroy(world.gameObject);
        HighlightsStop();
        hlBars=0; hlFor=null; hlAll.Clear();
        localTm = null; rigs.Clear(); goals.Clear(); spots.Clear(); rep = null; map = null; target = -1; stats = null; statsState = "idle";
    }

    // Opens the replay of a code, or of each code in "A + B" joined into one: downloads and parses
    // each, loads the arena and the players' items, then builds the scene. On failure what was
    // open stays as it was and status says why.
    IEnumerator Load(string codes) {
        if (pulseOff && !PulseExempt) { Fail(PulseText); yield break; }
        var parts = codes.Split('+').Select(c => c.Trim()).Where(c => c != "").ToList();
        var list = new List<Replay>();
        string recId = "";
        foreach (var c in parts) {
            SetLoading(parts.Count > 1 ? $"Downloading replay {list.Count + 1} / {parts.Count}…" : "Downloading the replay…");
            progress = -1;
            // The body is the replay file; the recording id, when known, comes in a header.
            var get = Task.Run(async () => {
                using (var res = await Items.Http.GetAsync(API + "?code=" + Uri.EscapeDataString(c))) {
                    if (res.StatusCode == System.Net.HttpStatusCode.NotFound) throw new Exception("no replay has this code");
                    res.EnsureSuccessStatusCode();
                    return (data: await res.Content.ReadAsByteArrayAsync(), id: res.Headers.TryGetValues("X-Recording-Id", out var v) ? v.First() : "");
                }
            });
            while (!get.IsCompleted) yield return null;
            if (get.IsFaulted) { Fail($"Couldn't load {c}: {get.Exception.GetBaseException().Message}"); yield break; }
            if (list.Count == 0) recId = get.Result.id;
            try { list.Add(Replay.Parse(get.Result.data)); }
            catch (Exception e) { Fail($"Couldn't read {c}: {e.Message}"); yield break; }
        }
        Clear();
        if (list.Count > 1) SetLoading("Joining the replays…");
        var joined = Replay.Join(list);
        yield return ArenaLoader.Fetch(joined.arena, SetLoading);
        // Items, jerseys and the ball item are fetched behind the loading screen, so the players
        // are dressed from the first frame.
        var items = joined.players.SelectMany(p => PlayerRig.ItemKeys(p)).ToList();
        if (BallKey(joined.ballName) is string bk) items.Add((bk, bk));
        var shirts = joined.players.Select(p => PlayerRig.JerseyId(p)).Where(s => !string.IsNullOrEmpty(s)).ToList();
        foreach (var (f, k) in items) Items.Prefetch(f, k);
        shirts.ForEach(Items.PrefetchJersey);
        int ready = 0, all = items.Count + shirts.Count;
        while (ready < all) {
            ready = shirts.Count(s => Items.JerseyReady(s));
            foreach (var (f, k) in items) { Items.Poll(f, k); if (Items.Ready(f)) ready++; }
            loadingWhat = $"Loading players' items  {ready} / {all}"; progress = (float)ready / all;
            yield return null;
        }
        rep = joined;
        Build();
        home = false; loadingWhat = null; progress = -1;
        openCode = codes;
        var names = rigs.Select(r => Clean(r.p.name)).ToList();
        status = $"{Nice(rep.scene)} · {names.Count} players: {string.Join(", ", names)}";
        AddRecent(codes, rep.scene);
        AddToLibrary(codes, Nice(rep.scene), string.Join(";", names), PlayedFromId(recId));
        StartCoroutine(FetchStats(parts[0]));
        if (shotPath != null) StartCoroutine(ShotSequence());
    }

    // The code of the replay open now, digits only; "" when none is open.
    string OpenCode() => rep != null ? new string(openCode.Where(char.IsDigit).ToArray()) : "";

    // Builds scene, ball, rigs from rep
    void Build() {
        world = new GameObject("World").transform;
        string scene = PickScene(rep.scene);
        // With no matching scene, a plain pitch is built instead.
        if (scene != null) { map = MapLoader.Load(scene); map.root.transform.SetParent(world, true); cam.backgroundColor = map.background; }
        else Pitch();
        if (rep.arena>0 && ArenaLoader.Data!=null && ArenaLoader.Code==rep.arena) ArenaLoader.Place(map,world);
        cam.clearFlags = RenderSettings.skybox ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
        ball = new GameObject("Ball").transform; ball.SetParent(world); ball.localScale = Vector3.one*1.025f;
        defaultBall = new GameObject("def_ball_1"); defaultBall.transform.SetParent(ball, false);
        defaultBall.AddComponent<MeshFilter>().sharedMesh = PlayerRig.LoadMesh("ball", out var bh);
        defaultBall.AddComponent<MeshRenderer>().sharedMaterial = PlayerRig.PlayerMat(PlayerRig.LoadTex(bh), new Color(0.93f,0.93f,0.93f));
        ballItemPending = BallKey(rep.ballName)!=null;
        GoalNet.Ball=ball; GoalNet.BallRadius=0.123f;
        // Rigs are built only for players with head samples who were on team 0 or 1 at some point.
        foreach (var p in rep.players) if (p.head.Count > 0 && p.team.Exists(x=>x.Item1==0 || x.Item1==1)) rigs.Add(new PlayerRig(p, world));
        // Sorted by team at the replay's end, then by name ignoring case. target indexes into this
        // order.
        rigs.Sort((a,b) => a.p.TeamAt(rep.end)==b.p.TeamAt(rep.end)?string.Compare(a.p.name,b.p.name,StringComparison.OrdinalIgnoreCase):a.p.TeamAt(rep.end).CompareTo(b.p.TeamAt(rep.end)));
        goals.AddRange(rep.goalEvents); baseA=rep.baseA; baseB=rep.baseB;
        MakeSpots();
        t = rep.start; playing = true; mode = Cam.Broadcast;
    }
}
