/*
 * Holds the viewer's static tables and settings, and detects "3-man" moments in the loaded replay.
 * FindThreeMen steps through the replay at fixed intervals and finds the player nearest the ball,
 * then counts opposing heads around him. It collects the hits into Tm records in localTm, using
 * HeadAt and FlatDist to sample and measure. LoadBoard gets a board image by hash, from the disk
 * cache or by download, checks its SHA-256, and passes the texture to MapLoader only while that
 * hash is still boardHash. PitchMap turns pitch coordinates into points inside a screen rectangle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

public partial class ViewerApp : MonoBehaviour
{
    /// <summary>
    /// Each shot has a name, a source string, a film style and a length in seconds; the source is
    /// either a plain id or "map:" followed by a map name.
    /// </summary>
    static readonly (string name, string src, string film, float dur)[] AdShots = {
        ("01_crane",     "38062980750", "crane",     5.2f),
        ("02_track",     "65374348484", "track",     3.6f),
        ("03_broadcast", "65374348484", "broadcast", 3.4f),
        ("04_pov",       "65374348484", "pov",       3.0f),
        ("05_follow",    "38062980750", "follow",    3.0f),
        ("06_netcam",    "38062980750", "netcam",    4.6f),
        ("07_finale",    "38062980750", "finale",    5.4f),
        ("08_map1",      "map:Batumi",  "mapdolly",  1.6f),
        ("09_map2",      "map:BlueLockNG", "mapdolly", 1.6f),
        ("10_map3",      "map:SFArena", "mapdolly",  1.6f),
        ("11_map4",      "map:ZenitLevelNight", "mapdolly", 1.6f),
        ("12_map5",      "map:CoastArena", "mapdolly", 1.6f),
        ("13_map6",      "map:FoggyArenaDay",   "mapdolly",  1.6f),
        ("14_home",      "65374348484", "home",      3.2f),
        ("15_settings",  "65374348484", "settings",  2.6f),
        ("16_endbg",     "map:FoggyArena","endbg",   6.0f),
        ("17_bullet",    "38062980750", "bullet",    5.0f),
        ("19_top",       "38062980750", "top",       3.6f),
        ("20_hero",      "38062980750", "hero",      4.0f),
        ("21_dive",      "38062980750", "dive",      2.6f),
        ("18_boots",     "65374348484", "boots",     3.6f),
        ("22_bullet2",   "65374348484", "bullet",    5.0f),
    };
    public static readonly string[] QualityNames = { "Low", "Medium", "High", "Ultra" };
    /// <summary>
    /// FpsLimits is indexed in parallel with FpsNames, so both arrays must keep the same length and
    /// order; for example FpsIndex 3 selects 144 and the label "144".
    /// </summary>
    public static readonly int[] FpsLimits = { 30, 60, 120, 144, 240, 0 };   // 0 = uncapped
    public static readonly string[] FpsNames = { "30", "60", "120", "144", "240", "Max" };
    public static int Quality = 3;   // 3 Ultra by default
    public static int FpsIndex = 3;  // 144 fps by default
    public static bool VSync = true;
    public static bool NamesFacePlayer = true;
    public static float NameScale = 1.4f;
    public static float HideDelay = 2.5f;
    public static float LookSens = 3f;
    public static float MoveSpeed = 12f;
    public static readonly HashSet<string> CtlOff = new HashSet<string>();
    static string ctlBanner = "";
    static string ctlKind = "info";
    static string ctlAnn = "";
    static string ctlAnnKind = "info";
    /// <summary>
    /// LoadBoard discards a finished load unless the hash it fetched still equals this value.
    /// </summary>
    static string boardHash = "";            // sha-256 of the board image (empty = none)
    static string boardKind = "image";
    /// <summary>
    /// Lookups ignore case, so "batumi" and "Batumi" share one entry.
    /// </summary>
    public static readonly Dictionary<string, string> MapNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One client instance is shared by all callers; each request may run up to five minutes.
    /// </summary>
    static readonly System.Net.Http.HttpClient ClipHttp =
        new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };

    [Serializable] class ClipJob { public string game; public string key; public string code; public string scorer; public double rt; public double min; public double into; public int fps; public int kind; }
    static readonly float[] FilmShots = { 0f, 3.4f, 5.8f, 8.0f, 10.8f, 12.8f, 14.4f, 20.4f };
    static readonly string[] HlFilters = { "All", "Goals", "Missed chances", "Saves", "Passes", "Goals + passes", "Dribbles" };
    /// <summary>
    /// Pairs each highlight camera label with the Cam value it selects.
    /// </summary>
    static readonly (string name, Cam kind)[] HlCams = {
        ("Broadcast", Cam.Broadcast), ("Ball", Cam.Ball), ("Follow", Cam.Follow), ("POV", Cam.POV)
    };

    /// <summary>
    /// One highlight moment: its kind, a time t with span t0..t1, and the who/sub/pid strings; team
    /// and shotT start at -1 until they are set.
    /// </summary>
    class HMoment
    {
        public HKind kind;
        public double t, t0, t1;
        public string who, sub, pid;
        public int team = -1;
        public bool big;
        public double shotT = -1;
    }

    static readonly (string name, Color col)[] Tints = {
        ("White", Color.white), ("Black", new Color(0.08f, 0.08f, 0.09f)), ("Grey", new Color(0.5f, 0.5f, 0.52f)),
        ("Red", new Color(0.9f, 0.15f, 0.12f)), ("Blue", new Color(0.15f, 0.4f, 0.95f)), ("Sky", new Color(0.45f, 0.75f, 1f)),
        ("Green", new Color(0.2f, 0.75f, 0.3f)), ("Gold", new Color(1f, 0.78f, 0.25f)), ("Orange", new Color(1f, 0.5f, 0.1f)),
        ("Purple", new Color(0.55f, 0.25f, 0.9f)), ("Pink", new Color(1f, 0.45f, 0.7f))};
    static readonly int[] GameBadges = { 1, 3, 2, 5, 6, 4 };

    // the palette: near-black panels, warm gold accent
    static readonly Color Ink = new Color(0.030f, 0.035f, 0.05f, 0.86f), Ink2 = new Color(0.070f, 0.08f, 0.11f, 0.97f), Ink3 = new Color(0.13f, 0.14f, 0.18f, 1f);
    static readonly Color Accent = new Color(0.965f, 0.770f, 0.330f), Text = new Color(0.96f, 0.97f, 0.99f), Dim = new Color(0.60f, 0.63f, 0.70f), Sky = new Color(0.45f, 0.80f, 1f);
    static readonly Color OnAccent = new Color(0.10f, 0.075f, 0.02f);
    public static bool ShowNames = true, ShowKits = true;

    // The settings are grouped into four panes.
    static readonly string[] SetCats = { "General", "Playback", "Graphics", "Free camera" };
    static readonly string[] SetCatSub = {"Names, kits, the stadium", "Slow motion and the controls", "Quality and frame rate", "Mouse and movement"};

    /// <summary>
    /// The avatar tables are keyed by the same string: finished textures, keys currently loading,
    /// and raw downloaded bytes.
    /// </summary>
    static readonly Dictionary<string, Texture2D> avatarCache = new Dictionary<string, Texture2D>();
    static readonly HashSet<string> avatarLoading = new HashSet<string>();
    static readonly Dictionary<string, byte[]> avatarBytes = new Dictionary<string, byte[]>();
    void SetLoading(string s) { loadingWhat = s; }

    /// <summary>
    /// A null name is treated as empty; the comparison trims the name and ignores case.
    /// </summary>
    bool IsShotFollow(PlayerRig r) { return (r.p.name ?? "").Trim().Equals(shotFollow, StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Logs a run only while runStart is set (&gt;= 0), with times relative to rep.start, then
    /// clears runStart so a second call logs nothing. For example, runStart = start+12.5 and tt =
    /// start+14 gives "12.50s..14.00s (1.50 s)".
    /// </summary>
    void EndFootRun(double tt, ref double runStart, string runKind, double runLow, CultureInfo ic)
    {
        if (runStart >= 0)
        {
            Debug.Log("[foot] " + runKind + " " + (runStart - rep.start).ToString("F2", ic) + "s.." +
                      (tt - rep.start).ToString("F2", ic) + "s (" + (tt - runStart).ToString("F2", ic) +
                      " s) lowest top " + runLow.ToString("F3", ic) + " m");
        }
        runStart = -1;
    }

    /// <summary>
    /// Short-circuits to false for a null id, an unknown id, a player without a head track, or a
    /// failed sample.
    /// </summary>
    static bool HeadAt(string id, double at, out Vector3 h, Dictionary<string, ReplayPlayer> byId)
    {
        h = default(Vector3);
        ReplayPlayer p;
        Quaternion rot;
        return id != null && byId.TryGetValue(id, out p) && p.head != null && p.head.Sample(at, out h, out rot);
    }

    /// <summary>
    /// Distance in the x/z plane, ignoring height: (0,5,0) to (3,0,4) gives 5.
    /// </summary>
    internal static float FlatDist(Vector3 a, Vector3 b)
    {
        return new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }

    // The local 3-man check, sampled every TmStep: the player nearest the ball (within TmLimit, the
    // ball no higher than TmBallHigh) with three or more opponents within TmOpponent of him. Hits
    // under TmGap apart make one moment, moments on the same victim under TmMerge apart are
    // merged, and a moment counts when it lasts TmMin and the ball moves TmBallMoved in it. The
    // first TmKickOff seconds of each part and TmAfterGoal seconds after a goal are skipped.
    void FindThreeMen()
    {
        // Rebuilt from scratch on every call.
        localTm = new List<Tm>();
        var byId = new Dictionary<string, ReplayPlayer>();
        // Players with an empty id are skipped; a repeated id keeps the last player.
        foreach (var p in rep.players) if (!string.IsNullOrEmpty(p.id)) byId[p.id] = p;
        // Kick-off times are every part start plus the replay start.
        var kicks = new List<double>(rep.parts) { rep.start };
        Tm cur = null;
        // Folds cur into the previous moment when the victim and team match and the gap is under
        // TmMerge: the end and ball are extended, the smaller far is kept and the opponent sets
        // are joined. Otherwise cur is appended. cur must be non-null.
        void Close()
        {
            var prev = localTm.Count > 0 ? localTm[localTm.Count - 1] : null;
            if (prev != null && prev.victim == cur.victim && prev.team == cur.team && cur.t0 - prev.t1 < TmMerge)
            { prev.t1 = cur.t1; prev.last = cur.last; prev.b1 = cur.b1; prev.far = Mathf.Min(prev.far, cur.far); prev.by.UnionWith(cur.by); }
            else localTm.Add(cur);
            cur = null;
        }
        for (double at = rep.start; at <= rep.end; at += TmStep)
        {
            // A victim of -1 means this step has no hit.
            int victim = -1, team = -1; float far = 0; Vector3 b = default, vh = default;
            var by = new List<(int i, float d)>();
            if (!kicks.Exists(k => at >= k && at - k < TmKickOff) && !goals.Exists(g => at >= g.at && at - g.at < TmAfterGoal)
                && rep.ball.Sample(at, out b, out _) && b.y <= TmBallHigh)
            {
                // best shrinks as closer heads are found; because the test is <=, a later player
                // at an equal distance replaces an earlier one.
                float best = TmLimit;
                for (int i = 0; i < rep.players.Count; i++)
                    if (TmTeam(rep.players[i], at) >= 0 && HeadAt(rep.players[i].id, at, out var h, byId) && FlatDist(h, b) <= best)
                    { best = FlatDist(h, b); victim = i; vh = h; }
                // The opponents are the other team, which assumes TmTeam returns 0 or 1.
                if (victim >= 0) team = 1 - TmTeam(rep.players[victim], at);
                for (int i = 0; i < rep.players.Count && victim >= 0; i++)
                    if (TmTeam(rep.players[i], at) == team && HeadAt(rep.players[i].id, at, out var h, byId) && FlatDist(h, vh) <= TmOpponent)
                        by.Add((i, FlatDist(h, vh)));
                by.Sort((x, y) => x.d.CompareTo(y.d));
                // far is the third-nearest opponent's distance: with distances 1.2, 2.0, 3.1 and
                // 4.0 it is 3.1. Fewer than three opponents drops the victim for this step.
                if (by.Count >= 3) far = by[2].d; else victim = -1;
            }
            // A step without a hit does not end the moment by itself; only a gap over TmGap since
            // the last hit, or a hit on another victim or team, closes it.
            if (cur != null && (at - cur.last > TmGap || victim >= 0 && (victim != cur.victim || team != cur.team))) Close();
            if (victim < 0) continue;
            // A new moment starts at the first hit and keeps the ball position from that time.
            if (cur == null) cur = new Tm { t0 = at, team = team, victim = victim, far = far, b0 = b };
            // far keeps the minimum over the steps, i.e. the tightest ring seen.
            cur.t1 = cur.last = at; cur.b1 = b; cur.far = Mathf.Min(cur.far, far);
            foreach (var x in by) cur.by.Add(x.i);
        }
        // Closes the moment still open when the replay ends.
        if (cur != null) Close();
        // The filter runs after merging, so short pieces that were merged can still pass as one
        // moment.
        localTm.RemoveAll(m => m.t1 - m.t0 < TmMin || FlatDist(m.b0, m.b1) < TmBallMoved);
    }

    /// <summary>
    /// Stores the raw values of both sides for comparison, plus their strings formatted with fmt.
    /// </summary>
    static void AddStatRow(List<(string, double, double, string, string)> rows, MatchStats.Pl tl, MatchStats.Pl tr,
                           string label, string key, string fmt = "0")
    {
        rows.Add((label, tl.N(key), tr.N(key), tl.N(key).ToString(fmt), tr.N(key).ToString(fmt)));
    }

    void Cell(int i, string s, float[] cx, Rect row, bool bold = false, Color? col = null)
    {
        // Column i starts 14 px plus cx[i] into the row; column 1 is 260 wide, the others are 140.
        // Columns 0 and 1 are left-aligned and the rest are centred.
        Rect rr = new Rect(row.x + 14 + cx[i], row.y, i == 1 ? 260 : 140, row.height);
        Label(rr, s, 15, col ?? Text, bold, i <= 1 ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter);
    }

    // Loads the board image with hash h from the cache, or downloads it and caches it.
    static IEnumerator LoadBoard(string h)
    {
        // The cache file is named after the hash it should contain.
        string path = Path.Combine(BoardDir, h + ".img");
        byte[] data = null;
        try
        {
            // A read error leaves data null, which falls through to a download.
            if (File.Exists(path)) data = File.ReadAllBytes(path);
        }
        catch { }
        // A cached file is used only if its content still hashes to h.
        if (data == null || Sha256Hex(data) != h)
        {
            data = null;
            using (UnityWebRequest req = UnityWebRequest.Get("https://stats.example/api/v/board?h=" + h))
            {
                req.timeout = 120;
                req.SendWebRequest();
                while (!req.isDone)
                {
                    // Aborts once more than 100 MiB have arrived and ends without an image.
                    if (req.downloadedBytes > 100ul * 1024 * 1024)
                    {
                        req.Abort();
                        yield break;
                    }
                    yield return null;
                }
                if (req.result == UnityWebRequest.Result.Success)
                {
                    byte[] d = req.downloadHandler.data;
                    // Accepts only a successful response longer than 100 bytes whose hash matches
                    // h.
                    if (d != null && d.Length > 100 && Sha256Hex(d) == h) data = d;
                }
                if (data == null) yield break;
                try
                {
                    Directory.CreateDirectory(BoardDir);
                    // Clears the whole directory first so only the newest board stays cached;
                    // write errors are ignored and the image is still used.
                    foreach (string f in Directory.GetFiles(BoardDir)) File.Delete(f);
                    File.WriteAllBytes(path, data);
                }
                catch { }
            }
        }
        // If boardHash changed during the load, this result is stale and is dropped.
        if (h != boardHash) yield break;
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
        // LoadImage resizes the 2x2 placeholder; images outside 64x32 to 8192x8192 are rejected
        // and the texture is destroyed.
        if (!tex.LoadImage(data, false) || tex.width < 64 || tex.height < 32 || tex.width > 8192 || tex.height > 8192)
        {
            Destroy(tex);
            yield break;
        }
        MapLoader.SetBannerSource(tex);
    }

    /// <summary>
    /// Maps pitch coordinates into rectangle r, where x spans xa..xb and z spans -72..72.
    /// </summary>
    struct PitchMap
    {
        public Rect r;
        public bool rot;
        public float xa, xb;   // pitch x range drawn
        public Vector2 Pt(float x, float z)
        {
            if (rot)
            {
                // map rotated 90 degrees: touchline (z = -72) to the right edge
                return new Vector2(r.center.x - (z / 72f) * (r.width / 2f), r.y + (xb - x) / (xb - xa) * r.height);
            }
            // With xa=-100, xb=100 and r.width=400, x=0 lands at r.x+200; z=0 lands halfway
            // between r.yMax and the top.
            return new Vector2(r.x + (x - xa) / (xb - xa) * r.width, r.yMax - (z + 72f) / 144f * r.height);
        }
        /// <summary>
        /// Screen pixels per pitch unit along the drawn x axis, which runs vertically when rot is
        /// set.
        /// </summary>
        public float Ppm => rot ? r.height / (xb - xa) : r.width / (xb - xa);
    }

    /// <summary>
    /// A detected moment: t0..t1 is its span, last is its latest hit, b0/b1 are the ball at start
    /// and end, far is its smallest third-opponent distance, and by holds every opponent index that
    /// took part.
    /// </summary>
    class Tm
    {
        public double t0, t1; public int team, victim; public float far; public Vector3 b0, b1; public double last;
        public HashSet<int> by = new HashSet<int>();
    }
}
