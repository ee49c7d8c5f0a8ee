using UnityEngine;
using Xunit;

// Watching a loaded replay (V3-V6): joined parts, playback, cameras, score bug and goal banner.
// Scrub bar at 1920x1080: x 210..1710 spans the replay, y 972; the transport time label reads "m:ss".
public class WatchJobTests
{
    // Ann (red) and Bo (blue) walk across the pitch from `s` to `e`; the match clock counts down from 5:00.
    static ReplayWriter Match(double s, double e, params (int a, int b, double t)[] scores)
    {
        int n = (int)(e - s) + 1;
        var w = new ReplayWriter { Start = s, End = e, Scene = "6301", Arena = 0 };
        w.Balls.Add(("def_ball_1", ReplayWriter.Line(s, 1, n, new Vector3(0, 0.1f, 0), new Vector3(0.2f, 0, 0))));
        w.Players.Add(new ReplayWriter.Pl { Rig = ReplayWriter.Line(s, 1, n, new Vector3(-3, 1.7f, 0), new Vector3(0.1f, 0, 0)), Team = new[] { (0, s) } });
        w.Players.Add(new ReplayWriter.Pl { Id = "p2", Name = "Bo", Number = "9", Rig = ReplayWriter.Line(s, 1, n, new Vector3(3, 1.7f, 0), new Vector3(-0.1f, 0, 0)), Team = new[] { (1, s) } });
        w.Scores.Add((0, 0, s)); w.Scores.AddRange(scores);
        w.Clock.Add((300f, s));
        return w;
    }

    [Fact]
    public void TwoCodesLoadAsOneJoinedReplayWithPartMarker()
    {
        Host.Serve("5111", Match(0, 60)); Host.Serve("5112", Match(0, 40));
        var r = Host.Start("viewer", "", "400 click 300 318\n402 type 5111\n405 click 200 370\n408 type 5112\n412 click 720 318\n"
            + "416 shot {dir}/ask.txt\n418 click 1128 653\n850 mouse 1127 970\n852 shot {dir}/hud.txt\n853 quit\n");
        Assert.Equal(0, r.Code);
        var ask = r.Screen("ask.txt");
        Assert.Contains(" Watch these as one match?\n", ask);
        Assert.Contains(" Load all 2\n", ask);
        var hud = r.Screen("hud.txt");
        Assert.Contains(" of 1:43   ·   clock ", hud);               // 60 s + 3 s gap + 40 s on one timeline
        Assert.Contains("panel 1126 958 2 28\n", hud);                // the part marker at 63 s
        Assert.Contains(" Part 2 starts   ·   1:03\n", hud);
    }

    [Fact]
    public void KeysScrubClickAndGoalMarkerMovePlayback()
    {
        Host.Serve("5113", Match(0, 60, (1, 0, 20), (1, 1, 40)));
        var r = Host.Start("viewer", "-code 5113", "500 key Space\n502 click 660 972\n503 shot {dir}/a.txt\n"
            + "504 key RightArrow\n505 key RightArrow\n506 key LeftArrow\n507 shot {dir}/b.txt\n"
            + "508 key Equals\n509 key Equals\n510 key Minus\n511 shot {dir}/c.txt\n"
            + "512 click 1210 962\n513 shot {dir}/d.txt\n514 key Space\n515 shot {dir}/e.txt\n516 quit\n");
        Assert.Equal(0, r.Code);
        string a = r.Screen("a.txt"), b = r.Screen("b.txt"), c = r.Screen("c.txt"), d = r.Screen("d.txt"), e = r.Screen("e.txt");
        Assert.Contains(" PAUSED\n", a); Assert.Contains(" 0:18\n", a);       // Space pauses; a click at 30 % seeks to 18 s
        Assert.Contains(" 0:23\n", b); Assert.Contains(" PAUSED\n", b);       // +5 +5 -5
        Assert.Contains(" 2×\n", c); Assert.Contains(" PAUSED\n", c);         // x2 x2 /2
        Assert.Contains(" 0:32\n", d); Assert.DoesNotContain(" PAUSED\n", d); // goal marker at 40 s: 8 s before it, playing
        Assert.Contains(" PAUSED\n", e);
    }

    [Fact]
    public void NumberKeysAndPlayerListPickEachCamera()
    {
        Host.Serve("5114", Match(0, 60));
        var r = Host.Start("viewer", "-code 5114", "500 key Alpha3\n560 shot {dir}/ball.txt\n561 key Alpha2\n563 shot {dir}/free.txt\n"
            + "564 key Alpha6\n566 shot {dir}/spots.txt\n567 key Alpha1\n627 shot {dir}/bc.txt\n628 key Alpha4\n630 shot {dir}/list.txt\n"
            + "631 click 1600 276\n633 shot {dir}/pov.txt\n634 click 1769 194\n636 shot {dir}/follow.txt\n"
            + "637 key Alpha4\n639 shot {dir}/pov2.txt\n640 key Alpha5\n642 shot {dir}/follow2.txt\n643 quit\n");
        Assert.Equal(0, r.Code);
        Assert.Contains("panel 842 1008 65 32\n", r.Screen("ball.txt"));             // the teal tile on "Ball"
        Assert.Contains(" Mouse look ON ", r.Screen("free.txt"));
        Assert.Contains(" Centre (raised)\n", r.Screen("spots.txt"));
        Assert.Contains("panel 739 1008 103 32\n", r.Screen("bc.txt"));               // back on "Broadcast"
        Assert.Contains(" Bo\n", r.Screen("list.txt"));                              // 4 with nobody chosen opens the list
        Assert.Contains(" POV:  Bo\n", r.Screen("pov.txt"));                         // a row click takes the pending POV
        Assert.Contains(" Following:  Ann\n", r.Screen("follow.txt"));               // the row's Follow button
        Assert.Contains(" POV:  Ann\n", r.Screen("pov2.txt"));
        Assert.Contains(" Following:  Ann\n", r.Screen("follow2.txt"));
    }

    [Fact]
    public void PlayingAcrossAGoalUpdatesScoreBugAndShowsBanner()
    {
        Host.Serve("5115", Match(0, 60, (1, 0, 20)));
        var r = Host.Start("viewer", "-code 5115", "600 click 660 972\n601 shot {dir}/a.txt\n810 shot {dir}/b.txt\n811 quit\n");
        Assert.Equal(0, r.Code);
        string a = r.Screen("a.txt"), b = r.Screen("b.txt");
        Assert.Contains("label 860 25 54 40 0\n", a); Assert.DoesNotContain("GOAL!", a);
        Assert.Contains("label 860 25 54 40 1\n", b); Assert.Contains("label 1006 25 54 40 0\n", b);   // red 1, blue 0
        Assert.Contains("label 914 18 92 54 4:38\n", b);                                               // clock 5:00 - 21.5 s
        Assert.Contains(" GOAL!\n", b); Assert.Contains(" RED   1  –  0   BLUE\n", b);
    }
}
