using System.IO;
using Xunit;
using UnityEngine;

// Both programs start from the example host: V1, V2, P1, P2.
public class StartJobTests
{
    [Fact]
    public void ViewerHomeShowsTheTabs()
    {
        var r = Host.Start("viewer", "", "400 shot {dir}/home.txt\n401 quit\n");
        Assert.Equal(0, r.Code);
        var screen = r.Screen("home.txt");
        foreach (var tab in new[] { "Watch", "Favorites", "Recent", "Settings", "Credits", "Load Replay by Code" })
            Assert.Contains(" " + tab + "\n", screen);
    }

    static ReplayWriter TwoPlayers()
    {
        var w = new ReplayWriter();
        w.Balls.Add(("def_ball_1", ReplayWriter.Line(0, 0.1, 600, new Vector3(0, 0.2f, 0), new Vector3(0.05f, 0, 0))));
        w.Players.Add(new ReplayWriter.Pl { Id = "11", Name = "Ann", Rig = ReplayWriter.Line(0, 0.1, 600, new Vector3(-5, 1.6f, 0), new Vector3(0.02f, 0, 0)), Team = new[] { (0, 0.0) } });
        w.Players.Add(new ReplayWriter.Pl { Id = "12", Name = "Bob", Rig = ReplayWriter.Line(0, 0.1, 600, new Vector3(5, 1.6f, 0), new Vector3(-0.02f, 0, 0)), Team = new[] { (1, 0.0) } });
        return w;
    }

    // V2: the code typed into the field and Enter; the replay plays, Recent and the library gain it.
    [Fact]
    public void WatchByTypedCode()
    {
        Host.Serve("4101", TwoPlayers(), "f133322280081973-1785024411");
        var r = Host.Start("viewer", "", "300 click 300 318\n310 type 4101\n320 key Return\n1000 shot {dir}/s.txt\n1001 quit\n");
        Assert.Equal(0, r.Code);
        Assert.Contains("of 1:40", r.Screen("s.txt"));
        Assert.StartsWith("4101|Pitch|", File.ReadAllText(Path.Combine(r.Dir, "data", "recent.txt")));
        Assert.Contains("4101|Pitch|Ann;Bob|1785024411|", File.ReadAllText(Path.Combine(r.Dir, "data", "library.txt")));
    }

    // V2 by -code; a code the server has no replay for leaves the match open, or the home page, with the failure.
    [Fact]
    public void WatchByCodeFlag()
    {
        Host.Serve("4102", TwoPlayers());
        var r = Host.Start("viewer", "-code 4102", "500 shot {dir}/s.txt\n505 mouse 211 42\n510 click 211 42\n515 click 300 318\n516 key Backspace\n" +
            "517 key Backspace\n518 key Backspace\n519 key Backspace\n520 type 4199\n521 key Return\n700 shot {dir}/home.txt\n701 quit\n");
        Assert.Contains("of 1:40", r.Screen("s.txt"));
        Assert.Contains("Couldn't load 4199: no replay has this code", r.Screen("home.txt"));
        Assert.Contains(" Back to the match\n", r.Screen("home.txt"));
        r = Host.Start("viewer", "-code 4199", "700 shot {dir}/s.txt\n701 quit\n");
        Assert.Contains("Couldn't load 4199: no replay has this code", r.Screen("s.txt"));
        Assert.False(File.Exists(Path.Combine(r.Dir, "data", "recent.txt")));
    }

    // P1: the practice game's main menu offers the map it has.
    [Fact]
    public void PracticeMenu()
    {
        var r = Host.Start("practice", "", "200 shot {dir}/s.txt\n201 quit\n");
        Assert.Equal(0, r.Code);
        var screen = r.Screen("s.txt");
        Assert.Contains("label 681 588 237 30 Foggy Arena\nlabel 681 614 237 22 Solo practice", screen);
        Assert.Contains("My equipment", screen);
    }

    // P2: -map loads the shipped package's map with its goals, the player's rig and the ball.
    [Fact]
    public void PracticeMapFlag()
    {
        var r = Host.Start("practice", "-map FoggyArena -shot {dir}/m.txt");
        Assert.Equal(0, r.Code);
        Assert.Contains("[shot] map=FoggyArena player=(-6.00, 0.00, 0.00) ball=(0.00, 0.12, 0.00) goals=2 footDrop=1.58", r.Out);
        Assert.Contains("Goals  <b>0</b>", r.Screen("m.txt"));
    }
}
