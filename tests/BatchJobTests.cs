/*
 * Each test serves the replay from Match under a code with Host.Serve, starts the viewer with one
 * command-line job through Host.Start or WithEnv, and then checks the exit code, lines of its
 * output, the text screen a -shot writes and the files the job leaves. Videos are judged by width,
 * height and decoded frame count from Probe, so every expected frame total is the clip length in
 * seconds times its frames per second. WithEnv's variables are set on the test process itself, and
 * only for the length of one run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The viewer's command-line jobs (V20-V24). They run alone: the film and ad runs get a small screen through the
// environment (UNITY_SCREEN), which the other tests' programs must not see.
[CollectionDefinition("batch jobs", DisableParallelization = true)]
public class BatchJobsAlone { }

[Collection("batch jobs")]
public class BatchJobTests
{
    // 40 s on the placeholder map: Ann (red) walks the ball up to 23 s, then shoots it at the goal at x 100 (1-0 at
    // 25 s); Bo (blue) stands.
    static ReplayWriter Match()
    {
        var w = new ReplayWriter { Scene = "FoggyArena", End = 40 };
        // The second entry, 1-0 at 25, is the goal that V20's "[diag] score 1-0 at 25.0" and the
        // clip, film and ad tests' "goal at 25.0" lines look for.
        w.Scores.Add((0, 0, 0)); w.Scores.Add((1, 0, 25));
        w.Balls.Add(("ball", ReplayWriter.Line(0, 0.5, 47, new Vector3(58.5f, 0.1f, 0), new Vector3(0.25f, 0, 0))
            .Concat(ReplayWriter.Line(23.5, 0.5, 34, new Vector3(77.5f, 0.5f, 0), new Vector3(7.5f, 0, 0))).ToArray()));
        // Id, Name and Number are left at Pl's defaults, yet the tests follow, clip and name this
        // player as Ann, so those defaults must give that name; Bo sets all three.
        w.Players.Add(new ReplayWriter.Pl { Rig = ReplayWriter.Line(0, 0.5, 81, new Vector3(58, 1.7f, 0), new Vector3(0.25f, 0, 0)), Team = new[] { (0, 0.0) } });
        w.Players.Add(new ReplayWriter.Pl { Id = "p2", Name = "Bo", Number = "9", Rig = ReplayWriter.Line(0, 1, 41, new Vector3(90, 1.7f, 3), Vector3.zero), Team = new[] { (1, 0.0) } });
        w.Clock.Add((300f, 0));
        return w;
    }

    // "width,height,frames" of a video, counted by ffprobe (Debian's ffmpeg package)
    static string Probe(string file)
    {
        var psi = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
        // -count_frames makes ffprobe decode the stream and report the frames it actually read,
        // not a header value, and csv=p=0 prints the bare values, giving for example
        // "1920,1080,240".
        foreach (var a in new[] { "-v", "error", "-count_frames", "-show_entries", "stream=width,height,nb_read_frames", "-of", "csv=p=0", file }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // Standard output is read to the end before WaitForExit so that a full pipe cannot leave
        // ffprobe blocked.
        var s = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(); return s;
    }

    // the viewer with extra environment variables ("K=V K=V"), unset again afterwards
    static Host.Run WithEnv(string vars, string args)
    {
        // Pairs are split at spaces and then at '=', and only the first two pieces are used, so a
        // value may contain neither a space nor an '='.
        var kv = vars.Split(' ').Select(v => v.Split('=')).ToList();
        kv.ForEach(x => Environment.SetEnvironmentVariable(x[0], x[1]));
        try { return Host.Start("viewer", args, timeoutSec: 400); }
        finally { kv.ForEach(x => Environment.SetEnvironmentVariable(x[0], null)); }
    }

    [Fact]
    public void V20CapturesOfAReplayAMapAndTheHomePages()
    {
        Host.Serve("7020", Match());
        // The follow camera at 20 s with both players loaded shows up as "mode=Follow rigs=2" in
        // the output, and -ui adds the diag, foot-check and goal overlays whose lines are checked
        // below.
        var r = Host.Start("viewer", "-code 7020 -shot {dir}/s.txt -at 20 -cam follow -follow Ann -play 1 -ui diag,footcheck,goal");
        Assert.Equal(0, r.Code);
        foreach (var line in new[] { "[shot] goals 25.0", "[diag] score 1-0 at 25.0", "[shot] t=20 target=0 mode=Follow rigs=2", "[foot] Ann: 801 samples" })
            Assert.Contains(line, r.Out);
        Assert.Contains(" GOAL!\n", r.Screen("s.txt"));
        Assert.Contains(" 0:21\n", r.Screen("s.txt"));   // -play 1 from 0:20
        // The clock on screen stops at the replay's End of 40 s, whether the start lies past it or
        // playing on would pass it.
        var e = Host.Start("viewer", "-code 7020 -shot {dir}/e.txt -at 200 -play 5", timeoutSec: 60);   // both past the 0:40 end
        Assert.Equal(0, e.Code);
        Assert.Contains(" 0:40\n", e.Screen("e.txt"));
        // 7099 was never served, so the load fails, the run exits with 1 and the reason is
        // printed.
        var u = Host.Start("viewer", "-code 7099 -shot {dir}/u.txt", timeoutSec: 60);
        Assert.Equal(1, u.Code);
        Assert.Contains("[shot] failed to load: Couldn't load 7099: no replay has this code", u.Out);
        // A map alone, with no replay code, still gives exit 0 and a screen headed by the map's
        // display name.
        var m = Host.Start("viewer", "-map FoggyArena -shot {dir}/m.txt -cam 20,0,100");
        Assert.Equal(0, m.Code);
        Assert.Contains(" Foggy Arena\n", m.Screen("m.txt"));
        // With neither a code nor a map, -ui credits opens the credits home page, whose add button
        // is checked.
        var h = Host.Start("viewer", "-ui credits -shot {dir}/h.txt");
        Assert.Equal(0, h.Code);
        Assert.Contains(" +  Add credit\n", h.Screen("h.txt"));
    }

    [Fact]
    public void V21ClipPerTimeWithScorerPortrait()
    {
        Host.Serve("7021", Match());
        // A single goal time at 25 s and 20 fps, with a scorer portrait for Ann.
        var r = Host.Start("viewer", "-clip 7021 -cliptimes 25 -clipout {dir}/clips -clipscorer Ann -fps 20", timeoutSec: 400);
        Assert.Equal(0, r.Code);
        Assert.Contains("[clip] goal @ 25.0: settle", r.Out);
        Assert.Contains("[clip] all done: 1 clips", r.Out);
        Assert.Equal("1920,1080,240", Probe(Path.Combine(r.Dir, "clips", "7021_1.mp4")));   // 12 s at 20 fps
        var png = File.ReadAllBytes(Path.Combine(r.Dir, "clips", "7021_1_scorer.png"));
        // A PNG keeps width and height as big-endian 32-bit values in bytes 16 to 19 and 20 to 23,
        // after the 8-byte signature and the IHDR chunk's length and type; the portrait must be
        // 512 by 768.
        Assert.Equal((512, 768), (png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]));
        // /bin/true takes no frames and exits at once, and the job must still finish with exit 0
        // and count its one clip.
        var q = Host.Start("viewer", "-clip 7021 -cliptimes 25 -clipout {dir}/clips -fps 20 -ffmpeg /bin/true", timeoutSec: 60);   // an encoder that quits at once
        Assert.Equal(0, q.Code);
        Assert.Contains("[clip] all done: 1 clips", q.Out);
    }

    [Fact]
    public void V22QueueJobsRenderedAndUploaded()
    {
        Host.Serve("7022", Match());
        // Both keys are written so that the data folder's key keeps working while the CCM_KEY
        // given below is also accepted.
        Host.StoreFile("adminkeys.txt", "sample-admin-key\nbatch-test-key\n");   // the data folder's key stays valid
        // Two jobs for one game: k1 is a goal clip for Ann at 25 s and 30 fps, and k2 carries only
        // into and kind, so it is not counted as a goal clip and no k2.mp4 may appear.
        Host.StoreFile("clips-queue.json", @"[{ ""game"": ""g7022"", ""key"": ""k1"", ""code"": ""7022"", ""scorer"": ""Ann"", ""rt"": 25, ""min"": 1, ""fps"": 30 },
            { ""game"": ""g7022"", ""key"": ""k2"", ""code"": ""7022"", ""into"": 10, ""kind"": 3 }]");
        var up = Path.Combine(Host.Store, "clips", "g7022");
        // Uploads from an earlier run are removed so that the existence checks below see only this
        // run's files.
        if (Directory.Exists(up)) Directory.Delete(up, true);
        var r = WithEnv("CCM_KEY=batch-test-key CCM_CODES=7022 CCM_MAXMIN=10", "-ci");
        Assert.Equal(0, r.Code);
        Assert.Contains("[ci] 1 goal clip(s) to record", r.Out);
        Assert.Contains("[ci] queue empty - 1 uploaded, 0 failed", r.Out);
        // 360 frames at 30 fps is the same 12 s length that V21 gets as 240 frames at 20 fps.
        Assert.Equal("1920,1080,360", Probe(Path.Combine(up, "k1.mp4")));
        Assert.True(File.Exists(Path.Combine(up, "k1.scorer.png")));
        Assert.False(File.Exists(Path.Combine(up, "k2.mp4")));
    }

    [Fact]
    public void V23Film()
    {
        Host.Serve("7023", Match());
        // The film goes to one file under the run's folder at the 320x180 size set through
        // UNITY_SCREEN.
        var r = WithEnv("UNITY_SCREEN=320x180", "-film 7023 -filmout {dir}/film.mp4");
        Assert.Equal(0, r.Code);
        Assert.Contains("[film] goal at 25.0 s", r.Out);
        Assert.Contains("shooter Ann", r.Out);
        Assert.Equal("320,180,1224", Probe(Path.Combine(r.Dir, "film.mp4")));   // 20.4 s at 60 fps
        // With an encoder that exits at once, the film job still reaches its done line.
        Assert.Contains("[film] done", WithEnv("UNITY_SCREEN=320x180", "-film 7023 -filmout {dir}/film.mp4 -ffmpeg /bin/true").Out);
        // A missing encoder program must make the job exit with 1 and report that ffmpeg failed to
        // start.
        var m = WithEnv("UNITY_SCREEN=320x180", "-film 7023 -filmout {dir}/film.mp4 -ffmpeg /nonexistent");
        Assert.Equal(1, m.Code);
        Assert.Contains("[film] ffmpeg failed to start", m.Out);
    }

    [Fact]
    public void V24ChosenAdShots()
    {
        // The replay is served under the code that the ad recipe's track shot loads.
        Host.Serve("65374348484", Match());   // the source the ad recipe names for its track shot
        // -adonly keeps only the shots whose names begin with one of the listed prefixes, here 02_
        // and 08_.
        var r = WithEnv("UNITY_SCREEN=320x180", "-ad {dir}/ad -adonly 02_,08_");
        Assert.Equal(0, r.Code);
        // Exactly the two chosen files may exist, compared after sorting by name.
        Assert.Equal(new[] { "02_track.mp4", "08_map1.mp4" }, Directory.GetFiles(Path.Combine(r.Dir, "ad")).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal("320,180,216", Probe(Path.Combine(r.Dir, "ad", "02_track.mp4")));   // 3.6 s at 60 fps
        // 96 frames is 1.6 s at the same 60 fps.
        Assert.Equal("320,180,96", Probe(Path.Combine(r.Dir, "ad", "08_map1.mp4")));
        Assert.Contains("shooter Ann", r.Out);
        Assert.Contains("[ad] done", WithEnv("UNITY_SCREEN=320x180", "-ad {dir}/ad -adonly 08_ -ffmpeg /bin/true").Out);
        // As in V23, a missing encoder must give exit 1 and the ad job's own start-failure line.
        var m = WithEnv("UNITY_SCREEN=320x180", "-ad {dir}/ad -adonly 08_ -ffmpeg /nonexistent");
        Assert.Equal(1, m.Code);
        Assert.Contains("[ad] ffmpeg failed to start", m.Out);
    }
}
