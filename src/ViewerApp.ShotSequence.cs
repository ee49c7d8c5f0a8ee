/*
 * Runs a scripted capture with no user input. A coroutine waits, sets the replay time, target
 * player and camera from the shot fields, then scans the comma-separated shotUi string with
 * substring tests to log diagnostics, pose a fixed camera and switch panels. Several blocks write
 * the shared posed/posePos/poseRot/poseFov fields, so the last matching block sets the final view.
 * Playback is held paused for 240 frames, then it can play forward or list highlights. Finally it
 * waits for end of frame, saves a screenshot to shotPath and quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class ViewerApp : MonoBehaviour
{
    /// <summary>
    /// ShotSequence picks Ball, Follow, POV or Spot from the shotCam text; "free" goes through
    /// EnterFree instead of a direct assignment.
    /// </summary>
    enum Cam { Broadcast, Free, Ball, POV, Follow, Spot, Manual }

    struct CreditEntry
    {
        public string name;
        public string role;
        public string text;
    }

    enum HKind { Goal, Miss, Save, Pass, Drib }

    struct LibItem
    {
        public string code;
        public string map;
        public string players;
        public long played;
        public long when;
    }

    enum Page { Load, Favorites, Recent, Settings, Credits }

    // a run of samples in which a boot is under the pitch, for the foot check
    struct FootRun
    {
        /// <summary>
        /// Start time of the open run, or -1 when no run is open; EndFootRun receives it by ref so
        /// it can reset it.
        /// </summary>
        public double runStart;
        /// <summary>
        /// Null while no boot is under the pitch, otherwise a label such as "FULLY R" or "partly
        /// L".
        /// </summary>
        public string runKind;
        public CultureInfo ic;
        /// <summary>
        /// Lowest boot height seen in the open run.
        /// </summary>
        public float runLow;
    }

    // headless verification: set the scene up as the command line asked, log what is seen, save a screenshot and quit
    IEnumerator ShotSequence()
    {
        // Real-time wait, so Time.timeScale does not stretch it.
        if (shotWait > 0f) yield return new WaitForSecondsRealtime(shotWait);
        // Clamped so a time past the end lands on rep.end; a negative shotAt leaves t as it was.
        if (shotAt >= 0) t = System.Math.Min(shotAt, rep.end);
        playing = false;
        if (shotFollow != null)
            target = rigs.FindIndex(rig => (rig.p.name ?? "").Trim().Equals(shotFollow, System.StringComparison.OrdinalIgnoreCase));
        if (shotCam == "ball") mode = Cam.Ball;
        else if (shotCam == "follow") mode = Cam.Follow;
        else if (shotCam == "pov") mode = Cam.POV;
        else if (shotCam.StartsWith("spot")) { mode = Cam.Spot; int.TryParse(shotCam.Substring(4), out spot); }
        else if (shotCam == "free") EnterFree();
        Debug.Log("[shot] goals " + string.Join(",", goals.Select(g => g.Item1.ToString("F1", CultureInfo.InvariantCulture))));

        if (shotUi.Contains("diag"))
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            foreach (var score in rep.scores)
            {
                string at = "?";
                Vector3 bp; Quaternion br;
                // Sampled 0.3 s before the score time; if sampling fails the position stays "?".
                if (rep.ball.Sample(score.Item3 - 0.3, out bp, out br))
                    at = bp.x.ToString("F1", ic) + "," + bp.z.ToString("F1", ic);
                Debug.Log(string.Format("[diag] score {0}-{1} at {2} ball(x,z)={3}", score.Item1, score.Item2, score.Item3.ToString("F1", ic), at));
            }
            // average position of each team, once a minute
            for (double j = 5; j < rep.end - rep.start; j += 60)
            {
                double at = rep.start + j;
                var sums = new Dictionary<int, (double, int)>();
                foreach (ReplayPlayer pl in rep.players)
                {
                    int team = pl.TeamAt(at);
                    Vector3 pos; Quaternion rot;
                    // Counts only players on a team, not spectating, with a rig that samples at
                    // this time.
                    if (team >= 0 && !pl.SpectAt(at) && pl.rig != null && pl.rig.Sample(at, out pos, out rot))
                    {
                        (double, int) sum;
                        // A team not yet in the map leaves sum at (0, 0), so its first add starts
                        // from zero.
                        sums.TryGetValue(team, out sum);
                        sums[team] = (sum.Item1 + pos.x, sum.Item2 + 1);
                    }
                }
                // A team enters sums only after one counted player, so the average never divides
                // by zero.
                Debug.Log("[diag] t=" + j.ToString("F0", ic) + " " + string.Join("  ", sums.Select(kv =>
                    string.Format("team{0}: n={1} avgx={2}", kv.Key, kv.Value.Item2, (kv.Value.Item1 / kv.Value.Item2).ToString("F1", ic)))));
            }
        }

        Debug.Log(string.Format("[shot] t={0} target={1} mode={2} rigs={3} ball={4} {5}..{6}",
            t, target, mode, rigs.Count, rep.ball.Count, rep.ball.t?[0], rep.ball.t?[rep.ball.Count - 1]));
        if (target >= 0)
        {
            PlayerRig tr = rigs[target];
            // Posed at t first so Visible and HeadPos describe that moment.
            tr.Pose(t);
            Debug.Log(string.Format("[shot] {0} visible={1} team={2} spect={3} head={4} calib={5}",
                tr.p.name, tr.Visible, tr.p.TeamAt(t), tr.p.SpectAt(t), tr.HeadPos, tr.p.calib?.Count ?? 0));
        }

        if (target >= 0 && shotUi.Contains("face"))
        {
            PlayerRig.HeadMove = true;
            foreach (string opt in shotUi.Split(','))
            {
                float nod;
                // "nod=12.5" is parsed with invariant culture; with several nod= options the last
                // valid one wins.
                if (opt.StartsWith("nod=") && float.TryParse(opt.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture, out nod))
                    PlayerRig.TestNod = nod;
            }
            PlayerRig fr = rigs[target];
            fr.Pose(t);
            Vector3 fwd = fr.head.forward;
            // Flattened to horizontal so only the fixed offsets below set the camera height.
            fwd.y = 0;
            fwd.Normalize();
            // Cross(up, forward) points to the player's right.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            posed = true;
            // Camera 1.9 m in front of the head, 1.9 m to the side with "side" or else 0.5 m, and
            // 5 cm up.
            posePos = fr.HeadPos + fwd * 1.9f + side * (shotUi.Contains("side") ? 1.9f : 0.5f) + Vector3.up * 0.05f;
            // Aims at a point 25 cm below the head.
            poseRot = Quaternion.LookRotation(fr.HeadPos - Vector3.up * 0.25f - posePos);
            poseFov = 34f;
            Vector3 hp; Quaternion hr;
            fr.p.head.Sample(t, out hp, out hr);
            // Removing the yaw leaves only pitch and roll; DeltaAngle maps 350° to -10°.
            Quaternion tilt = Quaternion.Inverse(Quaternion.Euler(0, hr.eulerAngles.y, 0)) * hr;
            Debug.Log(string.Format("[shot] face {0} pitch={1:F0} roll={2:F0}", fr.p.name,
                Mathf.DeltaAngle(0, tilt.eulerAngles.x), Mathf.DeltaAngle(0, tilt.eulerAngles.z)));
        }

        if (target >= 0 && shotUi.Contains("footcheck"))
        {
            PlayerRig fc = rigs[target];
            FootRun run = new FootRun { ic = CultureInfo.InvariantCulture, runStart = -1, runKind = null, runLow = 0 };
            int samples = 0, partly = 0, fully = 0;
            // 9 m starts above any boot, so the first real bound replaces it.
            float lowest = 9;
            double lowestAt = 0;
            string lowestFoot = "";
            // Steps of 0.05 s give 20 samples per second, which is why the counts are later
            // divided by 20.
            for (double at = rep.start; at <= rep.end; at += 0.05)
            {
                fc.Pose(at);
                if (!fc.Visible)
                {
                    // Hidden frames close any open run and are not counted as samples.
                    EndFootRun(at, ref run.runStart, run.runKind, run.runLow, run.ic);
                    continue;
                }
                samples++;
                string kind = null;
                float low = 9;
                foreach (bool right in new[] { false, true })
                {
                    Bounds b;
                    if (!fc.FootBounds(right, out b)) continue;
                    if (b.min.y < lowest) { lowest = b.min.y; lowestAt = at; lowestFoot = right ? "R" : "L"; }
                    // Fully under when the boot's top is below 5 mm. Partly under when its bottom
                    // is more than 5 cm down, and only if no foot was already fully under, so a
                    // FULLY label wins over a partly one.
                    if (b.max.y < 0.005f) { kind = "FULLY " + (right ? "R" : "L"); low = Mathf.Min(low, b.max.y); }
                    else if (kind == null && b.min.y < -0.05f) { kind = "partly " + (right ? "R" : "L"); low = Mathf.Min(low, b.min.y); }
                }
                if (kind != null && kind.StartsWith("FULLY")) fully++;
                else if (kind != null) partly++;
                // A change of label closes the previous run; a non-null label opens a new run at
                // this time.
                if (kind != run.runKind)
                {
                    EndFootRun(at, ref run.runStart, run.runKind, run.runLow, run.ic);
                    if (kind != null) { run.runStart = at; run.runLow = low; }
                    run.runKind = kind;
                }
                else if (kind != null) run.runLow = Mathf.Min(run.runLow, low);
            }
            // Closes a run still open at the end of the replay.
            EndFootRun(rep.end, ref run.runStart, run.runKind, run.runLow, run.ic);
            // Each count becomes seconds by /20: 30 fully-under samples report 1.5 s.
            Debug.Log(string.Format("[foot] {0}: {1} samples at 20/s, fully under {2} ({3} s), partly under (>5 cm) {4} ({5} s), lowest boot point {6} m at {7}s ({8})",
                fc.p.name, samples, fully, (fully / 20f).ToString("F1", run.ic), partly, (partly / 20f).ToString("F1", run.ic),
                lowest.ToString("F3", run.ic), (lowestAt - rep.start).ToString("F2", run.ic), lowestFoot));
            // The scan moved the rig through the whole replay, so it is posed back at t.
            fc.Pose(t);
        }

        if (target >= 0 && shotUi.Contains("nametag"))
        {
            PlayerRig nr = rigs[target];
            nr.Pose(t);
            Vector3 fwd = nr.head.forward;
            fwd.y = 0;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // The look target sits 0.39 m above the head.
            Vector3 tag = nr.HeadPos + Vector3.up * 0.39f;
            posed = true;
            posePos = tag + fwd * 2.4f + side * (shotUi.Contains("nametagside") ? 1.6f : 0.15f) + Vector3.up * 0.05f;
            poseRot = Quaternion.LookRotation(tag - posePos);
            poseFov = 34f;
        }

        if (target >= 0 && shotUi.Contains("hatview"))
        {
            PlayerRig hv = rigs[target];
            hv.Pose(t);
            Vector3 fwd = hv.head.forward;
            fwd.y = 0;
            fwd.Normalize();
            bool front = shotUi.Contains("hatfront");
            posed = true;
            // "hatfront" puts the camera 1.3 m in front and 10 cm up; otherwise it sits 1.3 m
            // above and 25 cm forward, looking down at the head.
            posePos = hv.HeadPos + (front ? fwd * 1.3f + Vector3.up * 0.1f : Vector3.up * 1.3f + fwd * 0.25f);
            poseRot = Quaternion.LookRotation(hv.HeadPos - posePos);
            poseFov = 30f;
        }

        // These are substring tests, so an option such as "nametagside" also turns on "nametag",
        // and "stats2" also matches "stats".
        showPlayers = shotUi.Contains("players");
        showHelp = shotUi.Contains("help");
        showSpots = shotUi.Contains("spots");
        showSpeed = shotUi.Contains("speed");
        showSettings = shotUi.Contains("items");

        if (shotUi.Contains("3man"))
        {
            ThreeManBeta = true;
            FindThreeMen();
            int tm = 0;
            foreach (string opt in shotUi.Split(','))
                if (opt.StartsWith("tm=")) int.TryParse(opt.Substring(3), out tm);
            // Picks entry tm (default 0); with too few entries t and target stay unchanged.
            if (localTm.Count > tm)
            {
                Tm picked = localTm[tm];
                // Jumps to the midpoint of the chosen entry and targets the rig of its victim.
                t = (picked.t0 + picked.t1) / 2;
                int vi = rigs.FindIndex(rig => rig.p == rep.players[picked.victim]);
                if (vi >= 0) target = vi;
            }
        }
        if (shotUi.Contains("clean"))
        {
            CleanView = true;
            cleanAt = -10f;
        }
        if (shotUi.Contains("simple")) MapLoader.SetSimple(true);
        else if (shotUi.Contains("stadium")) MapLoader.SetSimple(false);
        if (shotUi.Contains("tm6")) tmR = 6;
        if (shotUi.Contains("stats"))
        {
            showStats = true;
            // "stats2", "stats3" and "stats4" select tabs 1 to 3; plain "stats" selects tab 0.
            statsTab = shotUi.Contains("stats2") ? 1 : shotUi.Contains("stats3") ? 2 : shotUi.Contains("stats4") ? 3 : 0;
        }
        if (shotUi.Contains("goal") && goals.Count > 0)
        {
            forceGoal = true;
            goalText = string.Format("{0}  –  {1}", goals[0].Item2, goals[0].Item3);
            goalCol = PlayerRig.Red;
        }

        // Forces playing off on each of 240 frames so the scene can settle without time moving.
        for (int i = 0; i < 240; i++)
        {
            playing = false;
            yield return null;
        }
        if (shotUi.Contains("hatlist"))
            foreach (PlayerRig rig in rigs) Debug.Log("[hatlist] " + rig.Diag());

        if (shotUi.Contains("runtest"))
        {
            string outFile = Path.Combine(Path.GetTempPath(), "vrfs_runtest.txt");
            try { File.Delete(outFile); } catch { }
            string shell = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "cmd.exe");
            int err;
            // Runs the system shell to echo into a temp file; the log shows WinRun's return value,
            // its error value and whether the file now exists.
            bool started = WinRun.Start(shell, "/c echo ok> \"" + outFile + "\"", null, true, 10000, out err);
            Debug.Log("[run] started " + started + " err " + err + " made " + File.Exists(outFile));
        }

        // Waits up to 600 frames while the stats are still loading.
        for (int i = 0; i < 600 && statsState == "loading"; i++) yield return null;
        if (shotPlay > 0)
        {
            // Plays until t reaches shot time plus shotPlay, capped at rep.end; the loop only
            // checks t, which moves while playing is true.
            double until = System.Math.Min(t + shotPlay, rep.end);
            playing = true;
            while (t < until) yield return null;
            playing = false;
        }

        // Each valid "hlt=" option starts the highlights and holds them for that many real
        // seconds, reapplying any hlf= and hlc= options each time.
        foreach (string opt in shotUi.Split(','))
        {
            float hold;
            if (!opt.StartsWith("hlt=") || !float.TryParse(opt.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture, out hold)) continue;
            foreach (string o in shotUi.Split(','))
                if (o.StartsWith("hlf=")) int.TryParse(o.Substring(4), out hlFilter);
            foreach (string o in shotUi.Split(','))
            {
                int ci;
                // The camera index is used only when it lies inside HlCams.
                if (o.StartsWith("hlc=") && int.TryParse(o.Substring(4), out ci) && ci >= 0 && ci < HlCams.Length)
                    hlCam = HlCams[ci].Item2;
            }
            HighlightsStart();
            foreach (HMoment hm in hlList)
                Debug.Log(string.Format("[highlights] {0} {1} {2} | {3} | {4:F1}-{5:F1}",
                    KindName(hm.kind), Fmt(hm.t - rep.start), hm.who, hm.sub, hm.t0, hm.t1));
            float holdUntil = Time.unscaledTime + hold;
            while (Time.unscaledTime < holdUntil) yield return null;
        }

        // Shows stats only if they loaded and "statsnone" is absent.
        if (shotUi.Contains("stats") && !shotUi.Contains("statsnone") && stats != null) showStats = true;
        if (shotUi.Contains("statsnone"))
        {
            stats = null;
            statsState = "none";
        }
        if (shotUi.Contains("statsp") && stats != null)
        {
            statsTab = 1;
            // Selects the player with the largest "dist" value on tab 1.
            statsPick = stats.players.OrderByDescending(pl => pl.N("dist")).First().id;
        }

        // Two frames let the changes above reach the screen before the final diagnostics.
        yield return null;
        yield return null;
        if (shotUi.Contains("diag"))
            foreach (PlayerRig rig in rigs) Debug.Log("[diag] " + rig.Diag());
        // Captures at end of frame so the screenshot shows the fully rendered frame.
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(shotPath);
        // Two more frames pass after the capture call before Application.Quit.
        yield return null;
        yield return null;
        Application.Quit();
    }
}
