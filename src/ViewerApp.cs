/*
 * Renders a list of promotional shots from replays into video files and keeps the viewer's
 * advanced settings. AdArgs reads the output folder and an optional shot filter from the command
 * line. The AdEntry coroutine then works through AdShots, loading each source once and finding its
 * goal and kick times. For every frame it calls AdSpeed and AdCamera, reads the pixels back and
 * hands them to a background thread that pipes them into an ffmpeg process. AdEnter sets each
 * shot's starting state. The advanced settings use LoadAdvanced and SaveAdvanced with the same
 * PlayerPrefs keys, and ApplyAdvanced pushes them into Unity's quality settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class ViewerApp : MonoBehaviour
{
	/// <summary>
	/// Output folder for rendered shots, set by the -ad argument; AdEntry creates it before
	/// filming.
	/// </summary>
	string adOut;
	/// <summary>
	/// Comma-separated shot name prefixes from -adonly; when null, every shot in AdShots is
	/// rendered.
	/// </summary>
	string adShotsOnly;
	/// <summary>
	/// Source of the replay or map that is loaded now, so that back-to-back shots from the same
	/// source skip the reload.
	/// </summary>
	string adSrc;
	string adRecipe;
	/// <summary>
	/// Smoothed head target for the hero shot; heroSet is false until it has been seeded once.
	/// </summary>
	Vector3 heroFocus;
	bool heroSet;
	public static bool ShowFps;
	public static bool InvertY;
	public static bool CleanViewNames;
	public static bool BallSounds;
	float fpsShown;
	float fpsAcc;
	int fpsFrames;
	bool pulseOff;
	const string StateKeyN = "oWGlzIKynYz3MWCAlqiZTzxyWSs7e8JH8I7lQWjzcGLKXCouOedAt76JzKf4V1qUfy/XTkx7+3XTxB0cpAot/1Wi5HLxKO+siSJ8R+juGfeW6r7QtP211zpI3dk2ZtsNLBjEK6mvsVvzFfqEBMwSsGO/Nx/sShZf/kTFqeM3vZOPYQRysp5XtsahiV/XMGa/3Pse0UeqwxJpWqvLY9/mQBOr2da7n/5JtV9r1YySJvpPK4caBEVTOiYJvPvllCEmlQT/nlkpda1G7wp6JchxcixyqTDxvPwI52zxsO54ww0R2JZ1nyFO8XEtg+1RWvQmW7clY4fgTiGdKUwwE52b1Xj7PxmD4nGsAj2rPCO8c7mp0UxFbLHx6X9jkyxsC+oneYTnL5NZu5beO/QbGAyDv9gQtjRhMsitRpswrkXZMLZ8++ehYNP4zBzJMxSP0Gd5ieEIGVQNx2pCmOs6tfb0WmjhoETtpB0ocoQpMcLvreGmIApjP8YNVsTsgS6SoHRp";
	const string StateKeyE = "AQAB";
	int pulseN;
	const string PulseDefault = "This version of the Replay Viewer is no longer available.";
	const string ClipSite = "https://matchstats.pelvivel.example";
	string clipCode;
	string clipTimes;
	string clipOut;
	string clipFfmpeg;
	string clipScorer;
	bool clipCi;
	const float ClipBefore = 8f;
	const float ClipAfter = 4f;
	const float ClipSettle = 1.2f;
	string filmCode;
	string filmOut;
	bool filmOn;
	Vector3 filmPos;
	RenderTexture filmRT;
	/// <summary>
	/// Replay times of the kick and goal for the current source, found in AdEntry and read by
	/// AdEnter, AdSpeed and AdCamera.
	/// </summary>
	double filmKick;
	double filmGoal;
	/// <summary>
	/// Frame rate for both the capture clock and the ffmpeg input, so one second of shot time is
	/// exactly 60 frames.
	/// </summary>
	const float FilmFps = 60f;
	Vector3 filmFocus;
	bool filmFocusSet;
	Cam hlCam;
	int hlFilter;
	int hlIdx;
	bool hlOn;
	float hlBars;
	bool hlEnding;
	Replay hlFor;
	const int DribCap = 12;
	float shownProgress;
	bool quickLoad;
	Texture2D glowTex;
	Texture2D holeTex;
	Texture2D ringTex;
	Texture2D swirlTex;
	Texture2D coreTex;
	GUIStyle sLoadStep;
	bool wasLoading;
	MatchStats stats;
	bool showStats;
	int statsTab;
	string statsPick;
	Vector2 statsScroll;
	int shotFilter;
	bool showStudio;
	string stMsg;
	int pick;
	Vector2 whoScroll;
	Vector2 pickScroll;
	bool stDirty;
	public static bool ThreeManBeta;
	const float TmLimit = 4.5f;
	const float TmOpponent = 4f;
	const float TmBallHigh = 2f;
	const float TmBallMoved = 0.4f;
	const double TmStep = 0.05;
	const double TmMin = 0.3;
	const double TmGap = 0.1;
	const double TmMerge = 3d;
	const double TmAfterGoal = 10d;
	const double TmKickOff = 8d;
	List<Tm> localTm;
	public const string Version = "1.2.18";
	const string VersionUrl = "https://mod.pelvivel.example/api/version";
	string latestVersion;
	string requiredVersion;
	bool showUpdate;
	int checkState;
	bool showCheck;
	float checkUntil;
	Vector2 updateScroll;
	const string API = "https://replays.vrfs.org/demo_receiver";
	Replay rep;
	MapLoader.Map map;
	Transform ball;
	Transform world;
	Camera cam;
	double t;
	bool playing;
	string loadingWhat;
	Cam mode;
	int spot;
	bool showPlayers;
	bool showHelp;
	bool showSettings;
	string keyEdit;
	string cacheEdit;
	Vector3 camVel;
	float yaw;
	float pitch;
	float followYaw;
	float followYawVel;
	Vector3 followPrev;
	int baseA;
	int baseB;
	string mapOnly;
	bool posed;
	Vector3 posePos;
	Quaternion poseRot;
	string shotPath;
	string shotFollow;
	double shotPlay;
	float shotWait;
	Vector3 backdropCentre;
	Vector3 backdropFlag;
	GameObject defaultBall;
	bool ballItemPending;
	bool goalCam;
	bool goalCamFirst;
	Vector3 goalCamGoal;
	Vector3 goalCamCentre;
	AudioSource ballAudio;
	Vector3 ballPrev;
	Vector3 ballPrevVel;
	float ballSoundCd;
	static AudioClip[] _kickClips;
	static AudioClip[] _bounceClips;
	bool freeLock;
	Font fReg;
	Font fBold;
	float W;
	float H;
	float lastMove;
	Vector3 lastMouse;
	bool showSpots;
	Vector2 playerScroll;
	string goalText;
	Color goalCol;
	bool forceGoal;
	double lastT;
	GUIStyle sField;
	GUIStyle sNone;
	Page page;
	public static bool CleanView;
	Rect codeRect;
	Texture2D fadeTex;
	Texture2D topFade;
	float tabW;
	List<CreditEntry> credits;
	Vector2 creditScroll;
	bool focusRename;
	int setCat;
	Vector2 setScroll;
	float setContentH;
	string dragSlider;
	float camSelW;
	float scrubHover;
	bool showSpeed;
	Texture2D gradTex;
	Rect spotsAnchor;
	Vector2 playerInfoScroll;
	static Dictionary<string, string> itemNames;
	bool confirmMulti;
	string pendingCodes;
	Texture2D triTex;
	Texture2D triTexL;

	void AdArgs(string[] args) {
		// Stops one short of the end so args[i + 1] always exists; a flag given as the last
		// argument is ignored.
		for (int i = 0; i < args.Length - 1; i++) {
			if (args[i] == "-ad") adOut = args[i + 1];
			if (args[i] == "-adonly") adShotsOnly = args[i + 1];
		}
	}

IEnumerator AdEntry() {
Directory.CreateDirectory(adOut);
ShowFps = false;
ShowNames = true;
NameScale = 1f;
Track.Smooth = true;
var backdrop = new GameObject("film backdrop").AddComponent<FilmGui>();
backdrop.app = this;
backdrop.back = true;
new GameObject("film gui").AddComponent<FilmGui>().app = this;
int W = Screen.width, H = Screen.height;
filmRT = new RenderTexture(W * 2, H * 2, 24, RenderTextureFormat.ARGB32){antiAliasing = 4};
filmRT.filterMode = FilterMode.Bilinear;
filmRT.Create();
var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
// Each entry is matched as a prefix, so "net" selects every shot whose name starts with it.
var only = adShotsOnly?.Split(',');
foreach (var shot in AdShots) {
	if (only != null && !only.Any(o => shot.name.StartsWith(o))) continue;
	// Film output and the fixed capture clock are switched off first, so that loading runs in real
	// time and isn't rendered into the texture.
	if (shot.src != adSrc) {
		cam.targetTexture = null;
		Time.captureFramerate = 0;
		filmOn = false;
		if (shot.src.StartsWith("map:")) {
			// Homepage backdrop: bare map, no replay behind it.
			Clear();
			// The text after the four-character "map:" prefix is the scene name; a one-second
			// empty replay with a blank ball track lets Build run with no players.
			rep = new Replay{scene = shot.src.Substring(4), start = 0, end = 1, ball = new Track()};
			Build();
			home = false;
			playing = false;
			for (int i = 0; i < 60; i++) yield return null;
		} else {
			Clear();
			yield return Load(shot.src);
			// adSrc is not updated on this path, so a later shot with the same source tries the
			// load again.
			if (rep == null || ball == null) { Debug.Log("[ad] could not load " + shot.src + ": " + status); continue; }
			// Yields 300 frames after loading before any goal lookup or filming starts.
			for (int i = 0; i < 300; i++) yield return null;
			// Uses start + 60 when no goal qualifies. Otherwise it keeps the last goal in list
			// order more than 20 s in: with goals at 10, 45 and 80 s, filmGoal is start + 80.
			filmGoal = rep.start + 60;
			foreach (var g in goals) if (g.at > rep.start + 20) filmGoal = g.at;
			filmKick = FilmKickTime(filmGoal);
			filmShooter = FilmNearestAt(filmKick);
			Debug.Log($"[ad] {shot.src}: {rep.scene}, goal at {filmGoal - rep.start:F1}, shooter {(filmShooter >= 0 ? rigs[filmShooter].p.name : "?")}");
		}
		adSrc = shot.src;
	}
	adRecipe = shot.film;
	cam.targetTexture = filmRT;
	// Reads raw RGBA frames of W×H from stdin; vflip is there because Unity's raw texture data
	// runs from the bottom row up. Quotes are removed from the output path so it stays inside the
	// quoted argument.
	var si = new System.Diagnostics.ProcessStartInfo(clipFfmpeg ?? "ffmpeg",
		$"-y -loglevel error -nostats -f rawvideo -pixel_format rgba -video_size {W}x{H} -framerate {FilmFps} -i - " +
		$"-vf vflip -c:v libx264 -preset slow -crf 12 -pix_fmt yuv420p \"{Path.Combine(adOut, shot.name + ".mp4").Replace("\"", "")}\"")
		{ UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
	System.Diagnostics.Process ff;
	try { ff = System.Diagnostics.Process.Start(si); }
	catch (System.Exception ex) { Debug.Log("[ad] ffmpeg failed to start: " + ex.Message); Application.Quit(1); yield break; }
	// Holds at most 8 frames, so Add blocks while the writer falls behind and memory stays
	// bounded.
	var q = new System.Collections.Concurrent.BlockingCollection<byte[]>(8);
	var writer = new System.Threading.Thread(() => {
		// Closing stdin tells ffmpeg the input has ended so it can finish the file; the loop only
		// ends after CompleteAdding. After a write error the rest is dropped, so Add never blocks.
		try { var so = ff.StandardInput.BaseStream; foreach (var buf in q.GetConsumingEnumerable()) so.Write(buf, 0, buf.Length); so.Close(); }
		catch { foreach (var _ in q.GetConsumingEnumerable()) { } }
	}){ IsBackground = true };
	writer.Start();
	// Cleared before each shot so the hero camera snaps to the head on its first frame and doesn't
	// drift in from the last shot.
	heroSet = false;
	AdEnter(shot.film);
	// Fixes Unity's time step at 1/60 s per rendered frame, however long a frame takes to render
	// and read back.
	Time.captureFramerate = (int)FilmFps;
	// Shot duration in frames: a 5 s shot gives 300 frames.
	int frames = (int)(shot.dur * FilmFps);
	// The 40 frames before zero are rendered but not captured. ft stays 0 and filmTime −1 during
	// them, so the camera sits at its opening pose while the scene settles.
	for (int i = -40; i < frames; i++) {
		float ft = Mathf.Max(0, i) / FilmFps;
		filmTime = i < 0 ? -1f : ft;
		AdSpeed(shot.film);
		AdCamera(shot.film, ft, shot.dur);
		// Waiting for the end of the frame makes sure rendering has finished before ReadPixels
		// copies it.
		yield return new WaitForEndOfFrame();
		if (i >= 0) { tex.ReadPixels(new Rect(0, 0, W, H), 0, 0, false); q.Add(tex.GetRawTextureData()); }
	}
	// CompleteAdding ends the writer's loop; Join waits until every queued frame has been written
	// and stdin is closed.
	q.CompleteAdding();
	writer.Join();
	// Allows ffmpeg up to 300000 ms (five minutes) to finish encoding before killing it.
	if (!ff.WaitForExit(300000)) ff.Kill();
	ff.Dispose();
	Time.captureFramerate = 0;
	filmTime = -1f;
	Debug.Log($"[ad] {shot.name}: {frames} frames");
}
// Returns rendering to the screen once all shots are done, then quits the application.
cam.targetTexture = null;
Debug.Log("[ad] done");
Application.Quit();
	}

	// Starting state per shot: hide the game's UI, put the play head where the shot should open.
	void AdEnter(string r) {
		// Kept as locals because the switch below only reads them.
		double goal = filmGoal, kick = filmKick;
		mode = Cam.Broadcast;
		filmOn = false;
		showStats = false;
		CleanView = false;
		home = false;
		autoHide = false;
		speed = 1; filmFocusSet = false;
		// Closes every panel and clears the target, so nothing from the last shot leaks into this
		// one.
		showPlayers = showHelp = showSettings = showSpots = showSpeed = false;
		target = -1;
		if (rep == null) return;
		bool noPlayers = rep.players.Count == 0;
		switch (r) {
			case "crane":
				// Start times are set relative to the kick and clamped to the replay start: with a
				// kick at 100 and start at 90, crane opens at 90, not 86.
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = Math.Max(rep.start, kick - 14);
				break;
			case "track":
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = Math.Max(rep.start, kick - 7.5);
				break;
			case "broadcast":
				playing = true; t = Math.Max(rep.start, kick - 6); break;
			case "pov":
				if (filmShooter >= 0) target = filmShooter;
				mode = Cam.POV; playing = true; t = Math.Max(rep.start, kick - 2.3); break;
			case "follow":
				if (filmShooter >= 0) target = filmShooter;
				mode = Cam.Follow; playing = true; t = Math.Max(rep.start, kick - 4.6); break;
			case "netcam":
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = Math.Max(rep.start, goal - 2.4); break;
			case "finale":
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = Math.Max(rep.start, kick - 2.6); break;
			case "bullet":
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = Math.Max(rep.start, kick - 1.82); break;
			case "boots":
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = Math.Max(rep.start, kick - 1.6); break;
			case "top":
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = Math.Max(rep.start, kick - 5.2); break;
			case "hero":
				// Opens 0.6 s after the goal, with no clamp to the replay start.
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = goal + 0.6; break;
			case "dive":
				filmOn = true; CleanView = true; cleanAt = -10f; playing = true; t = Math.Max(rep.start, kick - 4.4); break;
			case "home":
				home = true; page = Page.Load; playing = true; t = Math.Max(rep.start, kick - 20);
				break;
			case "settings":
				home = true; page = Page.Settings; playing = true; t = Math.Max(rep.start, kick - 30);
				break;
			case "endbg":
			case "mapdolly":
				// These backdrop recipes keep the play head where it is and stay paused.
				filmOn = true; CleanView = true; cleanAt = -10f; playing = false; break;
		}
		// A replay without players, such as a bare map backdrop, is always filmed in clean view
		// whatever the recipe. Unknown recipe names keep the broadcast defaults and leave playing
		// and t unchanged.
		if (noPlayers) { filmOn = true; CleanView = true; }
	}

	void AdSpeed(string r) {
		if (r == "finale") { FilmSpeed(6); return; }
		if (r == "bullet" || r == "boots") {
			// Slow down around the kick and back up again.
			float u = Mathf.Max(0f, filmTime);
			float a = r == "bullet" ? 1f : 0.8f;
			float b = r == "bullet" ? 3.9f : 2.8f;
			float fac = r == "bullet" ? 0.06f : 0.12f;
			// Weight rises from 0 to 1 over 0.25 s from a and falls back over 0.3 s from b. For
			// bullet at u = 1.125, w is 0.5, smoothstep gives 0.5, and speed is 1 − 0.94 × 0.5 =
			// 0.53.
			float w = Mathf.Clamp01((u - a) / 0.25f) * (1f - Mathf.Clamp01((u - b) / 0.3f));
			speed = Mathf.Lerp(1f, fac, w * w * (3f - 2f * w));
			return;
		}
		if (r == "hero") { speed = 0.5f; return; }
		if (r == "netcam") {
			// Ramps in over 0.3 s before the goal and back out over 0.4 s after it.
			var u = t - (filmGoal - 0.55);
			var v = t - (filmGoal + 0.9);
			float w = Mathf.Clamp01((float)u / 0.3f) * (1f - Mathf.Clamp01((float)v / 0.4f));
			speed = Mathf.Lerp(1f, 0.25f, w * w * (3f - 2f * w));
			return;
		}
		// Every other recipe plays at normal speed.
		speed = 1;
	}

	// Place one shot's camera at time st into the shot, easing over st/dur.
	void AdCamera(string r, float st, float dur) {
		// Smoothstep of the input clamped to 0–1, used to ease every camera move.
		float E(float v) => (v = Mathf.Clamp01(v)) * v * (3f - 2f * v);
		// With film mode off, the normal viewer camera is used; the focus is cleared so the next
		// film shot starts without lag.
		if (!filmOn) { filmFocusSet = false; return; }
		float e = E(st / dur);
		UnityEngine.Vector3 cen = UnityEngine.Vector3.zero; float halfW = 50f;
		// Pitch centre is the midpoint of the first two goals, and halfW is half the distance
		// between them. Without two goals it falls back to the origin and 50, with a fixed
		// half-width for two named scenes.
		if (map != null && map.goals.Count >= 2) {
			cen = (map.goals[0] + map.goals[1]) / 2f;
			halfW = Vector3.Distance(map.goals[0], map.goals[1]) / 2f;
		}
		cen.y = 0;
		bool adv = false;
		if (map == null || map.goals.Count < 2) {
			if (rep.scene == "Batumi") halfW = 24.6f;
			else if (rep.scene == "BlueLockNG") { halfW = 38.7f; adv = true; }
		}
		if (r == "mapdolly" || r == "endbg" || rep.players.Count == 0) {
			// The landing-page backdrop: a very gentle orbit around the line-marked pitch.
			float angDeg = r == "endbg" ? Mathf.Lerp(-28f, -12f, e) : Mathf.Lerp(-58f, -38f, e);
			float ang = angDeg * Mathf.Deg2Rad;
			float rad = halfW * (r == "endbg" ? 1.05f : (adv ? 0.72f : 0.95f));
			float h = adv ? 5.5f : halfW * (r == "endbg" ? 0.16f : 0.24f) + 2f;
			filmPos = cen + new UnityEngine.Vector3(Mathf.Cos(ang) * rad, h, Mathf.Sin(ang) * rad * 0.8f);
			filmRot = UnityEngine.Quaternion.LookRotation(cen + UnityEngine.Vector3.up * 3f - filmPos);
			filmFov = r == "endbg" ? 52 : 56;
			return;
		}
		// Aims 0.35 above the ball's centre.
		var b = ball.position + UnityEngine.Vector3.up * 0.35f;
		// Exponential smoothing independent of frame rate: at a 1/60 s step the focus moves about
		// 8% of the way to the ball each frame. The first frame snaps to the ball.
		filmFocus = filmFocusSet ? Vector3.Lerp(filmFocus, b, 1f - Mathf.Exp(-5f * UDt)) : b;
		filmFocusSet = true;
		var f = filmFocus;
		// The goal that gets shot on: the one nearest the ball at the goal time.
		var goal = UnityEngine.Vector3.zero; float gd2 = float.MaxValue;
		// The ball's position at goal time picks the goal; if map is null, goal stays at the
		// origin.
		var ballAtGoal = BallAt(filmGoal);
		if (map != null) foreach (var g in map.goals) {
			float d2 = (g - ballAtGoal).sqrMagnitude;
			if (d2 < gd2) { gd2 = d2; goal = g; }
		}
		// Attacking direction (unit, XZ) toward the goal that gets shot on.
		var fwd = goal - f; fwd.y = 0;
		// When the focus is within 1 m of the goal, the direction falls back to world +X so
		// normalising never divides by near zero.
		fwd = fwd.sqrMagnitude > 1f ? fwd.normalized : UnityEngine.Vector3.right;
		// The camera's own right when the lens points along fwd and up is world up.
		var rt = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, fwd);
		switch (r) {
			case "crane":
				// Crane: from high over the side of the pitch down toward the ball.
				var cranePos =
					cen - fwd * halfW * 0.35f + rt * halfW * 0.9f + UnityEngine.Vector3.up * halfW * 0.42f;
				var cranePos2 =
					f - fwd * 9f + rt * 10f + UnityEngine.Vector3.up * 4.2f;
				filmPos = FilmClear(UnityEngine.Vector3.Lerp(cranePos, cranePos2, e), f);
				// The look target uses its own easing at 1.3× speed, so it settles on the ball at
				// about 77% of the shot while the position is still moving.
				var craneLook = UnityEngine.Vector3.Lerp(cen + UnityEngine.Vector3.up * 2f, f + UnityEngine.Vector3.up * 0.6f, E(st / dur * 1.3f));
				filmRot = UnityEngine.Quaternion.LookRotation(craneLook - filmPos);
				filmFov = Mathf.Lerp(50f, 40f, e);
				break;
			case "track":
				// Tracking shot alongside the ball, looking a little ahead of it.
				var wide = f + rt * 7.5f - fwd * 2.5f + UnityEngine.Vector3.up * 1.5f;
				filmPos = FilmClear(wide, f);
				filmRot = UnityEngine.Quaternion.LookRotation(
					f + fwd * 2f + UnityEngine.Vector3.up * 0.4f - filmPos);
				filmFov = 42f;
				break;
			case "netcam":
				// Behind the net, looking back along the ball's flight from the kick.
				var outward = goal - cen; outward.y = 0; outward.Normalize();
				var across = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, outward);
				var net = goal; net.y = 0;
				var contact = BallAt(filmGoal - 0.3);
				var kickAt = BallAt(filmKick);
				// The camera is shifted sideways by a quarter of the ball's offset along the goal
				// line, keeping the shot roughly behind the contact point.
				float side = Vector3.Dot(contact - net, across);
				filmPos = net + outward * Mathf.Lerp(4.7f, 4f, e) + across * (side * 0.25f) +
					UnityEngine.Vector3.up * Mathf.Lerp(1.3f, 1.15f, e);
				// Aim point is 55% of the way from the kick to the contact point, at a fixed
				// height of 1.1.
				var cn = UnityEngine.Vector3.Lerp(kickAt, contact, 0.55f); cn.y = 1.1f;
				filmRot = UnityEngine.Quaternion.LookRotation(cn - filmPos);
				filmFov = Mathf.Lerp(52f, 47f, e);
				break;
			case "finale":
				FilmCamera(6, st);
				break;
			case "bullet":
				// Low orbit around the shooter's chest through the slow-down.
				var at = UnityEngine.Vector3.Lerp(
					(filmShooter >= 0 ? rigs[filmShooter].HeadPos : f) - UnityEngine.Vector3.up * 0.75f,
					f, 0.35f);
				// Bearing starts 150° to one side of the attacking direction and sweeps 220° to
				// 70° on the other side over the shot.
				float az = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg + Mathf.Lerp(-150f, 70f, e);
				float bulletRad = Mathf.Lerp(3.9f, 3f, e);
				float bulletUp = Mathf.Lerp(0.9f, 1.7f, e);
				filmPos = at + new UnityEngine.Vector3(
					Mathf.Sin(az * Mathf.Deg2Rad) * bulletRad, bulletUp - at.y, Mathf.Cos(az * Mathf.Deg2Rad) * bulletRad);
				filmRot = UnityEngine.Quaternion.LookRotation(at - filmPos);
				filmFov = Mathf.Lerp(44f, 36f, e);
				break;
			case "boots":
				// Low beside the point of the kick, looking at the ball.
				var kickSpot = BallAt(filmKick);
				kickSpot.y = 0;
				filmPos = kickSpot + rt * Mathf.Lerp(2.1f, 1.6f, e) + fwd * Mathf.Lerp(-0.9f, 0.5f, e) +
					UnityEngine.Vector3.up * 0.2f;
				filmRot = UnityEngine.Quaternion.LookRotation(f - UnityEngine.Vector3.up * 0.1f - filmPos);
				filmFov = 52;
				break;
			case "top":
				// Straight down from above the ball, turning as it drops.
				float topH = Mathf.Lerp(24f, 11f, e);
				// The image's up direction turns from −25° to 55° around the attacking direction
				// while the camera looks straight down.
				var topDir = Quaternion.AngleAxis(Mathf.Lerp(-25f, 55f, e), Vector3.up) * fwd;
				filmPos = new UnityEngine.Vector3(f.x, topH, f.z);
				filmRot = UnityEngine.Quaternion.LookRotation(Vector3.down, topDir);
				filmFov = 44;
				break;
			case "hero":
				// Low orbit looking up at the scorer's head after the goal.
				var hpos = (filmShooter >= 0 ? rigs[filmShooter].HeadPos : f) - Vector3.up * 0.45f;
				heroFocus = heroSet ? Vector3.Lerp(heroFocus, hpos, 1f - Mathf.Exp(-4f * UDt)) : hpos;
				// st is 0 through the warm-up frames, so the focus keeps snapping to the head
				// until the shot starts and only then begins smoothing.
				heroSet = st > 0;
				float heroAz = (Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg + Mathf.Lerp(120f, 215f, e)) * Mathf.Deg2Rad;
				// Sits 0.55 below the focus on a 2.6 radius orbit, so the lens looks up at the
				// head.
				filmPos = heroFocus + new Vector3(Mathf.Sin(heroAz) * 2.6f, -0.55f, Mathf.Cos(heroAz) * 2.6f);
				filmRot = Quaternion.LookRotation(heroFocus - filmPos);
				filmFov = 36;
				break;
			case "dive":
				// Sweep from high over the pitch down to behind the ball.
				float de = e * e;
				var diveFrom = cen - fwd * halfW * 0.75f + UnityEngine.Vector3.up * halfW * 0.8f;
				var diveTo = f - fwd * 6.5f + rt * 2f + UnityEngine.Vector3.up * 2.4f;
				filmPos = FilmClear(UnityEngine.Vector3.Lerp(diveFrom, diveTo, de), f);
				filmRot = UnityEngine.Quaternion.LookRotation(f + UnityEngine.Vector3.up * 0.5f - filmPos);
				filmFov = Mathf.Lerp(64f, 42f, de);
				break;
		}
	}

	public static void LoadAdvanced() {
		// Each setting has a default when the key is missing and is clamped to range, so Quality
		// can safely index the four-entry tables in ApplyAdvanced.
		Quality = Mathf.Clamp(PlayerPrefs.GetInt("adv_quality", 3), 0, 3);
		FpsIndex = Mathf.Clamp(PlayerPrefs.GetInt("adv_fps", 3), 0, FpsLimits.Length - 1);
		VSync = PlayerPrefs.GetInt("adv_vsync", 1) == 1;
		ShowFps = PlayerPrefs.GetInt("adv_showfps", 0) == 1;
		InvertY = PlayerPrefs.GetInt("adv_inverty", 0) == 1;
		NamesFacePlayer = PlayerPrefs.GetInt("adv_namesface", 1) == 1;
		Track.Smooth = PlayerPrefs.GetInt("adv_smooth", 1) == 1;
		PlayerRig.HeadMove = PlayerPrefs.GetInt("adv_headmove_x", 0) == 1;
		ThreeManBeta = PlayerPrefs.GetInt("adv_3man_beta", 0) == 1;
		MapLoader.SetSimple(PlayerPrefs.GetInt("adv_simple", 0) == 1);
		CleanViewNames = PlayerPrefs.GetInt("adv_cleannames", 0) == 1;
		BallSounds = PlayerPrefs.GetInt("adv_ballsounds", 0) == 1;
		NameScale = Mathf.Clamp(PlayerPrefs.GetFloat("adv_names", 1.4f), 0.5f, 3f);
		HideDelay = Mathf.Clamp(PlayerPrefs.GetFloat("adv_hide", 2.5f), 1f, 10f);
		LookSens = Mathf.Clamp(PlayerPrefs.GetFloat("adv_sens", 3f), 0.5f, 8f);
		MoveSpeed = Mathf.Clamp(PlayerPrefs.GetFloat("adv_speed", 12f), 3f, 40f);
	}
	/// <summary>
	/// Writes under the same key names LoadAdvanced reads; a renamed key on one side resets that
	/// setting to its default on the next load.
	/// </summary>
	public static void SaveAdvanced() {
		PlayerPrefs.SetInt("adv_quality", Quality);
		PlayerPrefs.SetInt("adv_fps", FpsIndex);
		PlayerPrefs.SetInt("adv_vsync", VSync ? 1 : 0);
		PlayerPrefs.SetInt("adv_showfps", ShowFps ? 1 : 0);
		PlayerPrefs.SetInt("adv_inverty", InvertY ? 1 : 0);
		PlayerPrefs.SetInt("adv_namesface", NamesFacePlayer ? 1 : 0);
		PlayerPrefs.SetInt("adv_smooth", Track.Smooth ? 1 : 0);
		PlayerPrefs.SetInt("adv_headmove_x", PlayerRig.HeadMove ? 1 : 0);
		PlayerPrefs.SetInt("adv_3man_beta", ThreeManBeta ? 1 : 0);
		PlayerPrefs.SetInt("adv_simple", MapLoader.Simple ? 1 : 0);
		PlayerPrefs.SetInt("adv_cleannames", CleanViewNames ? 1 : 0);
		PlayerPrefs.SetInt("adv_ballsounds", BallSounds ? 1 : 0);
		PlayerPrefs.SetFloat("adv_names", NameScale);
		PlayerPrefs.SetFloat("adv_hide", HideDelay);
		PlayerPrefs.SetFloat("adv_sens", LookSens);
		PlayerPrefs.SetFloat("adv_speed", MoveSpeed);
		PlayerPrefs.Save();
	}
	public static void ResetAdvanced() {
		// Defaults here match the fallback values in LoadAdvanced; they are then saved and applied
		// at once.
		Quality = 3; FpsIndex = 3; VSync = true; ShowFps = false; InvertY = false;
		NamesFacePlayer = true; Track.Smooth = true; PlayerRig.HeadMove = false;
			ThreeManBeta = false;
		MapLoader.SetSimple(false);
		CleanViewNames = false;
		BallSounds = false;
		NameScale = 1.4f; HideDelay = 2.5f; LookSens = 3f; MoveSpeed = 12f;
		SaveAdvanced(); ApplyAdvanced();
	}
	public static void ApplyAdvanced() {
		QualitySettings.vSyncCount = VSync ? 1 : 0;
		int f = FpsLimits[FpsIndex];
		// A limit of 0 or less maps to −1, Unity's platform default frame rate.
		Application.targetFrameRate = f > 0 ? f : -1;
		// Quality picks one column from each table: level 2 gives 4× antialiasing, 90 shadow
		// distance and 1.5 LOD bias.
		QualitySettings.antiAliasing = new[] { 0, 2, 4, 8 }[Quality];
		QualitySettings.shadows = Quality == 0 ? ShadowQuality.Disable : ShadowQuality.All;
		QualitySettings.shadowDistance = new[] { 0f, 50f, 90f, 150f }[Quality];
		QualitySettings.lodBias = new[] { 0.7f, 1f, 1.5f, 2.5f }[Quality];
		QualitySettings.anisotropicFiltering = Quality == 0 ? AnisotropicFiltering.Disable : AnisotropicFiltering.ForceEnable;
		// Lowest quality skips the top mip level, loading textures at half resolution.
		QualitySettings.globalTextureMipmapLimit = Quality == 0 ? 1 : 0;
	}
}
