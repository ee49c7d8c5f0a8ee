/*
 * Runs a single-player football practice scene with three parts: a menu drawn over a live map
 * backdrop, an equipment picker saved to PlayerPrefs, and a play mode where a CharacterController
 * player kicks a Rigidbody ball at goals built from box colliders. Start applies quality settings,
 * loads prefs and the item list, then either shows the menu backdrop or, when given command-line
 * arguments, goes straight into Play and can screenshot and quit. The scr value steers Update,
 * LateUpdate and OnGUI, and Play holds it at Loading until the world is built. ClearWorld runs
 * before every map load so that goal data and the ball and player references never outlive their
 * objects. Ball behaviour is split across Kick (launch), FixedUpdate (spin bend), LateUpdate (body
 * pushes) and PlayUpdate (goal detection).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Solo practice: pick a map, wear equipment locally and kick a ball at the goals.
/// No server, no accounts.
/// </summary>
public class PracticeApp : MonoBehaviour {
    /// <summary>
    /// Main through Settings are drawn inside Menu's panel. Loading, Play and Pause each have their
    /// own branch in OnGUI.
    /// </summary>
    enum Scr { Main, Maps, Store, Mine, Settings, Loading, Play, Pause }
    Scr scr;
    Scr back;

    // --- world
    Camera cam;
    /// <summary>
    /// Root of everything built for the current map, so destroying it in ClearWorld removes the
    /// whole session.
    /// </summary>
    Transform world;
    MapLoader.Map map;
    string mapScene, mapName;
    /// <summary>
    /// Built from me by MakeRig and rebuilt whenever name, number or worn items change.
    /// </summary>
    PlayerRig rig;
    ReplayPlayer me;
    Transform player, ball;
    CharacterController cc;
    Rigidbody rb;
    List<Item> items = new List<Item>();
    /// <summary>
    /// footDrop is the measured distance from the rig's head pivot to its soles, recomputed in
    /// MakeRig. ballR is the world ball radius used for ground offsets, reach and the goal test.
    /// </summary>
    float footDrop = 1.6f, ballR = 0.123f;
    /// <summary>
    /// Flattened unit direction from the first goal to the second, used to place and aim the player
    /// at spawn.
    /// </summary>
    Vector3 along = Vector3.right;
    /// <summary>
    /// One entry per goal: ground-level centre of the goal line, outward axis pointing away from
    /// the pitch centre, sideways axis, half-width and height. Goal detection and the -testgoal
    /// shot read it.
    /// </summary>
    readonly List<(Vector3 at, Vector3 ax, Vector3 side, float w, float h)> goalBoxes = new();

    // --- player + prefs
    float yaw, pitch, turn = 200f, vy;
    float sens = 2f, fov = 75f;
    bool invertY, showFps, highQ = true, tp, keeper;
    string myName = "Player", myNum = "10";
    int shirt = 0;
    /// <summary>
    /// Maps a CATS slot name to an item key. The "ball" slot is applied by BallItem and is kept off
    /// the rig's clothes.
    /// </summary>
    readonly Dictionary<string, string> eq = new();

    // --- ball handling
    float charge; bool charging; float swing; bool chipNext;
    /// <summary>
    /// defBall is the built-in ball mesh child. ballItem is an equipped item that replaces it, and
    /// ballItemKey is the key last shown or given up on.
    /// </summary>
    GameObject defBall, ballItem; string ballItemKey;

    // --- match
    Vector3 centre;
    /// <summary>
    /// goalFlash is the remaining seconds of the GOAL text. goalLock stops further counting until
    /// ResetBall clears it.
    /// </summary>
    int goals; float goalFlash; bool goalLock;
    float fps, fpsT; int fpsN;

    // --- menu/camera
    Vector3 menuCamPos; Quaternion menuCamRot;
    /// <summary>
    /// True only while a left press that began over the right 38% of the screen is held.
    /// </summary>
    bool dragTurn;

    // --- ui
    string cat = "Boots", search = "", status = "";
    Vector2 listScroll;
    /// <summary>
    /// Keyed by the exact goal positions GoalsFromMesh adds to map.goals, so Goals can look them up
    /// with the same vectors.
    /// </summary>
    readonly Dictionary<Vector3, (float, float)> meshGoalSize = new();
    /// <summary>
    /// Caches null results as well, so a missing texture is not reloaded on every GUI pass.
    /// </summary>
    readonly Dictionary<string, Texture2D> _img = new();

    /// <summary>
    /// id is the scene passed to MapLoader, name is shown to the player, and img is a texture under
    /// Resources/Practice.
    /// </summary>
    static readonly (string id, string name, string img)[] MAPS = {
        ("BlueLock", "Blue Lock", "map_BlueLock"),
        ("FoggyArena", "Foggy Arena", "map_FoggyArena"),
        ("Batumi", "Batumi", "map_Batumi")
    };
    // equipment cabinet categories, like the in-match store
    static readonly (string cat, string slot)[] CATS = {
        ("Boots", "boots"), ("Gloves", "glove"), ("Hats", "hat"), ("Glasses", "glass"),
        ("Masks", "mouth"), ("Shin Pads", "shinpads"), ("Balls", "ball")
    };
    /// <summary>
    /// Indexed by shirt. PlayerCard draws black numbers on entries 2 and 4 and white on the others.
    /// </summary>
    static readonly Color[] SHIRTS = {
        new Color(0.22f, 0.5f, 0.95f), new Color(0.95f, 0.27f, 0.17f), Color.white,
        new Color(0.12f, 0.12f, 0.14f), new Color(0.98f, 0.8f, 0.15f), new Color(0.2f, 0.75f, 0.35f),
        new Color(0.6f, 0.3f, 0.9f), new Color(1f, 0.45f, 0.7f)
    };

    // UI style: rounded panels
    static readonly Color Bg = new Color(0.055f, 0.065f, 0.09f, 0.94f), Card = new Color(0.11f, 0.125f, 0.16f, 1f);
    static readonly Color Accent = new Color(0.27f, 0.72f, 1f), Gold = new Color(1f, 0.8f, 0.25f), Dim = new Color(0.62f, 0.66f, 0.74f);
    /// <summary>
    /// Shared rounded-corner texture and styles, built once by InitUI and kept in static fields.
    /// </summary>
    static Texture2D _round;
    static GUIStyle _panel, _txt;
    static Font _font;

    // --------------------------------------------------------------- boot
    void Start() {
        // Quality baseline. ApplyQuality later overrides shadows and anti-aliasing from the saved
        // highQ choice.
        Application.targetFrameRate = 144;
        QualitySettings.vSyncCount = 1;
        QualitySettings.shadowDistance = 90f;
        QualitySettings.antiAliasing = 8;
        QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
        Texture.SetGlobalAnisotropicFilteringLimits(16, 16);
        Items.LoadSettings();
        ViewerApp.ShowNames = true;
        ViewerApp.ShowKits = true;
        // use the same item cache as the viewer when it has one, so items never download twice
        try {
            string dir = System.IO.Path.GetDirectoryName(Application.persistentDataPath);
            string vc = System.IO.Path.Combine(dir, "VRFS Replay Viewer", "itemcache");
            // An ExtraCache that is already set is left alone, and a folder that does not exist is
            // ignored.
            if (string.IsNullOrEmpty(Items.ExtraCache) && System.IO.Directory.Exists(vc)) Items.ExtraCache = vc;
        } catch {}

        // Camera.main must exist here; a scene with no camera tagged MainCamera fails on the next
        // line.
        cam = Camera.main;
        cam.gameObject.AddComponent<Tonemap>();
        cam.nearClipPlane = 0.03f;
        cam.farClipPlane = 3000f;
        cam.fieldOfView = 50f;
        // Prefs load before the command line is read, so -wear entries overwrite saved equipment.
        // LoadItems must finish before the store can list anything.
        LoadPrefs();
        ApplyQuality();
        LoadItems();

        // optional: "-map <scene>" boots straight into practice (testing/self-verification), "-shot <path>" then saves a screenshot.
        string[] args = Environment.GetCommandLineArgs();
        string map = null, shot = null, screen = null;
        // The loop stops one short of the end because each flag reads the argument after it. -wear
        // takes "slot=key,slot=key"; pieces without exactly one '=' are skipped. For example,
        // "boots=a1,hat=b2" sets eq["boots"]="a1" and eq["hat"]="b2".
        for (int i = 0; i < args.Length - 1; i++) {
            if (args[i] == "-map") map = args[i + 1];
            if (args[i] == "-shot") shot = args[i + 1];
            if (args[i] == "-screen") screen = args[i + 1];
            if (args[i] == "-wear") foreach (string p in args[i + 1].Split(',')) {
                var kv = p.Split('='); if (kv.Length == 2) eq[kv[0]] = kv[1];
            }
        }
        if (Array.IndexOf(args, "-tp") >= 0) tp = true;
        if (Array.IndexOf(args, "-keeper") >= 0) keeper = true;
        // -map skips the menu entirely. -screen only takes effect on the menu path and is matched
        // case-insensitively, so "store" opens Scr.Store.
        if (map != null) StartCoroutine(Play(map));
        else { Backdrop(); if (screen != null && Enum.TryParse(screen, true, out Scr os)) scr = os; }
        // Runs alongside Play, so the capture waits on the loading state that Play sets.
        if (shot != null) StartCoroutine(Shot(shot));
    }

    /// <summary>
    /// Waits at least 3 s, then until no items are downloading and loading has finished, but never
    /// past 40 s from the call. It may stage a goal test, then captures the screen and quits the
    /// application.
    /// </summary>
    IEnumerator Shot(string path) {
        // wait while anything is still streaming in (map mesh, item downloads), at most 40 seconds
        float until = Time.realtimeSinceStartup + 40f;
        yield return new WaitForSeconds(3f);
        while (Time.realtimeSinceStartup < until && (Items.Pending > 0 || scr == Scr.Loading)) yield return null;
        // autonomous goal test: pops the ball at the goal and checks the net/goal bookkeeping
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "-testgoal") >= 0 && goalBoxes.Count > 0 && rb != null) {
            var g = goalBoxes[0];
            // The ball starts 9 m on the pitch side of the first goal line and 0.6 m up, moving 20
            // m/s outward with 1.5 m/s of lift, so it crosses the line well inside the 1 s wait.
            var at = g.at - g.ax * 9f + Vector3.up * 0.6f;
            rb.position = at; ball.position = at;
            rb.linearVelocity = g.ax * 20f + Vector3.up * 1.5f;
            rb.angularVelocity = Vector3.zero;
            // The controller is disabled around the teleport because an enabled
            // CharacterController overrides a direct position change.
            cc.enabled = false; player.position = g.at - g.ax * 13f + g.side * 2.5f; cc.enabled = true;
            yaw = Quaternion.LookRotation(g.ax).eulerAngles.y - 8f; pitch = 4f;
            yield return new WaitForSeconds(1f);
            Debug.Log($"[shot] testgoal: goals={goals} ball={ball.position}");
        } else yield return new WaitForSeconds(1.5f);
        if (scr == Scr.Play && ball != null) Debug.Log($"[shot] map={mapScene} player={player.position} ball={ball.position} goals={goalBoxes.Count} footDrop={footDrop:0.00}");
        ScreenCapture.CaptureScreenshot(path);
        // CaptureScreenshot writes at the end of a frame, so a few frames and half a second pass
        // before Quit.
        yield return null; yield return null;
        yield return new WaitForSeconds(0.5f);
        Application.Quit();
    }

    /// <summary>
    /// Reads Resources/Practice/items as a JSON array of objects with k, n and c fields. A missing
    /// asset leaves the list empty, and a non-array parse result iterates nothing.
    /// </summary>
    void LoadItems() {
        TextAsset t = Resources.Load<TextAsset>("Practice/items");
        if (t == null) return;
        foreach (var e in Json.Arr(Json.Parse(t.text)) ?? new List<object>()) {
            var m = Json.Obj(e);
            items.Add(new Item { key = Json.Str(Json.Get(m, "k"), null), name = Json.Str(Json.Get(m, "n"), null), cat = Json.Str(Json.Get(m, "c"), null) });
        }
    }

    /// <summary>
    /// cat holds the display category, such as "Boots", and is compared with CATS.cat in
    /// StoreScreen.
    /// </summary>
    class Item { public string key, name, cat; }

    void LoadPrefs() {
        sens = PlayerPrefs.GetFloat("sens", 2f);
        fov = PlayerPrefs.GetFloat("fov", 75f);
        invertY = PlayerPrefs.GetInt("invy", 0) == 1;
        showFps = PlayerPrefs.GetInt("fps", 0) == 1;
        highQ = PlayerPrefs.GetInt("hq", 1) == 1;
        myName = PlayerPrefs.GetString("name", "Player");
        myNum = PlayerPrefs.GetString("num", "10");
        shirt = PlayerPrefs.GetInt("shirt", 0);
        // Equipment is stored as "eq_" plus the slot name. An empty string means nothing is worn,
        // so no entry is added.
        foreach (var cc in CATS) {
            string v = PlayerPrefs.GetString("eq_" + cc.slot, "");
            if (v != "") eq[cc.slot] = v;
        }
    }

    void SavePrefs() {
        PlayerPrefs.SetFloat("sens", sens);
        PlayerPrefs.SetFloat("fov", fov);
        PlayerPrefs.SetInt("invy", invertY ? 1 : 0);
        PlayerPrefs.SetInt("fps", showFps ? 1 : 0);
        PlayerPrefs.SetInt("hq", highQ ? 1 : 0);
        PlayerPrefs.SetString("name", myName);
        PlayerPrefs.SetString("num", myNum);
        PlayerPrefs.SetInt("shirt", shirt);
        // Unworn slots are written as "", which LoadPrefs skips, so removals survive a restart.
        foreach (var cc in CATS) PlayerPrefs.SetString("eq_" + cc.slot, eq.TryGetValue(cc.slot, out string v) ? v : "");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Called after every settings change. With highQ off it drops to hard shadows, medium
    /// resolution and 2x MSAA.
    /// </summary>
    void ApplyQuality() {
        QualitySettings.shadows = highQ ? ShadowQuality.All : ShadowQuality.HardOnly;
        QualitySettings.shadowResolution = highQ ? ShadowResolution.VeryHigh : ShadowResolution.Medium;
        QualitySettings.antiAliasing = highQ ? 8 : 2;
    }

    // --------------------------------------------------------------- world
    void ClearWorld() {
        // Destroy takes effect at the end of the frame, but the nulled fields make the rb, player
        // and rig guards elsewhere skip this session at once.
        if (world != null) Destroy(world.gameObject);
        world = null; map = null; rig = null; ball = null; rb = null; player = null;
        goalBoxes.Clear(); meshGoalSize.Clear();
    }

    /// <summary>
    /// Builds the menu scene: FoggyArena when available, otherwise the first MAPS entry, with a
    /// fixed camera and the player rig standing in front of it.
    /// </summary>
    void Backdrop() {
        ClearWorld();
        world = new GameObject("World").transform;
        string id = MapLoader.Has("FoggyArena") ? "FoggyArena" : MAPS[0].id;
        map = MapLoader.Load(id);
        map.root.transform.SetParent(world, true);
        cam.backgroundColor = map.background;
        cam.clearFlags = RenderSettings.skybox ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;

        // Midpoint of the first two goals, or the origin when the map has fewer than two.
        Vector3 mid = map.goals.Count >= 2 ? (map.goals[0] + map.goals[1]) / 2f : Vector3.zero;
        if (map.flags.Count > 0) {                                        // camera behind a corner flag, looking across the pitch
            Vector3 fl = map.flags[0];
            // Chooses the flag with the smallest x+z. For flags at (50,0,30) and (-50,0,-30) the
            // sums are 80 and -80, so the second flag wins.
            foreach (var f in map.flags) if (f.x + f.z < fl.x + fl.z) fl = f;
            Vector3 outward = fl - mid; outward.y = 0; outward.Normalize();
            // 3.5 m beyond the flag away from the pitch, 1.2 m to the side and 1.15 m up, looking
            // at a point 1 m above the midpoint.
            menuCamPos = fl + outward * 3.5f + Vector3.Cross(Vector3.up, outward) * 1.2f + Vector3.up * 1.15f;
            menuCamRot = Quaternion.LookRotation(mid + Vector3.up * 1f - menuCamPos);
        } else {
            menuCamPos = mid + new Vector3(-30f, 4f, -20f);
            menuCamRot = Quaternion.LookRotation(mid - menuCamPos);
        }
        cam.transform.SetPositionAndRotation(menuCamPos, menuCamRot);
        cam.fieldOfView = 50f;

        // MakeRig runs first because PlaceMenuRig needs both the rig and the footDrop that MakeRig
        // measures.
        MakeRig(world);
        PlaceMenuRig();
    }

    /// <summary>
    /// Update calls this every menu frame. It stands the rig 3.4 m ahead of the camera and 1.15 m
    /// to its right on the ground, facing the turntable angle.
    /// </summary>
    void PlaceMenuRig() {
        if (rig == null) return;
        Vector3 fwd = menuCamRot * Vector3.forward; fwd.y = 0; fwd.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        // Without flags, ground is assumed 4 m below the camera, matching the camera's height
        // above the pitch.
        float gy = map != null && map.flags.Count > 0 ? map.flags[0].y : menuCamPos.y - 4f;
        Vector3 at = menuCamPos + fwd * 3.4f + right * 1.15f;
        at.y = Ground(at, gy);
        // Lifting the head pivot by footDrop puts the soles exactly on the ground height.
        rig.head.SetPositionAndRotation(at + Vector3.up * footDrop, Quaternion.Euler(0, turn, 0));
        rig.StandPose();
        rig.SetShirt(SHIRTS[shirt]);
    }

    // ground under a point in the live map; the flag height stands in when nothing is below (floating, or no colliders yet)
    float Ground(Vector3 at, float fallback) {
        // Casts from 30 m above the point down 80 m, so it finds surfaces from 30 m above to 50 m
        // below. Triggers are ignored.
        if (Physics.Raycast(at + Vector3.up * 30f, Vector3.down, out RaycastHit h, 80f, ~0, QueryTriggerInteraction.Ignore)) return h.point.y;
        return fallback;
    }

    void MakeRig(Transform parent) {
        if (rig != null) Destroy(rig.root);
        // The ball slot is excluded here; BallItem applies it to the ball object instead.
        me = new ReplayPlayer { id = "me", name = string.IsNullOrWhiteSpace(myName) ? "Player" : myName, number = myNum, color = "#fff" };
        foreach (var kv in eq) if (kv.Key != "ball" && !string.IsNullOrEmpty(kv.Value)) me.clothes[kv.Key] = kv.Value;
        rig = new PlayerRig(me, parent);
        // Posing the rig at y=100 lets the lowest leg bound be turned into a head-to-sole
        // distance.
        rig.head.SetPositionAndRotation(new Vector3(0, 100f, 0), Quaternion.identity);
        rig.StandPose();
        // the head pivot sits 100m up (as in the replay), so measure the feet and put the soles on the ground
        float low = float.MaxValue;
        foreach (var l in new[] { rig.legL, rig.legR })
            if (l) foreach (var r in l.GetComponentsInChildren<Renderer>()) low = Mathf.Min(low, r.bounds.min.y);
        // If the lowest leg renderer bound sits at 98.35, footDrop is 1.65. Results are clamped to
        // 1.10–2.20 m, and a rig with no leg renderers falls back to 1.6.
        footDrop = low < float.MaxValue ? Mathf.Clamp(100f - low, 1.10f, 2.20f) : 1.6f;
        rig.SetShirt(SHIRTS[shirt]);
    }

    // --------------------------------------------------------------- match
    IEnumerator Play(string scene) {
        // The two yields let OnGUI draw the Loading panel before the heavy work starts. An unknown
        // scene returns to the Main screen with a status message.
        scr = Scr.Loading; mapScene = scene;
        // Array.Find returns a default tuple when nothing matches, and its null name falls back to
        // the scene id.
        mapName = Array.Find(MAPS, m => m.id == scene).name ?? scene;
        yield return null; yield return null;
        ClearWorld();
        world = new GameObject("World").transform;
        if (!MapLoader.Has(scene)) { status = "Map not found: " + scene; scr = Scr.Main; Backdrop(); yield break; }
        map = MapLoader.Load(scene);
        map.root.transform.SetParent(world, true);
        cam.backgroundColor = map.background;
        cam.clearFlags = RenderSettings.skybox ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
        yield return null;
        // colliders for the map meshes, a batch per frame
        int n = 0;
        // Adds mesh colliders, skipping meshes with fewer than 3 vertices, missing or disabled
        // renderers, or a bounds diagonal under 0.25 m. It yields after every 120 colliders to
        // spread the cost over frames, and collider creation errors are swallowed.
        foreach (var mf in map.root.GetComponentsInChildren<MeshFilter>()) {
            Mesh m = mf.sharedMesh;
            if (m == null || m.vertexCount < 3) continue;
            var r = mf.GetComponent<MeshRenderer>();
            if (r == null || !r.enabled) continue;
            if (r.bounds.size.magnitude < 0.25f) continue;
            try { var c = mf.gameObject.AddComponent<MeshCollider>(); c.sharedMesh = m; n++; } catch {}
            if (n % 120 == 0) yield return null;
        }
        // Map gizmos give the goals when there are at least two; otherwise they are inferred from
        // goal-frame meshes.
        if (map.goals.Count < 2) GoalsFromMesh();
        centre = map.goals.Count >= 2 ? (map.goals[0] + map.goals[1]) / 2f : Vector3.zero;
        along = map.goals.Count >= 2 ? map.goals[1] - map.goals[0] : Vector3.right;
        // If the goals are less than 0.1 m apart horizontally, the direction falls back to +x.
        along.y = 0; along = along.sqrMagnitude > 0.01f ? along.normalized : Vector3.right;
        centre.y = Ground(centre, centre.y);

        // safety floor in case the stadium has holes under the pitch
        var floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
        floor.name = "safety floor"; floor.transform.SetParent(world);
        floor.transform.position = centre + Vector3.down * 0.02f; floor.transform.localScale = new Vector3(60f, 1, 60f);
        Destroy(floor.GetComponent<MeshRenderer>());

        // Goals must run after centre is set, because each goal's outward axis points away from
        // centre.
        Goals();
        Debug.Log($"[goals] {goalBoxes.Count}: " + string.Join(" | ", goalBoxes.ConvertAll(b => $"{b.at} w={b.w * 2f:0.0} h={b.h:0.0}")));

        // player
        player = new GameObject("Player").transform; player.SetParent(world);
        cc = player.gameObject.AddComponent<CharacterController>();
        // The capsule centre sits at half its height, so its bottom is the transform origin, which
        // is where the soles go.
        cc.height = footDrop + 0.12f; cc.radius = 0.28f; cc.center = new Vector3(0, cc.height / 2f, 0);
        cc.stepOffset = 0.35f; cc.slopeLimit = 50f; cc.skinWidth = 0.03f;
        // Spawns 6 m from the centre spot toward the first goal, facing along, which is toward the
        // second goal.
        Vector3 start = centre - along * 6f; start.y = centre.y + 0.05f;
        cc.enabled = false; player.position = start; cc.enabled = true;
        yaw = Quaternion.LookRotation(along).eulerAngles.y; pitch = 8f; vy = 0;
        MakeRig(world);

        // ball
        ball = new GameObject("Ball").transform; ball.SetParent(world); ball.localScale = Vector3.one * 1.025f;
        defBall = new GameObject("def_ball_1"); defBall.transform.SetParent(ball, false);
        defBall.AddComponent<MeshFilter>().sharedMesh = PlayerRig.LoadMesh("ball", out string bt);
        defBall.AddComponent<MeshRenderer>().sharedMaterial = PlayerRig.PlayerMat(PlayerRig.LoadTex(bt), new Color(0.93f, 0.93f, 0.93f));
        ballR = 0.123f;
        var sc = ball.gameObject.AddComponent<SphereCollider>(); sc.radius = 0.12f;
        // Maximum bounce combine means the ball's 0.62 applies even against less bouncy surfaces.
        sc.material = new PhysicsMaterial("ball") { bounciness = 0.62f, dynamicFriction = 0.45f, staticFriction = 0.5f, bounceCombine = PhysicsMaterialCombine.Maximum, frictionCombine = PhysicsMaterialCombine.Average };
        rb = ball.gameObject.AddComponent<Rigidbody>();
        rb.mass = 0.43f; rb.linearDamping = 0.12f; rb.angularDamping = 0.6f; rb.maxAngularVelocity = 60f;
        // Continuous detection and interpolation keep a ball kicked at up to 31 m/s from passing
        // through the 0.1 m thick net boxes.
        rb.interpolation = RigidbodyInterpolation.Interpolate; rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Clearing these makes BallItem rebuild the equipped ball on the new object next frame.
        ballItem = null; ballItemKey = null;
        ResetBall(false);

        // GoalNet reads the ball transform, radius and SimTime through static fields.
        GoalNet.Ball = ball; GoalNet.BallRadius = ballR;
        goals = 0;
        scr = Scr.Play;
        LockCursor(true);
    }

    // when a map has no goal gizmos, the goal position comes from the mesh itself (real stadium maps)
    void GoalsFromMesh() {
        var verts = new List<Vector3>();
        foreach (var mf in map.root.GetComponentsInChildren<MeshFilter>()) {
            string nm = mf.name;
            if (nm.IndexOf("gate", StringComparison.OrdinalIgnoreCase) < 0 || nm.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                nm.IndexOf("side", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            var m = mf.sharedMesh;
            if (m == null) continue;
            var t = mf.transform;
            var vs = m.vertices;
            for (int i = 0; i < vs.Length; i += Mathf.Max(1, vs.Length / 6000)) { var w = t.TransformPoint(vs[i]); if (w.y > -100f) verts.Add(w); }
        }
        // Gives up when there are fewer than 20 points or the cloud spans less than 15 m along its
        // long axis.
        if (verts.Count < 20) return;
        var b = new Bounds(verts[0], Vector3.zero);
        foreach (var v in verts) b.Encapsulate(v);
        // Bounds of 105 m in x and 8 m in z give ax=0 (x) and other=2 (z).
        int ax = b.size.x >= b.size.z ? 0 : 2, other = ax == 0 ? 2 : 0;        // the goal line is perpendicular to the pitch length
        float mid = b.center[ax];
        if (b.size[ax] < 15f) return;
        foreach (int side in new[] { -1, 1 }) {
            var half = verts.FindAll(v => (v[ax] - mid) * side > 0f);
            if (half.Count < 10) continue;
            var bb = new Bounds(half[0], Vector3.zero);
            foreach (var v in half) bb.Encapsulate(v);
            // the goal line is the cloud's innermost edge (nets stretch behind the posts)
            float deep = float.MaxValue;
            // Multiplying by side makes both halves look for the coordinate closest to the middle.
            // Right-half x values of 50–52 give 50; left-half values of -52 to -50 give -50 once
            // the sign is restored.
            foreach (var v in half) deep = Mathf.Min(deep, v[ax] * side);
            var at = bb.center; at[ax] = deep * side; at.y = bb.min.y;
            map.goals.Add(at);
            // Half-width is half the cross extent minus 0.1, clamped to 1–6 m. Height is the
            // vertical extent minus 0.08, clamped to 0.8–3.5 m.
            meshGoalSize[at] = (Mathf.Clamp(bb.size[other] / 2f - 0.1f, 1f, 6f), Mathf.Clamp(bb.size.y - 0.08f, 0.8f, 3.5f));
        }
        Debug.Log($"[goals] from mesh: {map.goals.Count} at " + string.Join(" ", map.goals));
    }

    /// <summary>
    /// For each goal, settles its size with increasing priority: the 7.32 by 2.44 m defaults,
    /// measured goal renderers, mesh-derived sizes, then map metadata. It records the box used for
    /// scoring and adds posts, crossbar and net colliders.
    /// </summary>
    void Goals() {
        foreach (var g in map.goals) {
            Vector3 outward = g - centre; outward.y = 0;
            // A goal sitting on the centre point has no outward direction and is skipped.
            if (outward.sqrMagnitude < 0.01f) continue;
            outward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            float w = 7.32f / 2f, h = 2.44f;
            // real posts in the map? measure the goal opening
            Bounds post = new Bounds();
            bool found = false;
            foreach (var r in map.root.GetComponentsInChildren<Renderer>()) {
                string nm = r.name.ToLowerInvariant();
                // Merges the bounds of renderers named goal, gate or vorota whose centres lie
                // within 6 m of this goal.
                if (!(nm.Contains("goal") || nm.Contains("gate") || nm.Contains("vorota"))) continue;
                if (Vector3.Distance(r.bounds.center, g) > 6f) continue;
                if (!found) { post = r.bounds; found = true; } else post.Encapsulate(r.bounds);
            }
            if (found) {
                // Projects the merged size onto the sideways axis. Only openings of 2–12 m are
                // accepted; a 7.5 m opening gives w = 3.75 − 0.08 = 3.67.
                float opening = Mathf.Abs(Vector3.Dot(post.size, side));
                if (opening > 2f && opening < 12f) w = opening / 2f - 0.08f;
                if (post.size.y > 1f && post.size.y < 4f) h = post.size.y - 0.08f;
            }
            if (meshGoalSize.TryGetValue(g, out var ms)) { w = ms.Item1; h = ms.Item2; }
            // per-map goal dimensions from the map metadata win over the measured ones
            var nets = Json.Obj(map.meta == null ? null : Json.Get(map.meta, "nets"));
            if (nets != null) {
                var gs = Json.Arr(Json.Get(nets, "goals"));
                if (gs != null && gs.Count > 0) {
                    var gg = Json.Obj(gs[0]);
                    float gw = (float)Json.Num(Json.Get(gg, "width"), 0), gh = (float)Json.Num(Json.Get(gg, "height"), 0);
                    if (gw > 2f) w = gw / 2f;
                    if (gh > 1f) h = gh;
                }
            }
            // Snaps the goal line to ground found within 0.5 m above to 1.5 m below the goal
            // point, otherwise keeps the goal's own height.
            float gy = Physics.Raycast(g + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2f, ~0, QueryTriggerInteraction.Ignore) ? hit.point.y : g.y;
            goalBoxes.Add((new Vector3(g.x, gy, g.z), outward, side, w, h));
            Quaternion rot = Quaternion.LookRotation(outward);
            // Collider-only objects rotated to face outward, so the size's x is across the goal
            // and its z is depth.
            void Box(string nm, Vector3 at, Vector3 size) {
                var go = new GameObject(nm); go.transform.SetParent(world);
                go.transform.SetPositionAndRotation(at, rot);
                go.AddComponent<BoxCollider>().size = size;
            }
            Vector3 gp = new Vector3(g.x, gy, g.z);
            // posts + goal line
            Box("post", gp + side * (w + 0.06f) + Vector3.up * h / 2f, new Vector3(0.12f, h, 0.12f));
            Box("post", gp - side * (w + 0.06f) + Vector3.up * h / 2f, new Vector3(0.12f, h, 0.12f));
            Box("bar", gp + Vector3.up * (h + 0.06f), new Vector3(w * 2 + 0.24f, 0.12f, 0.12f));
            // net: back, top and sides
            Box("net back", gp + outward * 2f + Vector3.up * h / 2f, new Vector3(w * 2 + 0.4f, h + 0.2f, 0.1f));
            Box("net top", gp + outward * 1f + Vector3.up * (h + 0.1f), new Vector3(w * 2 + 0.4f, 0.1f, 2f));
            Box("net side", gp + outward * 1f + side * (w + 0.2f) + Vector3.up * h / 2f, new Vector3(0.1f, h + 0.2f, 2f));
            Box("net side", gp + outward * 1f - side * (w + 0.2f) + Vector3.up * h / 2f, new Vector3(0.1f, h + 0.2f, 2f));
        }
    }

    /// <summary>
    /// Does nothing before Play has built the ball. With atFeet it places the ball 1.3 m ahead of
    /// the player's heading, otherwise at the centre spot. It rests 2 cm above the ground, and
    /// clearing goalLock re-enables scoring.
    /// </summary>
    void ResetBall(bool atFeet) {
        if (rb == null) return;
        Vector3 f = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
        Vector3 at = atFeet && player != null ? player.position + f * 1.3f : centre;
        at.y = Ground(at, centre.y) + ballR + 0.02f;
        rb.position = at; ball.position = at;
        rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        goalLock = false;
    }

    // ------------------------------------------------------------------ update
    void Update() {
        GoalNet.SimTime = Time.timeAsDouble;

        // Averages over windows just over half a second: 72 frames in 0.51 s shows 141 fps.
        fpsN++; fpsT += Time.unscaledDeltaTime;
        if (fpsT > 0.5f) { fps = fpsN / fpsT; fpsN = 0; fpsT = 0; }

        // Runs on every screen, so items finishing their download appear on the menu rig and ball
        // too.
        rig?.UpdateItems();
        BallItem();

        if (scr == Scr.Play) {
            PlayUpdate();
        } else {
            // Only the Pause screen reaches this; pausing happens in PlayUpdate. The two checks
            // are in separate branches, so one Escape press never both pauses and resumes.
            if (scr == Scr.Pause && Input.GetKeyDown(KeyCode.Escape)) { scr = Scr.Play; LockCursor(true); }
            // menu backdrop: turntable behind the UI
            if (player == null && rig != null) {
                if (Input.GetMouseButtonDown(0) && Input.mousePosition.x > Screen.width * 0.62f) dragTurn = true;
                if (Input.GetMouseButtonUp(0)) dragTurn = false;
                // Dragging turns the rig 6 degrees per Mouse X unit. Otherwise it spins at 14
                // degrees per second.
                if (dragTurn) turn -= Input.GetAxis("Mouse X") * 6f;
                else turn += Time.deltaTime * 14f;
                PlaceMenuRig();
                float a = Time.time * 0.15f;
                // Slow sway of ±0.15 m sideways, ±0.05 m vertically, ±0.6 degrees of pitch and
                // ±1.2 degrees of yaw.
                cam.transform.SetPositionAndRotation(menuCamPos + new Vector3(Mathf.Sin(a) * 0.15f, Mathf.Sin(a * 1.3f) * 0.05f, 0),
                    menuCamRot * Quaternion.Euler(Mathf.Sin(a * 0.7f) * 0.6f, Mathf.Sin(a) * 1.2f, 0));
            }
        }
        if (goalFlash > 0) goalFlash -= Time.deltaTime;
    }

    /// <summary>
    /// Keeps the ball's look matching eq["ball"]. Nothing happens until the key changes. When
    /// Items.Build returns null, the key is not recorded, so the build is retried each frame until
    /// it succeeds or Items.HasFailed reports the key.
    /// </summary>
    void BallItem() {
        if (ball == null) return;
        eq.TryGetValue("ball", out string key);
        if (key == ballItemKey) return;
        if (ballItem != null) { Destroy(ballItem); ballItem = null; }
        if (string.IsNullOrEmpty(key)) { ballItemKey = null; defBall.SetActive(true); return; }
        GameObject go = Items.Build(key, key, ball);
        if (go != null) { ballItem = go; ballItemKey = key; defBall.SetActive(false); return; }
        if (Items.HasFailed(key)) { ballItemKey = key; defBall.SetActive(true); }    // don't let one broken item loop forever
    }

    void PlayUpdate() {
        // Pausing also drops any charge in progress, so no kick fires on resume.
        if (Input.GetKeyDown(KeyCode.Escape)) { scr = Scr.Pause; LockCursor(false); charging = false; return; }
        if (Cursor.lockState != CursorLockMode.Locked && Input.GetMouseButtonDown(0)) LockCursor(true);

        // Mouse look only applies while the cursor is locked.
        float mouse = sens * (Cursor.lockState == CursorLockMode.Locked ? 1 : 0);
        yaw += Input.GetAxisRaw("Mouse X") * mouse;
        // Positive pitch looks down, so the default factor of -1 makes moving the mouse up raise
        // the view. Pitch is clamped to ±85 degrees.
        pitch += Input.GetAxisRaw("Mouse Y") * mouse * (invertY ? 1 : -1);
        pitch = Mathf.Clamp(pitch, -85f, 85f);

        if (Input.GetKeyDown(KeyCode.V)) tp = !tp;
        if (Input.GetKeyDown(KeyCode.G)) keeper = !keeper;
        if (Input.GetKeyDown(KeyCode.R)) ResetBall(true);
        if (Input.GetKeyDown(KeyCode.C)) ResetBall(false);

        // movement
        Quaternion heading = Quaternion.Euler(0, yaw, 0);
        Vector3 m = new Vector3((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), 0,
                                (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
        // Diagonal input such as W+D, with length 1.41, is scaled to 1 so it is no faster than
        // straight movement. Speed is 4.4 m/s walking and 7.2 m/s sprinting.
        if (m.sqrMagnitude > 1f) m.Normalize();
        float speed = Input.GetKey(KeyCode.LeftShift) ? 7.2f : 4.4f;
        // A small downward speed keeps the controller grounded. A 5.2 m/s jump under 15 m/s²
        // gravity peaks at about 0.9 m.
        if (cc.isGrounded) { vy = -1f; if (Input.GetKeyDown(KeyCode.Space)) vy = 5.2f; }
        else vy -= 15f * Time.deltaTime;
        cc.Move((heading * m * speed + Vector3.up * vy) * Time.deltaTime);

        // kick: left = power, right = chip, hold A/D while kicking = curve
        if (Input.GetMouseButtonDown(0) && Cursor.lockState == CursorLockMode.Locked) { charging = true; charge = 0f; chipNext = false; }
        if (charging) charge = Mathf.Min(1f, charge + Time.deltaTime / 0.85f);
        if (charging && Input.GetMouseButtonUp(0)) { charging = false; Kick(charge, Input.GetMouseButton(1)); }
        if (Input.GetMouseButtonDown(1) && !charging) { charging = true; charge = 0f; chipNext = true; }
        if (charging && chipNext && Input.GetMouseButtonUp(1)) { charging = false; chipNext = false; Kick(charge, true); }
        if (swing > 0) swing -= Time.deltaTime;

        // pose + camera
        Vector3 head = player.position + Vector3.up * footDrop;
        rig.head.SetPositionAndRotation(head, heading);
        rig.StandPose();
        // s rises from 0 to 1 and back over the 0.3 s swing. At its peak the right leg moves 0.18
        // m up and 0.55 m forward.
        if (swing > 0 && rig.legR) { float s = Mathf.Sin((1f - swing / 0.3f) * Mathf.PI); rig.legR.position += heading * new Vector3(0, 0.18f * s, 0.55f * s); }
        // In keeper mode the leg transforms become hands held 0.32 m either side, 0.18 m below and
        // 0.5 m ahead of the head along the view. Because this runs after the kick swing, it
        // overrides that animation.
        if (keeper) {
            rig.SetGloves(true);
            Quaternion hp = Quaternion.Euler(pitch, yaw, 0);
            rig.legL.SetPositionAndRotation(head + hp * new Vector3(-0.32f, -0.18f, 0.5f), hp);
            rig.legR.SetPositionAndRotation(head + hp * new Vector3(0.32f, -0.18f, 0.5f), hp);
            KeeperSave(rig.legL.position); KeeperSave(rig.legR.position);
        }
        rig.SetShirt(SHIRTS[shirt]);
        rig.SetPov(!tp);

        cam.fieldOfView = fov;
        Quaternion look = Quaternion.Euler(pitch, yaw, 0);
        if (!tp) cam.transform.SetPositionAndRotation(head + heading * new Vector3(0, 0.02f, 0.06f), look);
        else {
            // Sits 3.4 m behind a pivot 0.35 m above the head. A 0.2 m sphere cast pulls the
            // camera in front of obstacles, 0.25 m off their surface, but ignores the ball so the
            // ball never shoves the camera.
            Vector3 pivot = head + Vector3.up * 0.35f;
            Vector3 want = pivot - look * Vector3.forward * 3.4f;
            if (Physics.SphereCast(pivot, 0.2f, want - pivot, out RaycastHit h, 3.4f, ~0, QueryTriggerInteraction.Ignore) && h.collider.attachedRigidbody != rb)
                want = h.point + h.normal * 0.25f;
            cam.transform.SetPositionAndRotation(want, Quaternion.LookRotation(head + Vector3.up * 0.15f - want));
        }

        // escaped the pitch?
        if (ball.position.y < centre.y - 30f) ResetBall(false);

        // goal?
        if (!goalLock) foreach (var g in goalBoxes) {
            Vector3 d = ball.position - g.at;
            float along = Vector3.Dot(d, g.ax), across = Mathf.Abs(Vector3.Dot(d, g.side));
            if (along > ballR * 1.1f && along < 3f && across < g.w && d.y < g.h) { goals++; goalFlash = 2.2f; goalLock = true; StartCoroutine(AfterGoal()); break; }
        }
    }

    /// <summary>
    /// Matches the 2.2 s GOAL flash, then brings the ball to the player, which also clears
    /// goalLock.
    /// </summary>
    IEnumerator AfterGoal() { yield return new WaitForSeconds(2.2f); ResetBall(true); }

    void LockCursor(bool on) { Cursor.lockState = on ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !on; }

    // ------------------------------------------------------------------- ball
    void KeeperSave(Vector3 hand) {
        Vector3 d = ball.position - hand;
        if (d.magnitude > 0.18f + ballR) return;
        Vector3 n = d.normalized; Vector3 v = rb.linearVelocity;
        if (Vector3.Dot(v, n) >= 0) return;
        rb.linearVelocity = Vector3.Reflect(v, n) * 0.45f;
    }

    /// <summary>
    /// The swing animation starts even when the ball is out of reach. The foot point is 0.17 m
    /// right and 0.45 m ahead, and reach is 1.05 m plus the radius, about 1.17 m.
    /// </summary>
    void Kick(float power, bool chip) {
        swing = 0.30f;
        Quaternion facing = Quaternion.Euler(0, yaw, 0);
        Vector3 foot = player.position + facing * new Vector3(0.17f, ballR, 0.45f);
        Vector3 to = ball.position - foot;
        if (to.magnitude > 1.05f + ballR) return;
        Vector3 dir = facing * Vector3.forward;
        // Drives take their angle from the view: the default pitch of 8 gives 1.6 degrees, and
        // looking up at -30 gives 22.5. Chips rise from 28 to 48 degrees with power.
        float theta = chip ? Mathf.Lerp(28f, 48f, power) : Mathf.Clamp(-pitch * 0.55f + 6f, 1f, 35f);
        // A negative rotation about the right axis tilts the flat heading upward by theta.
        Vector3 v = Quaternion.AngleAxis(-theta, Vector3.Cross(Vector3.up, dir)) * dir;
        // At power 0.5 a drive leaves at 18.5 m/s and a chip at 12 m/s.
        float speed = chip ? Mathf.Lerp(7f, 17f, power) : Mathf.Lerp(6f, 31f, power);
        rb.linearVelocity = v * speed;
        float bend = ((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f));
        // Holding D or A adds sidespin of up to 28 rad/s scaled by power. Chips always get -18
        // rad/s about the right axis, while drives get up to 6 rad/s the other way.
        rb.angularVelocity = Vector3.up * (-bend * 28f * power) + Vector3.Cross(Vector3.up, dir) * (chip ? -18f : 6f * power);
    }

    /// <summary>
    /// Magnus force, only above 2 m/s. With spin (0,-14,0) and velocity (0,0,20), the force is
    /// (-0.308,0,0) N, about 0.72 m/s² sideways on the 0.43 kg ball. Outside play rb is null and
    /// this returns at once.
    /// </summary>
    void FixedUpdate() {
        if (rb == null) return;
        Vector3 v = rb.linearVelocity;
        if (v.sqrMagnitude < 4f) return;
        rb.AddForce(Vector3.Cross(rb.angularVelocity, v) * 0.0011f);    // the magnus force is what lets a ball bend
    }

    void OnControllerColliderHit(ControllerColliderHit hit) { }

    // push the ball when a moving player runs into it (the rigidbody won't)
    void LateUpdate() {
        if (scr != Scr.Play || rb == null || player == null) return;
        Vector3 to = ball.position - (player.position + Vector3.up * ballR);
        to.y = 0;
        if (to.magnitude < cc.radius + ballR + 0.08f) {
            Vector3 away = to.normalized;
            Vector3 mine = cc.velocity; mine.y = 0;
            float push = Mathf.Max(mine.magnitude * 1.15f, 1.2f);
            if (Vector3.Dot(new Vector3(rb.linearVelocity.x, 0, rb.linearVelocity.z), away) < push)
                rb.linearVelocity = away * push + Vector3.up * rb.linearVelocity.y;
        }
    }

    // ========================================================= UI
    float UiScale => Screen.height / 1080f;

    /// <summary>
    /// Loads Resources/Practice/&lt;n&gt; once.
    /// </summary>
    Texture2D Img(string n) {
        if (!_img.TryGetValue(n, out Texture2D t)) _img[n] = t = Resources.Load<Texture2D>("Practice/" + n);
        return t;
    }

    /// <summary>
    /// Builds a 38x38 texture whose alpha is 1 inside a square with 18 px rounded corners and fades
    /// over about one pixel. The corner pixel (0,0) is 24.7 px from its clamped point and ends up
    /// transparent, while mid-edge pixel (19,0) is 17.5 px away and stays opaque. The 18 px border
    /// makes it a nine-slice, so corners stay round at any panel size.
    /// </summary>
    void InitUI() {
        if (_round != null) return;
        const int sz = 18;
        int r = sz * 2 + 2;
        _round = new Texture2D(r, r, TextureFormat.RGBA32, false);
        _round.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < r; y++)
            for (int x = 0; x < r; x++) {
                float cx = Mathf.Clamp(x + 0.5f, sz, r - sz), cy = Mathf.Clamp(y + 0.5f, sz, r - sz);
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                _round.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(sz - d + 0.5f)));
            }
        _round.Apply();
        _panel = new GUIStyle { normal = { background = _round }, border = new RectOffset(sz, sz, sz, sz) };
        _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        _txt = new GUIStyle { font = _font, normal = { textColor = Color.white }, richText = true, wordWrap = false, clipping = TextClipping.Clip };
    }

    /// <summary>
    /// Draws only during Repaint and tints the white rounded texture through GUI.color.
    /// </summary>
    void Panel(Rect r, Color c) { if (Event.current.type != EventType.Repaint) return; var old = GUI.color; GUI.color = c; _panel.Draw(r, false, false, false, false); GUI.color = old; }
    void Text(Rect r, string s, int size, Color c, bool bold = false, TextAnchor a = TextAnchor.MiddleLeft) { _txt.fontSize = size; _txt.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal; _txt.alignment = a; _txt.normal.textColor = c; GUI.Label(r, s, _txt); }
    /// <summary>
    /// Draws the visual itself, then places an invisible GUI.Button over it for input. The result
    /// is true only on the click event.
    /// </summary>
    bool Btn(Rect r, string s, bool on = false, int size = 22, Color? col = null) {
        bool hover = r.Contains(Event.current.mousePosition);
        Panel(r, on ? Accent : (hover ? new Color(0.2f, 0.23f, 0.29f) : (col ?? Card)));
        Text(r, s, size, on ? new Color(0.03f, 0.08f, 0.14f) : Color.white, true, TextAnchor.MiddleCenter);
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }
    /// <summary>
    /// A 3 px outline that turns Accent on hover, the picture cropped to fill, a 52 px caption
    /// band, and an invisible button over the whole card.
    /// </summary>
    bool ImgCard(Rect r, string img, string title, string sub) {
        bool hover = r.Contains(Event.current.mousePosition);
        Panel(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), hover ? Accent : new Color(1, 1, 1, 0.85f));
        Texture2D s = Img(img);
        if (s != null && Event.current.type == EventType.Repaint)
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, r.height), s, ScaleMode.ScaleAndCrop);
        // dark band so the caption reads over the picture
        if (Event.current.type == EventType.Repaint) {
            var old = GUI.color; GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 52f, r.width, 52f), Texture2D.whiteTexture);
            GUI.color = old;
        }
        Text(new Rect(r.x + 14, r.yMax - 52, r.width - 20, 30), title, 24, Color.white, true);
        Text(new Rect(r.x + 14, r.yMax - 26, r.width - 20, 22), sub, 15, Dim);
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    void OnGUI() {
        InitUI();
        // The UI is laid out for a 1080-high screen and scaled. On 2560×1440, UiScale is 1.333 and the
        // usable width W is 1920.
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(UiScale, UiScale, 1));
        // Height is fixed at 1080 layout units, and the width follows the screen's aspect ratio.
        float W = Screen.width / UiScale, H = 1080f;

        switch (scr) {
            case Scr.Play: Hud(W, H); break;
            case Scr.Loading: Panel(new Rect(W / 2 - 260, H / 2 - 60, 520, 120), Bg); Text(new Rect(W / 2 - 260, H / 2 - 60, 520, 120), "Loading " + mapName + "…", 30, Color.white, true, TextAnchor.MiddleCenter); break;
            case Scr.Pause: Hud(W, H); PauseMenu(W, H); break;
            default: Menu(W, H); break;
        }
        if (showFps) Text(new Rect(W - 130, 8, 120, 24), $"{fps:0} fps", 16, Gold, true, TextAnchor.MiddleRight);
    }

    // --- screens
    void Menu(float W, float H) {
        Texture2D lg = Img("logo");
        if (lg != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(new Rect(60, 40, 240, 60), lg, ScaleMode.ScaleToFit);
        Text(new Rect(310, 52, 400, 40), "PRACTICE", 30, Color.white, true);

        // Width is 62% of W capped at 1180, or for Store and Mine 55% capped at 1000. At W=1920
        // that gives 1180 and 1000, which leaves the right side showing the rig.
        float x = 60, y = 140, w = Mathf.Min(1180, W * 0.62f), h = 820;
        if (scr == Scr.Store || scr == Scr.Mine) w = Mathf.Min(1000, W * 0.55f);
        Panel(new Rect(x, y, w, h), Bg);
        switch (scr) {
            case Scr.Main: MainScreen(x, y, w, h); break;
            case Scr.Maps: MapsScreen(x, y, w, h); break;
            case Scr.Store: StoreScreen(x, y, w, h); break;
            case Scr.Mine: MineScreen(x, y, w, h); break;
            case Scr.Settings: SettingsScreen(x, y, w, h); break;
        }
        Text(new Rect(x, H - 70, w, 30), "0.1 PRACTICE  ·  solo & offline  ·  DISCLAIMER: fan-made practice tool, not made by the VRFS team", 15, Dim);
        if (status != "") Text(new Rect(x, H - 100, w, 30), status, 16, Gold);
    }

    void PlayerCard(Rect r) {
        Panel(r, Card);
        Rect shirt = new Rect(r.x + r.width / 2 - 42, r.y + 22, 84, 84);
        Panel(shirt, SHIRTS[this.shirt]);
        Text(shirt, myNum, 34, this.shirt == 2 || this.shirt == 4 ? Color.black : Color.white, true, TextAnchor.MiddleCenter);
        Text(new Rect(r.x, r.y + 116, r.width, 34), string.IsNullOrWhiteSpace(myName) ? "Player" : myName, 26, Color.white, true, TextAnchor.MiddleCenter);
        // Counts every non-empty slot, including the ball.
        int eqn = 0; foreach (var kv in eq) if (!string.IsNullOrEmpty(kv.Value)) eqn++;
        Text(new Rect(r.x, r.y + 150, r.width, 26), $"{eqn} item{(eqn == 1 ? "" : "s")} equipped", 16, Dim, false, TextAnchor.MiddleCenter);
    }

    void MainScreen(float x, float y, float w, float h) {
        PlayerCard(new Rect(x + 30, y + 30, 260, 200));
        if (Btn(new Rect(x + 30, y + 250, 260, 64), "My equipment")) scr = Scr.Mine;
        if (Btn(new Rect(x + 30, y + 330, 260, 64), "Settings")) scr = Scr.Settings;
        if (Btn(new Rect(x + 30, y + h - 94, 260, 64), "Quit", false, 22, new Color(0.35f, 0.12f, 0.12f))) Application.Quit();

        // The right area starts 320 in from the left. At w=1180, each feature card is (1180−380)/2
        // = 400 wide, and each map tile is 256.7 wide and 169.7 tall, keeping a 493:326 ratio.
        float rx = x + 320, rw = (w - 350 - 30) / 2;
        if (ImgCard(new Rect(rx, y + 30, rw, 230), "solo", "Solo practice", "Pick a map and play")) scr = Scr.Maps;
        if (ImgCard(new Rect(rx + rw + 30, y + 30, rw, 230), "store", "Equipment store", "Wear any item in the game")) { scr = Scr.Store; listScroll = Vector2.zero; }

        Text(new Rect(rx, y + 290, 400, 34), "MAPS", 22, Gold, true);
        float tw = (w - 350 - 60) / 3, th = tw * 326f / 493f;
        for (int i = 0; i < MAPS.Length; i++) {
            // The click starts Play even when the subtitle says "not available"; Play then reports
            // the missing map and returns to the Main screen.
            if (ImgCard(new Rect(rx + i * (tw + 30), y + 330, tw, th), MAPS[i].img, MAPS[i].name,
                MapLoader.Has(MAPS[i].id) ? "Solo practice" : "not available")) StartCoroutine(Play(MAPS[i].id));
        }
        Text(new Rect(rx, y + h - 120, w - 350, 100),
            "<b>Controls</b>   WASD move · Shift sprint · Space jump · Mouse look\nLeft click (hold) kick · Right click chip · hold A/D while kicking = curve\nR ball to me · C ball to centre · G goalkeeper hands · V camera · Esc menu", 17, Dim);
    }

    void MapsScreen(float x, float y, float w, float h) {
        Text(new Rect(x + 30, y + 24, 600, 44), "SOLO PRACTICE", 32, Color.white, true);
        // Three tiles with 30 px gaps. At w=1180 each is 353.3 wide.
        float tw = (w - 120) / 3, th = tw * 326f / 493f;
        for (int i = 0; i < MAPS.Length; i++) if (ImgCard(new Rect(x + 30 + i * (tw + 30), y + 100, tw, th), MAPS[i].img, MAPS[i].name, "Play")) StartCoroutine(Play(MAPS[i].id));

        if (Btn(new Rect(x + 30, y + h - 94, 220, 64), "‹ Back")) scr = Scr.Main;
    }

    void StoreScreen(float x, float y, float w, float h) {
        Text(new Rect(x + 30, y + 20, 500, 44), "EQUIPMENT STORE", 32, Color.white, true);
        Text(new Rect(x + 30, y + 58, w - 60, 26), "Everything is free in practice - click an item to wear it. Drag the player on the right to turn them.", 16, Dim);

        // categories down a left rail
        float cy = y + 100;
        for (int i = 0; i < CATS.Length; i++) {
            if (Btn(new Rect(x + 30, cy + i * 62, 190, 54), CATS[i].cat, cat == CATS[i].cat, 20)) { cat = CATS[i].cat; listScroll = Vector2.zero; }
        }
        float lx = x + 240, lw = w - 270;
        Panel(new Rect(lx, cy, lw, 48), Card);
        // fontSize is set before the copy so the field style inherits 20. The placeholder is drawn
        // over the field only while it is empty.
        _txt.fontSize = 20; GUIStyle gs = new GUIStyle(_txt) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(14, 14, 0, 0) };
        gs.normal.textColor = Color.white;
        GUI.SetNextControlName("search");
        search = GUI.TextField(new Rect(lx, cy, lw, 48), search, 40, gs);
        if (search == "") Text(new Rect(lx + 14, cy, lw, 48), "Search…", 20, Dim);

        // cat always comes from CATS, so the lookup finds a slot.
        string slot = Array.Find(CATS, cc => cc.cat == cat).slot;
        eq.TryGetValue(slot, out string cur);
        // filtered list of this category's items
        var list = new List<Item>();
        string q = search.Trim().ToLowerInvariant();
        // Case-insensitive match on either the display name or the key; an empty query keeps the
        // whole category.
        foreach (var it in items) if (it.cat == cat) if (q == "" || it.name.ToLowerInvariant().Contains(q) || it.key.ToLowerInvariant().Contains(q)) list.Add(it);

        // 150 units are reserved under the list for the count line and buttons. At h=820 the view
        // is 820−100−62−150 = 508 tall.
        Rect vr = new Rect(lx, cy + 62, lw, h - (cy - y) - 62 - 150);
        float rh = 52;
        // Row 0 is "None" and list item i sits at row i+1, which is why the content is one row
        // taller than the list. Only rows first to last are drawn. Scrolled to 520 with 52-unit
        // rows, first is 9 and last is at most 9 + 9 + 3 = 21.
        listScroll = GUI.BeginScrollView(vr, listScroll, new Rect(0, 0, lw - 20, (list.Count + 1) * rh));
        int first = Mathf.Max(0, (int)(listScroll.y / rh) - 1), last = Mathf.Min(list.Count, first + (int)(vr.height / rh) + 3);
        if (first == 0) {
            Rect r = new Rect(0, 0, lw - 24, rh - 6);
            if (Btn(r, "None (default)", string.IsNullOrEmpty(cur), 18)) Wear(slot, null);
        }
        for (int i = Mathf.Max(first, 0); i < last; i++) {
            Rect r = new Rect(0, (i + 1) * rh, lw - 24, rh - 6);
            bool sel = list[i].key == cur, hover = r.Contains(Event.current.mousePosition);
            Panel(r, sel ? Accent : (hover ? new Color(0.2f, 0.23f, 0.29f) : Card));
            Text(new Rect(r.x + 16, r.y, r.width - 200, r.height), list[i].name, 19, sel ? new Color(0.03f, 0.08f, 0.14f) : Color.white, true);
            Text(new Rect(r.xMax - 190, r.y, 176, r.height), list[i].key, 14, sel ? new Color(0.03f, 0.08f, 0.14f) : Dim, false, TextAnchor.MiddleRight);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) Wear(slot, list[i].key);
        }
        GUI.EndScrollView();
        Text(new Rect(lx, y + h - 128, lw, 26), $"{list.Count} {cat.ToLowerInvariant()}" + (Items.Pending > 0 ? "   ·   downloading item…" : ""), 16, Dim);

        if (Btn(new Rect(x + 30, y + h - 94, 220, 64), "‹ Back")) scr = Scr.Main;
        // Goes to map selection rather than starting a map directly.
        if (Btn(new Rect(x + 270, y + h - 94, 260, 64), "Play", false, 22, new Color(0.12f, 0.35f, 0.2f))) scr = Scr.Maps;
    }

    /// <summary>
    /// A null or empty key removes the slot. Prefs are saved at once. Non-ball slots rebuild the
    /// rig, and the ball is picked up by BallItem on the next Update. The status line only changes
    /// when the key matches a listed item.
    /// </summary>
    void Wear(string slot, string key) {
        if (string.IsNullOrEmpty(key)) eq.Remove(slot); else eq[slot] = key;
        SavePrefs();
        if (slot != "ball") { MakeRig(world); if (player == null) PlaceMenuRig(); }
        if (key != null) foreach (var it in items) if (it.key == key) { status = "Wearing: " + it.name; break; }
    }

    void MineScreen(float x, float y, float w, float h) {
        Text(new Rect(x + 30, y + 20, 500, 44), "MY EQUIPMENT", 32, Color.white, true);
        float py = y + 90;
        Text(new Rect(x + 30, py, 120, 40), "Name", 20, Dim, true);
        GUIStyle f = new GUIStyle(_txt) { fontSize = 22, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 0, 0) };
        f.normal.textColor = Color.white;
        Panel(new Rect(x + 150, py, 320, 44), Card);
        // The name is capped at 16 characters and the number at 2. Changes are saved on every
        // keystroke.
        string newName = GUI.TextField(new Rect(x + 150, py, 320, 44), myName, 16, f);
        Text(new Rect(x + 500, py, 120, 40), "Number", 20, Dim, true);
        Panel(new Rect(x + 610, py, 90, 44), Card);
        string newNum = GUI.TextField(new Rect(x + 610, py, 90, 44), myNum, 2, f);
        if (newName != myName || newNum != myNum) { myName = newName; myNum = newNum; SavePrefs(); }

        Text(new Rect(x + 30, py + 64, 120, 40), "Shirt", 20, Dim, true);
        for (int i = 0; i < SHIRTS.Length; i++) {
            Rect r = new Rect(x + 150 + i * 58, py + 62, 46, 46);
            Panel(new Rect(r.x - 3, r.y - 3, 52, 52), i == shirt ? Accent : new Color(0, 0, 0, 0));
            Panel(r, SHIRTS[i]);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { shirt = i; SavePrefs(); rig?.SetShirt(SHIRTS[i]); }
        }

        float ry = py + 140;
        foreach (var c in CATS) {
            eq.TryGetValue(c.slot, out string cur);
            string wornName = "Default";
            // Shows the item's display name, the raw key when the key is not in the list, or
            // "Default" when nothing is worn.
            if (!string.IsNullOrEmpty(cur)) {
                wornName = cur;
                foreach (var it in items) if (it.key == cur) { wornName = it.name; break; }
            }
            Panel(new Rect(x + 30, ry, w - 60, 56), Card);
            Text(new Rect(x + 50, ry, 170, 56), c.cat, 19, Dim, true);
            Text(new Rect(x + 220, ry, w - 520, 56), wornName, 20, string.IsNullOrEmpty(cur) ? Dim : Color.white, true);
            // Opens the store on this category with search and scroll cleared.
            if (Btn(new Rect(x + w - 290, ry + 8, 130, 40), "Change", false, 17)) { cat = c.cat; search = ""; listScroll = Vector2.zero; scr = Scr.Store; }
            if (!string.IsNullOrEmpty(cur))
                if (Btn(new Rect(x + w - 150, ry + 8, 100, 40), "Remove", false, 17)) Wear(c.slot, null);
            ry += 66;
        }

        if (Btn(new Rect(x + 30, y + h - 94, 220, 64), "‹ Back")) scr = Scr.Main;
    }

    void SettingsScreen(float x, float y, float w, float h) {
        Text(new Rect(x + 30, y + 20, 500, 44), "SETTINGS", 32, Color.white, true);
        float ry = y + 100;

        // Local helpers share ry and move it down 64 units per row, so rows appear in call order.
        float Slider(string label, float v, float lo, float hi, string fmt) {
            Text(new Rect(x + 30, ry, 300, 40), label, 21, Color.white, true);
            float nv = GUI.HorizontalSlider(new Rect(x + 330, ry + 14, w - 520, 20), v, lo, hi);
            Text(new Rect(x + w - 170, ry, 140, 40), nv.ToString(fmt), 20, Gold, true, TextAnchor.MiddleRight);
            ry += 64;
            return nv;
        }
        bool Toggle(string label, bool v) {
            Text(new Rect(x + 30, ry, 400, 40), label, 21, Color.white, true);
            if (Btn(new Rect(x + w - 190, ry, 160, 44), v ? "ON" : "OFF", v, 18)) v = !v;
            ry += 64;
            return v;
        }
        // Snapshot used to save and re-apply quality only when a value changed. Full screen is not
        // part of it and is not stored in prefs.
        var before = (sens, fov, invertY, showFps, highQ);
        sens = Slider("Mouse sensitivity", sens, 0.3f, 6f, "0.0");
        fov = Slider("Field of view", fov, 55, 105, "0");
        invertY = Toggle("Invert mouse Y", invertY);
        highQ = Toggle("High quality shadows + anti-aliasing", highQ);
        showFps = Toggle("Show FPS", showFps);
        bool fs = Toggle("Full screen", Screen.fullScreen);
        if (fs != Screen.fullScreen) Screen.fullScreen = fs;

        if (before != (sens, fov, invertY, showFps, highQ)) { SavePrefs(); ApplyQuality(); }
        if (Btn(new Rect(x + 30, y + h - 94, 220, 64), "‹ Back")) scr = Scr.Main;
    }

    /// <summary>
    /// The dot crosshair shows only in first person during Play. The charge bar is at least 18 wide
    /// so its rounded ends show, and its colour shifts from Accent toward red as the charge fills.
    /// </summary>
    void Hud(float W, float H) {
        if (scr == Scr.Play && !tp && Event.current.type == EventType.Repaint) {
            var old = GUI.color; GUI.color = new Color(1, 1, 1, 0.85f);
            GUI.DrawTexture(new Rect(W / 2 - 4, H / 2 - 4, 8, 8), _round);
            GUI.color = old;
        }
        if (charging) {
            Rect bar = new Rect(W / 2 - 160, H - 150, 320, 18);
            Panel(bar, new Color(0, 0, 0, 0.55f));
            Panel(new Rect(bar.x, bar.y, Mathf.Max(18, bar.width * charge), bar.height), Color.Lerp(Accent, new Color(1f, 0.35f, 0.25f), charge));
            Text(new Rect(bar.x, bar.y - 30, bar.width, 26), chipNext ? "CHIP" : "POWER", 16, Color.white, true, TextAnchor.MiddleCenter);
        }

        Panel(new Rect(24, 24, 300, 74), new Color(0, 0, 0, 0.45f));
        Text(new Rect(40, 28, 280, 34), mapName ?? "", 22, Color.white, true);
        Text(new Rect(40, 60, 280, 30), $"Goals  <b>{goals}</b>" + (keeper ? "   ·   <color=#7fd3ff>KEEPER</color>" : ""), 18, Dim);
        Text(new Rect(24, H - 46, W - 48, 30), "Hold click = kick · Right click = chip · A/D at kick = curve · R ball · C centre · G keeper · V camera · Esc menu", 16, new Color(1, 1, 1, 0.55f), false, TextAnchor.MiddleCenter);

        if (goalFlash > 0) {
            // The alpha stays at 1 for most of the 2.2 s flash and fades over the last second; at
            // 0.4 s remaining the text is 40% opaque.
            float a = Mathf.Clamp01(goalFlash);
            Text(new Rect(0, H * 0.28f, W, 160), $"<color=#{ColorUtility.ToHtmlStringRGBA(new Color(1f, 0.85f, 0.3f, a))}>GOAL!</color>", 120, Color.white, true, TextAnchor.MiddleCenter);
        }
    }

    /// <summary>
    /// Buttons are 76 units apart. "Ball to me" resumes play straight away. "Return to menu" calls
    /// Backdrop, which clears the match world and rebuilds the menu scene.
    /// </summary>
    void PauseMenu(float W, float H) {
        Rect box = new Rect(W / 2 - 230, H / 2 - 230, 460, 460);
        Panel(box, Bg);
        Text(new Rect(box.x, box.y + 20, box.width, 50), "PAUSED", 34, Color.white, true, TextAnchor.MiddleCenter);
        float by = box.y + 96;
        if (Btn(new Rect(box.x + 40, by, box.width - 80, 62), "Resume")) { scr = Scr.Play; LockCursor(true); }
        by += 76;
        if (Btn(new Rect(box.x + 40, by, box.width - 80, 62), "Ball to me (R)")) { ResetBall(true); scr = Scr.Play; LockCursor(true); }
        by += 76;
        if (Btn(new Rect(box.x + 40, by, box.width - 80, 62), tp ? "First person (V)" : "Third person (V)")) tp = !tp;
        by += 76;
        if (Btn(new Rect(box.x + 40, by, box.width - 80, 62), "Return to menu", false, 22, new Color(0.35f, 0.12f, 0.12f))) { scr = Scr.Main; LockCursor(false); Backdrop(); }
    }
}
