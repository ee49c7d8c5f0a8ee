/*
 * Builds replays in code, hands them to the services store and drives the viewer to check the
 * stats panel, highlights, 3-man ticks and player info. The heat map test calls
 * MatchStats.HeatTexture directly. Match gives the shared four-player layout, Pl makes one player,
 * and Bar opens the HUD and clicks a button on it. Kick edits the serialized bytes after
 * ReplayWriter.Bytes(), so a test that uses it writes the patched file into the store itself.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// Jobs on an open replay: stats panel (V7), highlights (V8), local 3-man ticks (V9), player info (V10).
public class MatchJobTests
{
    /// <summary>
    /// 61 samples one second apart span 0 to 60 s, matching End = 60; the default step of zero
    /// leaves the player standing still. The team is set once, from time 0.
    /// </summary>
    static ReplayWriter.Pl Pl(string id, string name, int team, Vector3 at, Vector3 step = default) =>
        new ReplayWriter.Pl { Id = id, Name = name, Rig = ReplayWriter.Line(0, 1, 61, at, step), Team = new[] { (team, 0.0) } };

    // A 60 s match: Ann (red) standing at x 10 with Cat, Dan and Eve (blue) around her.
    static ReplayWriter Match(Vector3 ball, Vector3 ballStep)
    {
        var w = new ReplayWriter { End = 60 };
        w.Balls.Add(("def_ball_1", ReplayWriter.Line(0, 1, 61, ball, ballStep)));
        w.Players.Add(Pl("p1", "Ann", 0, new Vector3(10, 1.7f, 0)));
        w.Players.Add(Pl("p3", "Cat", 1, new Vector3(9, 1.7f, 3)));
        w.Players.Add(Pl("p4", "Dan", 1, new Vector3(11, 1.7f, 3)));
        w.Players.Add(Pl("p5", "Eve", 1, new Vector3(10, 1.7f, -3)));
        return w;
    }

    // ReplayWriter writes each touch as part 1 at rest: set touch i's part and velocity (ids of two characters).
    static void Kick(byte[] b, int count, int i, int part, Vector3 v)
    {
        // Treats the touches as the last count records of the file, 60 bytes each, and starts 8
        // bytes into record i. With count 11 and i 7, o = Length − 4 × 60 + 8 = Length − 232.
        int o = b.Length - (count - i) * 60 + 8;
        BitConverter.GetBytes(part).CopyTo(b, o);
        BitConverter.GetBytes(v.x).CopyTo(b, o + 28); BitConverter.GetBytes(v.z).CopyTo(b, o + 36);
        // The magnitude written is computed from v, e.g. (20, 0, 4) gives about 20.4.
        BitConverter.GetBytes(v.magnitude).CopyTo(b, o + 40);
    }

    /// <summary>
    /// Bar(600, 650, 1024) moves the mouse at frame 600 and clicks the same point at frame 620.
    /// </summary>
    static string Bar(int f, int x, int y) => $"{f} mouse {x} {y}\n{f + 20} click {x} {y}\n";   // the HUD shows once the mouse moves

    [Fact]
    public void StatsPanelOpensFromTheBarWithEachTab()
    {
        Host.Serve("5201", Match(new Vector3(0, 0.1f, 0), Vector3.zero));
        // "99" followed by 383 copies of ",0" makes 384 values, a 24 × 16 grid with only the first
        // cell hot.
        var heat = "99" + new string(',', 383).Replace(",", ",0");
        Host.StoreFile("stats/5201.json", @"{ ""gameCode"": ""G1"", ""codes"": [""5201""], ""mvp"": ""p1"",
          ""teams"": [ { ""name"": ""Reds"", ""score"": 2, ""poss"": 55, ""xg"": 1.4 }, { ""name"": ""Blues"", ""score"": 1, ""poss"": 45 } ],
          ""players"": [ { ""id"": ""p1"", ""name"": ""Ann"", ""side"": 0, ""rating"": 8.1, ""dist"": 4.2, ""heat"": [" + heat + @"] },
                         { ""id"": ""p3"", ""name"": ""Cat"", ""side"": 1, ""pos"": ""GK"" } ],
          ""shots"": [ { ""side"": 0, ""pid"": ""p1"", ""min"": 12, ""x"": 90, ""z"": 2, ""xg"": 0.4, ""res"": ""goal"" } ],
          ""goals"": [ { ""side"": 0, ""pid"": ""p1"", ""min"": 12 } ],
          ""threeMen"": [ { ""side"": 1, ""victim"": ""p1"", ""pids"": [""p3"", ""p4"", ""p5""], ""min"": 1, ""dur"": 2.5, ""close"": 3.1, ""rep"": 1, ""into"": 30 } ] }");
        var r = Host.Start("viewer", "-code 5201", Bar(600, 650, 1024) + "680 shot {dir}/match.txt\n690 click 1228 178\n710 click 500 300\n740 shot {dir}/player.txt\n"
            + "750 click 1340 178\n770 shot {dir}/shots.txt\n780 click 1452 178\n800 shot {dir}/3man.txt\n810 click 1460 298\n830 shot {dir}/went.txt\n831 quit\n");
        Assert.Contains("[stats] G1: 2 players, 1 shots", r.Out);
        Assert.Matches("Match stats\n[\\s\\S]*REDS[\\s\\S]* 2   –   1\n[\\s\\S]* 55%\n[\\s\\S]* Expected goals \\(xG\\)\n", r.Screen("match.txt"));
        Assert.Matches(" Ann\n[\\s\\S]*texture 370 290 684 469\n[\\s\\S]* HEATMAP  ·  attacking →\n[\\s\\S]* 4.2 km\n", r.Screen("player.txt"));
        Assert.Matches(" GOALS\n[\\s\\S]* Ann\n[\\s\\S]* 12'\n", r.Screen("shots.txt"));
        Assert.Contains(" on Ann  ·  2.5 s  ·  3rd player within 3.1 m  ·  0:30 into the replay\n", r.Screen("3man.txt"));
        var went = r.Screen("went.txt");
        Assert.DoesNotContain("Match stats", went);
        // The regex accepts 0:26 or 0:27 for the time the replay jumps to after the 3-man row is
        // clicked.
        Assert.Matches(" Following:  Ann\n[\\s\\S]* 0:2[67]\n", went);
        // a code the stats site has not analysed
        Host.Serve("5202", Match(new Vector3(0, 0.1f, 0), Vector3.zero));
        // Deleting any stats file left for 5202 by an earlier run makes the "not analysed" message
        // certain.
        File.Delete(Path.Combine(Host.Store, "stats", "5202.json"));
        r = Host.Start("viewer", "-code 5202", Bar(600, 650, 1024) + "680 shot {dir}/none.txt\n681 quit\n");
        Assert.Contains(" This match hasn't been analysed on Match Stats yet.\n", r.Screen("none.txt"));
    }

    [Fact]
    public void HighlightsStepThroughTheReel()
    {
        var w = Match(new Vector3(0, 0.1f, 0), Vector3.zero);
        // Bob starts at x −20 and moves 1 m each second, so at time s he is at x s − 20.
        w.Players.Add(Pl("p2", "Bob", 0, new Vector3(-20, 1.7f, 0), new Vector3(1, 0, 0)));
        w.Players.Add(Pl("p6", "Fay", 1, new Vector3(-10, 1.7f, 1)));
        // Six touches at 9 to 14 s place the ball at x −10.5 to −5.5, just ahead of Bob as he
        // passes Fay at x −10.
        for (int s = 9; s <= 14; s++) w.Touches.Add(("p2", new Vector3(s - 19.5f, 0.1f, 0), s));  // Bob dribbles past Fay
        w.Touches.Add(("p2", new Vector3(5, 0.1f, 0), 25));                                        // and passes to Ann, who scores
        w.Touches.Add(("p1", new Vector3(85, 0.1f, 0), 26));
        w.Touches.Add(("p2", new Vector3(85, 0.1f, 0), 40));                                       // Bob misses
        w.Touches.Add(("p1", new Vector3(88, 0.1f, 0), 50));                                       // Cat saves from Ann
        w.Touches.Add(("p3", new Vector3(99, 0.1f, 0), 50.6));
        // The second score entry comes at 27 s, just after Ann's touch at 26 s, and the reel
        // reports its goal at 0:27.
        w.Scores.Add((0, 0, 0)); w.Scores.Add((1, 0, 27));
        // The bytes are taken before patching; n is 11.
        var b = w.Bytes(); int n = w.Touches.Count;
        // Touches 7, 8 and 9 (Ann at 26 s, Bob at 40 s, Ann at 50 s) get velocities along +x,
        // touch 8 with a sideways part. Touch 10 (Cat at 50.6 s) gets part 3 and no velocity.
        Kick(b, n, 7, 1, new Vector3(20, 0, 0)); Kick(b, n, 8, 1, new Vector3(20, 0, 4)); Kick(b, n, 9, 1, new Vector3(20, 0, 0)); Kick(b, n, 10, 3, Vector3.zero);
        // The patched file goes where Host.Serve would write it, so the viewer fetches it under
        // code 5203.
        File.WriteAllBytes(Path.Combine(Host.Store, "replays", "5203.bin"), b);
        var r = Host.Start("viewer", "-code 5203", Bar(600, 1253, 1024) + "820 shot {dir}/1.txt\n830 click 154 1023\n990 shot {dir}/2.txt\n1000 click 154 1023\n"
            + "1160 shot {dir}/3.txt\n1170 click 1008 1023\n1330 shot {dir}/pass.txt\n1340 click 1227 1023\n1500 shot {dir}/drib.txt\n"
            + "1510 click 1692 1023\n1530 click 1832 1024\n1550 shot {dir}/exit.txt\n1551 quit\n");
        Assert.Contains("[highlights] 11 touches -> 1 goals, 2 other shots, 1 saves, 1 key passes, 1 dribbles", r.Out);
        Assert.Matches(" 1 / 3\n[\\s\\S]* GOAL   0:27\n.* Ann\n.* Assist Bob\n", r.Screen("1.txt"));
        Assert.Matches(" 2 / 3\n[\\s\\S]* CHANCE   0:40\n.* Bob\n.* Missed · 15 m\n", r.Screen("2.txt"));
        Assert.Matches(" 3 / 3\n[\\s\\S]* SAVE   0:50\n.* Cat\n.* Save from Ann\n", r.Screen("3.txt"));
        Assert.Matches(" HIGHLIGHTS  ·  PASSES\n[\\s\\S]* KEY PASS   0:25\n.* Bob\n.* Assist for Ann\n", r.Screen("pass.txt"));
        Assert.Matches(" HIGHLIGHTS  ·  DRIBBLES\n[\\s\\S]* DRIBBLE   0:09\n.* Bob\n.* Past Fay · 5 m run\n", r.Screen("drib.txt"));
        var exit = r.Screen("exit.txt");
        Assert.DoesNotContain("HIGHLIGHTS", exit);
        Assert.Matches(" Following:  Bob\n[\\s\\S]* Highlights\n", exit);
    }

    [Fact]
    public void ThreeManTicksAfterTheBetaToggle()
    {
        // the ball rolls along x past Ann (x 5.5 to 14.5 within reach: 0:31 to 0:49), three opponents stand round her
        Host.Serve("5204", Match(new Vector3(-10, 0.1f, 0), new Vector3(0.5f, 0, 0)));
        var r = Host.Start("viewer", "-code 5204", "600 mouse 985 972\n620 shot {dir}/off.txt\n" + Bar(630, 210, 42) + "670 click 440 150\n690 click 200 388\n"
            + "710 click 700 517\n730 click 1624 68\n750 mouse 985 972\n770 shot {dir}/on.txt\n780 click 985 972\n800 shot {dir}/went.txt\n801 quit\n");
        Assert.DoesNotContain("3-MAN", r.Screen("off.txt"));
        // The ball starts at x −10 and rolls 0.5 m per second, so it reaches x 5.5 at 31 s, the
        // time on the tick.
        Assert.Contains(" 3-MAN (beta)   Ann   ·   0:31\n", r.Screen("on.txt"));
        // Clicking the tick jumps a few seconds before it, and the regex allows 0:27 or 0:28.
        Assert.Matches(" Following:  Ann\n[\\s\\S]* 0:2[78]\n", r.Screen("went.txt"));
    }

    [Fact]
    public void PlayerInfoShowsAvatarBadgeTeamAndItems()
    {
        var w = Match(new Vector3(0, 0.1f, 0), Vector3.zero);
        w.Players[0].Id = "1";                                  // the services stand-in's avatars/1.png
        Host.Serve("5205", w);
        var r = Host.Start("viewer", "-code 5205", Bar(600, 1484, 1024) + "640 click 1868 194\n760 shot {dir}/info.txt\n761 quit\n");
        Assert.Matches(" Ann\n[\\s\\S]*texture 712 366 56 56\n[\\s\\S]* PLAYER ID\n.* 1\n.* BADGE\n.* Content creator 50K\n.* TEAM\n[\\s\\S]* Red\n.* #7\n.* ITEMS WORN\n[\\s\\S]* Hat\n.* hat_1\n",
            r.Screen("info.txt"));
    }

    // The Players tab's heat map: a hot grid cell (24 x 16 over the pitch) lights that spot and leaves the rest clear.
    [Fact]
    public void HeatMapLightsTheHotCell()
    {
        // The hot cell's index is 8 × 24 + 12 = 204.
        var heat = new int[384]; heat[8 * 24 + 12] = 99;        // cell x 12 of 24, z 8 of 16: x 0..8.3, z 0..8.75
        var tex = MatchStats.HeatTexture(heat);
        // u = (x + 105) / 210 and v = (z + 72) / 144 map pitch coordinates onto the texture; the
        // point (4, 4.4) gives u ≈ 0.519 and v ≈ 0.531, inside the hot cell.
        Assert.True(tex.GetPixelBilinear((4 + 105) / 210f, (4.4f + 72) / 144f).a > 0.3f);
        // At x −60, far from the hot cell, the pixel must be fully clear, not just faint.
        Assert.Equal(0f, tex.GetPixelBilinear((-60 + 105) / 210f, (4.4f + 72) / 144f).a);
    }
}
