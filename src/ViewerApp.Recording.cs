using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public partial class ViewerApp : MonoBehaviour
{
    System.Collections.IEnumerator RecordClip(double gt, int fps, string file, System.Action<bool> result)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        playing = true;
        speed = 1f;
        // Starts 8 s before the goal plus the settle time, so that after settling the 12 s
        // recording opens about 8 s before the goal. It never starts before the replay does.
        t = System.Math.Max(rep.start, gt - ClipBefore - ClipSettle);

        // goalCamGoal is the goal the ball is closest to at the moment of the goal
        goalCam = false;
        if (map != null && map.goals.Count > 0 && rep.ball.Sample(gt, out var gbp, out _))
        {
            goalCamGoal = map.goals.OrderBy(g => new Vector3(g.x - gbp.x, 0, g.z - gbp.z).sqrMagnitude).First();
            goalCam = true;
            goalCamFirst = true;
            goalCamCentre = map.goals.Count > 1 ? map.goals.Aggregate(Vector3.zero, (x, y) => x + y) / map.goals.Count : Vector3.zero;
        }

        // let the scene settle at the capture rate before recording
        Time.captureFramerate = fps;
        // With a settle time of 1.2 s at 30 fps this waits 36 frames.
        for (int i = 0; i < Mathf.CeilToInt(ClipSettle * fps); i++) yield return null;
        double settle = sw.Elapsed.TotalSeconds;
        // Quotes in the path are escaped so the file name stays a single argument.
        string fileArg = file?.Replace("\"", "\\\"");
        // vflip is there because the rows read back from the texture come bottom-up.
        var psi = new System.Diagnostics.ProcessStartInfo(clipFfmpeg ?? "ffmpeg",
            $"-y -loglevel error -nostats -f rawvideo -pixel_format rgba -video_size 1920x1080 " +
            $"-framerate {fps} -i - -vf vflip -c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p " +
            $"\"{fileArg}\"")
            { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
        System.Diagnostics.Process ff;
        try { ff = System.Diagnostics.Process.Start(psi); }
        catch (System.Exception ex) { Debug.Log("[clip] ffmpeg failed to start: " + ex.Message); Time.captureFramerate = 0; goalCam = false; result(false); yield break; }
        // The bound of 8 makes Add block when the encoder falls behind, which caps the queued
        // frames at about 8 × 1920 × 1080 × 4 bytes ≈ 66 MB.
        var q = new System.Collections.Concurrent.BlockingCollection<byte[]>(boundedCapacity: 8);
        // Pipe writes run on their own thread so a slow encoder does not stall the render loop.
        // After a write error the thread drops the remaining frames, so Add never blocks.
        var writer = new System.Threading.Thread(() => {
            try
            {
                var sin = ff.StandardInput.BaseStream;
                foreach (var b in q.GetConsumingEnumerable()) sin.Write(b, 0, b.Length);
                sin.Close();
            }
            catch { foreach (var _ in q.GetConsumingEnumerable()) { } }
        }) { IsBackground = true};
        writer.Start();

        var rt = new RenderTexture(1920, 1080, 24, RenderTextureFormat.ARGB32);
        var tex = new Texture2D(1920, 1080, TextureFormat.RGBA32, false);
        sw.Restart();
        // 12 s of video, so 360 frames at 30 fps.
        int frames = Mathf.RoundToInt((ClipBefore + ClipAfter) * fps);
        cam.targetTexture = rt;                     // nothing is drawn over the video: it is the game as it is
        for (int i = 0; i < frames; i++)
        {
            // Waiting for the end of the frame ensures rt already holds this frame's render before
            // it is read.
            yield return new WaitForEndOfFrame();
            var prev = RenderTexture.active; RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0, false);
            RenderTexture.active = prev;
            q.Add(tex.GetRawTextureData());
        }
        cam.targetTexture = null;
        goalCam = false;
        double captured = sw.Elapsed.TotalSeconds;
        // The order matters. CompleteAdding ends the writer's loop, the writer closes stdin, and
        // only then can ffmpeg finish the file. The wait gives up after 120 s.
        q.CompleteAdding();
        writer.Join();
        if (!ff.WaitForExit(120000)) ff.Kill();
        ff.Dispose();
        Object.Destroy(rt); Object.Destroy(tex);
        Time.captureFramerate = 0;
        playing = false;
        long size = File.Exists(file) ? new FileInfo(file).Length : 0;
        Debug.Log($"[clip] goal @ {gt:F1}: settle {settle:F1} s, recorded {frames} frames in {captured:F1} s ({captured / frames * 1000:F0} ms/frame), {size / 1048576.0:F1} MB");
        // Success means a file of more than 10000 bytes. A missing file counts as size 0 and
        // fails.
        result(size > 10000);
    }

    // a portrait of the scorer, stood square to the camera. The player is found by name:
    // an exact match first, then a player whose name contains it.
    byte[] ScorerPortrait(string scorer, double gt)
    {
        string want = (scorer ?? "").Trim().ToLowerInvariant();
        var r = rigs.FirstOrDefault(x => (x.p.name ?? "").Trim().ToLowerInvariant() == want) ??
                rigs.FirstOrDefault(x => want.Length > 2 && (x.p.name ?? "").Trim().ToLowerInvariant().Contains(want.TrimEnd('.')));
        if (r == null) { Debug.Log($"[ci] scorer '{scorer}' not found among the players - no picture"); return null; }
        // Posed 0.4 s after the goal, falling back to the goal moment itself. If the player is
        // hidden both times, there is no picture.
        t = gt + 0.4; r.Pose(t);
        if (!r.Visible) { t = gt; r.Pose(t); }
        if (!r.Visible) return null;
        r.StandPose();

        // move the player onto a layer of its own, put a camera in front of it and keep the alpha
        var saved = new Dictionary<Transform, int>();
        foreach (var tr in r.root.GetComponentsInChildren<Transform>(true)) { saved[tr] = tr.gameObject.layer; tr.gameObject.layer = 31; }
        var co = new GameObject("portrait cam");
        var pc = co.AddComponent<Camera>();
        co.AddComponent<Tonemap>();
        pc.clearFlags = CameraClearFlags.SolidColor; pc.backgroundColor = new Color(0, 0, 0, 0);
        // int.MinValue is only bit 31, so this camera sees nothing but layer 31, where the player
        // was moved.
        pc.cullingMask = int.MinValue;
        pc.fieldOfView = 24f; pc.nearClipPlane = 0.05f; pc.allowHDR = false;
        var rotY = Quaternion.Euler(0, r.head.eulerAngles.y, 0); // square to whatever way the head happens to point

        bool have = false; Bounds b = default;
        foreach (var rd in r.root.GetComponentsInChildren<Renderer>())
            // never the number above the head, nor anything on a billboard
            if (rd.enabled && !rd.GetComponent<TextMesh>() && !rd.GetComponentInParent<Billboard>()) { if (!have) { b = rd.bounds; have = true; } else b.Encapsulate(rd.bounds); }
        if (!have) b = new Bounds(r.HeadPos + Vector3.down * 0.8f, new Vector3(0.6f, 1.8f, 0.6f));
        // This adds 2 cm below the lowest part, but the box is never pushed below y = 0.
        b.Encapsulate(new Vector3(b.center.x, Mathf.Max(0, b.min.y - 0.02f), b.center.z));  // down to the ground
        // the width the camera sees depends on which way the player faces
        var cr = rotY * Vector3.right;
        // Half the height plus a 6 cm margin. The line below gives half the width across the
        // camera's right axis plus 8 cm.
        float halfH = b.extents.y + 0.06f;
        float halfW = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(cr.x), 0, Mathf.Abs(cr.z)))) + 0.08f;
        float ar = 512f / 768f, fov = 24f * Mathf.Deg2Rad;
        // tan(12°) ≈ 0.2126. With halfH = 1.0 the height needs 4.70 m; with halfW = 0.4 the width
        // needs 0.4 / (0.2126 × 0.667) ≈ 2.82 m. The larger value wins, and the box's depth extent
        // is added on top.
        float d = Mathf.Max(halfH / Mathf.Tan(fov / 2), halfW / (Mathf.Tan(fov / 2) * ar)) + b.extents.z;  // far enough for both the height and the width
        co.transform.position = b.center + rotY * new Vector3(0, 0.05f, d);
        co.transform.rotation = Quaternion.LookRotation(b.center - co.transform.position);
        var rt = new RenderTexture(512, 768, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
        pc.targetTexture = rt;
        pc.Render();
        var prev = RenderTexture.active; RenderTexture.active = rt;
        var tex = new Texture2D(512, 768, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0, 0, 512, 768), 0, 0); tex.Apply();
        RenderTexture.active = prev;
        pc.targetTexture = null;
        var png = tex.EncodeToPNG();
        // Layers are restored, skipping any transform destroyed in the meantime.
        foreach (var kv in saved) if (kv.Key) kv.Key.gameObject.layer = kv.Value;
        Object.Destroy(co); Object.Destroy(rt); Object.Destroy(tex);
        return png;
    }

    /// <summary>
    /// While a capture rate is set, deltaTime is a fixed 1/fps, so smoothing follows video time
    /// rather than wall time.
    /// </summary>
    static float UDt => Time.captureFramerate > 0 ? Time.deltaTime : Time.unscaledDeltaTime;
    static float UTime => Time.captureFramerate > 0 ? Time.time : Time.unscaledTime;
    void FilmArgs(string[] a)
    {
        // Stops one short so a[i + 1] exists. A flag given as the last argument is ignored.
        for (int i = 0; i < a.Length - 1; i++)
        {
            if (a[i] == "-film") filmCode = a[i + 1];
            if (a[i] == "-filmout") filmOut = a[i + 1];
        }
    }
    IEnumerator FilmEntry()
    {
        yield return Load(filmCode);
        if (rep == null || ball == null) { Debug.Log("[film] could not load " + filmCode + ": " + status); Application.Quit(1); yield break; }
        // Waits up to 600 frames for the stats, then a further 240 frames.
        int guard = 0; while (guard++ < 600 && statsState == "loading") yield return null;
        for (int f = 0; f < 240; f++) yield return null;
        Debug.Log($"[film] loaded {rep.scene}, {rigs.Count} players, {goals.Count} goals, stats {statsState}, screen {Screen.width}x{Screen.height}");

        var back = new GameObject("film backdrop").AddComponent<FilmGui>();
        back.app = this; back.back = true;
        var go = new GameObject("film gui").AddComponent<FilmGui>();
        go.app = this;
        home = false; autoHide = false;
        ShowNames = true; showPlayers = showHelp = showSettings = showSpots = showSpeed = false;
        speed = 1f;
        filmGoal = rep.start + 60;
        // The last goal in the list that comes more than 20 s in replaces the 60 s default.
        foreach (var g in goals) if (g.Item1 > rep.start + 20) filmGoal = g.Item1;
        filmKick = FilmKickTime(filmGoal);
        filmShooter = FilmNearestAt(filmKick);
        Debug.Log($"[film] goal at {filmGoal - rep.start:F1} s, shot at {filmGoal - filmKick:F2} s before it, shooter {(filmShooter >= 0 ? rigs[filmShooter].p.name : "?")}");

        int W = Screen.width, H = Screen.height;
        // render at twice the size; the backdrop scales it down with a filter, which smooths the edges
        filmRT = new RenderTexture(W * 2, H * 2, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
        filmRT.filterMode = FilterMode.Bilinear;
        filmRT.Create();
        cam.targetTexture = filmRT;
        string outArg = filmOut?.Replace("\"", "\\\"");
        var psi = new System.Diagnostics.ProcessStartInfo(clipFfmpeg ?? "ffmpeg",
            $"-y -loglevel error -nostats -f rawvideo -pixel_format rgba -video_size {W}x{H} " +
            $"-framerate {FilmFps} -i - -vf vflip -c:v libx264 -preset slow -crf 10 -pix_fmt yuv420p " +
            $"\"{outArg}\"")
        { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
        System.Diagnostics.Process ff;
        try { ff = System.Diagnostics.Process.Start(psi); }
        catch (System.Exception ex) { Debug.Log("[film] ffmpeg failed to start: " + ex.Message); Application.Quit(1); yield break; }
        var q = new System.Collections.Concurrent.BlockingCollection<byte[]>(boundedCapacity: 8);
        var writer = new System.Threading.Thread(() => {
            try
            {
                var sin = ff.StandardInput.BaseStream;
                foreach (var b in q.GetConsumingEnumerable()) sin.Write(b, 0, b.Length);
                sin.Close();
            }
            catch { foreach (var _ in q.GetConsumingEnumerable()) { } }
        }) { IsBackground = true };
        writer.Start();
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);

        Time.captureFramerate = (int)FilmFps;
        // FilmShots holds shot start times; its last entry is the end of the film. With an end at
        // 20 s and 60 fps, that is 1200 frames.
        int cur = -1, frames = (int)(FilmShots[FilmShots.Length - 1] * FilmFps);
        // 30 frames of run-up, not recorded, so the first shot has settled before the film starts
        for (int i = -30; i < frames; i++)
        {
            float ft = Mathf.Max(0, i) / FilmFps;
            filmTime = i < 0 ? -1 : ft;          // negative: the film has not started
            int si = 0;
            while (si < FilmShots.Length - 2 && ft >= FilmShots[si + 1]) si++;
            // FilmEnter resets t, so it runs only when the shot changes (and once at the start).
            // Calling it every frame would freeze playback.
            if (si != cur || i == -30) { cur = si; FilmEnter(si); }
            FilmSpeed(si);
            FilmCamera(si, ft - FilmShots[si]);
            yield return new WaitForEndOfFrame();
            if (i >= 0) { tex.ReadPixels(new Rect(0, 0, W, H), 0, 0, false); q.Add(tex.GetRawTextureData()); }
        }
        q.CompleteAdding();
        writer.Join();
        if (!ff.WaitForExit(300000)) ff.Kill();
        ff.Dispose();
        Time.captureFramerate = 0;
        filmTime = -1;
        cam.targetTexture = null;
        Debug.Log($"[film] done: {frames} frames -> {filmOut}");
        Application.Quit(0);
    }
    Vector3 BallAt(double tt) => rep.ball.Sample(tt, out var p, out _) ? p : Vector3.zero;
    // the moment of the shot: going back from the goal, the first sharp rise in the ball's speed
    double FilmKickTime(double gt)
    {
        float V(double tt) => (BallAt(tt) - BallAt(tt - 0.1)).magnitude / 0.1f;
        for (double tt = gt - 0.05; tt > gt - 5; tt -= 0.05)
            if (V(tt) - V(tt - 0.15) > 4f && V(tt) > 9f) return tt - 0.15;
        return gt - 1;
    }
    int FilmNearestAt(double tt)
    {
        var b = BallAt(tt); int best = -1; float bd = float.MaxValue;
        for (int i = 0; i < rigs.Count; i++)
            if (rigs[i].p.head.Sample(tt, out var hp, out _))
            { var dd = hp - b; dd.y = 0; if (dd.sqrMagnitude < bd) { bd = dd.sqrMagnitude; best = i; } }
        return best;
    }
    void FilmEnter(int si)
    {
        double goal = filmGoal, kick = filmKick;
        // Every shot starts from these defaults, so nothing carries over from the previous shot.
        mode = Cam.Broadcast; filmOn = false; showStats = false; CleanView = false;
        switch (si)
        {
            case 0:   // behind the goal, on the ball
                filmOn = true; CleanView = true; cleanAt = -10f;
                playing = true;
                t = System.Math.Max(rep.start, kick - 9.0);
                break;
            case 1:
                t = System.Math.Max(rep.start, kick - 5.6);
                playing = true;
                break;
            case 2:   // following the shooter
                if (filmShooter >= 0) target = filmShooter;
                mode = Cam.Follow;
                t = System.Math.Max(rep.start, kick - 4.4);
                playing = true;
                break;
            case 3:   // the shooter's own eye
                if (filmShooter >= 0) target = filmShooter;
                mode = Cam.POV;
                t = System.Math.Max(rep.start, kick - 2.2);
                playing = true;
                break;
            case 4:   // the numbers
                showStats = true; statsTab = 1;
                playing = true; t = System.Math.Max(rep.start, goal - 40);
                // Picks the shooter's stats when present. Otherwise it takes the player with the
                // largest "dist".
                if (stats != null) statsPick = (filmShooter >= 0 ? stats.players.FirstOrDefault(p => p.id == rigs[filmShooter].p.id) : null)?.id ?? stats.players.OrderByDescending(p => p.N("dist")).First().id;
                break;
            case 5:   // the tactical 2D view
                showStats = true; statsTab = 3; statsPick = null; tmR = 6;
                break;
            case 6:   // slow motion around the shot, the camera back on the ball
                filmOn = true; CleanView = true; cleanAt = -10f;
                playing = true; t = System.Math.Max(rep.start, kick - 2.6);
                break;
        }
    }
    void FilmSpeed(int si)
    {
        if (si != 6) { speed = 1f; return; }
        double kick = filmKick; float tt = (float)(t - (kick - 0.9));
        // hold ramps from 0 to 1 over 0.35 s starting 0.9 s before the kick, and back to 0 over
        // 0.35 s starting 0.55 s after it. At kick − 0.725 s, hold = 0.5, the eased value is 0.5,
        // and speed ≈ 0.64.
        float hold = Mathf.Clamp01(tt / 0.35f) * (1f - Mathf.Clamp01((float)(t - (kick + 0.55)) / 0.35f));
        speed = Mathf.Lerp(1f, 0.28f, hold * hold * (3f - 2f * hold));   // eased down to 28% around the kick
    }
    // nudge the camera out of anyone's body
    Vector3 FilmClear(Vector3 pos, Vector3 focus)
    {
        // Three passes, because a push out of one player can land the camera inside another.
        for (int resolve = 0; resolve < 3; resolve++)
        foreach (var r in rigs)
        {
            if (!r.Visible) continue;
            var hp = r.HeadPos;
            var d = pos - hp; d.y = 0;
            if (d.magnitude < 1.4f && pos.y < hp.y + 0.6f)
            {
                // If pos is directly above focus, outward is zero and only the height lift
                // applies.
                var outward = pos - focus; outward.y = 0;
                pos += outward.normalized * (1.4f - d.magnitude + 0.3f);
                pos.y = Mathf.Max(pos.y, hp.y + 0.7f);
            }
        }
        return pos;
    }
    void FilmCamera(int si, float st)
    {
        static float E(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }  // ease in and out
        // The flag is cleared so the next shot that uses this camera snaps straight to the ball.
        if (!filmOn) { filmFocusSet = false; return; }
        var b = ball.position + Vector3.up * 0.35f;
        // the focus follows the ball smoothly
        filmFocus = filmFocusSet
            ? Vector3.Lerp(filmFocus, b, 1f - Mathf.Exp(-6f * UDt))
            : b;
        filmFocusSet = true;
        var bp = filmFocus;
        // the goal nearest to where the ball was when the goal was scored
        var gb = BallAt(filmGoal);
        var goal = Vector3.zero; float d0 = float.MaxValue;
        if (map != null) foreach (var g in map.goals) { float dd = (g - gb).sqrMagnitude; if (dd < d0) { d0 = dd; goal = g; } }
        Vector3 inward = goal - bp; inward.y = 0;
        // Within 1 unit of the goal the direction is unreliable, so +z is used instead.
        inward = inward.sqrMagnitude > 1 ? inward.normalized : Vector3.forward;
        // A yaw of 0 points along +z, matching the Sin/Cos placement below.
        float bearGoal = Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg;   // the way the goal is, around the ball

        if (si == 0)        // circling in from behind the goal
        {
            float e = E(st / 3.4f);
            // Over 3.4 s the camera swings from 120° to 165° off the goal bearing while closing
            // from 9 to 5.2.
            float ang = (bearGoal + Mathf.Lerp(-120f, -165f, e)) * Mathf.Deg2Rad;
            float rad = Mathf.Lerp(9f, 5.2f, e), high = Mathf.Lerp(2.6f, 1.45f, e);
            var want = bp + new Vector3(Mathf.Sin(ang) * rad, high, Mathf.Cos(ang) * rad);
            filmPos = FilmClear(want, bp);
            filmFov = Mathf.Lerp(46f, 38f, e);
            filmRot = Quaternion.LookRotation(bp + Vector3.up * 0.45f - filmPos);
        }
        else        // swinging out and up, the look leading from the ball toward the goal
        {
            float e = E(st / 5.4f);
            float ang = (bearGoal + Mathf.Lerp(-110f, -60f, e)) * Mathf.Deg2Rad;
            float rad = Mathf.Lerp(6.5f, 17f, e), high = Mathf.Lerp(1.5f, 7.5f, e);
            var lead = Vector3.Lerp(bp + Vector3.up * 0.4f, Vector3.Lerp(bp, goal, 0.5f) + Vector3.up * 1.2f, E((st - 1.2f) / 3f));
            filmPos = FilmClear(bp + new Vector3(Mathf.Sin(ang) * rad, high, Mathf.Cos(ang) * rad), bp);
            filmFov = Mathf.Lerp(42f, 36f, e);
            filmRot = Quaternion.LookRotation(lead - filmPos);
        }
    }
    // draws the rendered film to the screen
    public void FilmBackdrop()
    {
        // Drawing only on Repaint means the film is drawn once per frame, not once per GUI event.
        if (filmRT == null || Event.current.type != EventType.Repaint) return;
        GUI.matrix = Matrix4x4.identity; GUI.color = Color.white;
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), filmRT, ScaleMode.StretchToFill, false);
    }
    public void FilmOverlay()
    {
    }
    float HlShutter => .65f + hlHold;
}
