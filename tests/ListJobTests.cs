/*
 * Drives the viewer through input scripts of clicks, keys and typing, then checks the screens
 * written by shot lines and the files left in the run's data folder. Serve builds a two-player
 * replay and places it in the services store under a code. Erase produces the Backspace runs that
 * clear a text field before typing into it. Several tests start the host again on the same folder
 * (passing r.Dir), so each later run reads what the earlier one saved, and the runs within a test
 * must stay in order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The home page's lists, settings and credits, and the small views (V13-V16, V25), through the example host.
public class ListJobTests
{
    /// <summary>
    /// Builds a short replay with one ball and two players on opposite teams; the optional
    /// arguments let a test vary the scene, Ann's name and badge, and add a kick.
    /// </summary>
    static void Serve(string code, string scene = "Pitch", string name = "Ann", int badge = 3, bool kick = false)
    {
        var w = new ReplayWriter { Scene = scene };
        // 31 samples 0.1 s apart keep the ball still from 0 to 3 s; ToList lets the kick's samples
        // be appended after them.
        var ball = ReplayWriter.Line(0, 0.1, 31, new Vector3(0, 0.11f, 0), Vector3.zero).ToList();
        // The kick starts at x 2 and moves 2 m per 0.1 s sample, so 60 samples run from 3.1 s to
        // about 9 s.
        if (kick) ball.AddRange(ReplayWriter.Line(3.1, 0.1, 60, new Vector3(2, 0.11f, 0), new Vector3(2, 0, 0)));   // 20 m/s from 3 s
        w.Balls.Add(("ball", ball.ToArray()));
        // Only this player takes the badge argument; Bob keeps the default.
        w.Players.Add(new ReplayWriter.Pl { Id = "p1", Name = name, Badge = badge, Rig = ReplayWriter.Line(0, 1, 100, new Vector3(-5, 1.7f, 0), Vector3.zero), Team = new[] { (0, 0.0) } });
        w.Players.Add(new ReplayWriter.Pl { Id = "p2", Name = "Bob", Rig = ReplayWriter.Line(0, 1, 100, new Vector3(5, 1.7f, 0), Vector3.zero), Team = new[] { (1, 0.0) } });
        Host.Serve(code, w);
    }

    // n Backspace presses from frame f on, one a frame
    static string Erase(int f, int n) => string.Concat(Enumerable.Range(f, n).Select(i => i + " key Backspace\n"));
    /// <summary>
    /// Inside this class the name File means this helper, so the body qualifies System.IO.File. A
    /// missing file reads as "", which lets a test check that a list was emptied whether the file
    /// was rewritten or removed.
    /// </summary>
    static string File(Host.Run r, string name) { var p = Path.Combine(r.Dir, "data", name); return System.IO.File.Exists(p) ? System.IO.File.ReadAllText(p) : ""; }

    [Fact]
    public void FavoritesSaveRenameWatchRemove()
    {
        Serve("6301");
        // Save on the HUD, Menu, Favorites tab, Name it + Enter, Watch, then Menu, Favorites, remove.
        var r = Host.Start("viewer", "-code 6301", "500 mouse 121 42\n505 click 121 42\n510 click 211 42\n515 click 217 151\n520 click 694 317\n" +
            "525 type Late winner\n530 key Return\n535 shot {dir}/favs.txt\n540 click 598 317\n1095 mouse 211 42\n1100 shot {dir}/hud.txt\n" +
            "1105 click 211 42\n1110 click 217 151\n1115 click 768 317\n1120 shot {dir}/gone.txt\n1121 quit\n");
        // A zero code shows the script's quit line ended the run rather than the timeout.
        Assert.Equal(0, r.Code);
        Assert.Contains(" Late winner\n", r.Screen("favs.txt"));
        // The saved row lists the code and the scene as separate parts.
        Assert.Contains(" 6301   ·   Pitch\n", r.Screen("favs.txt"));
        Assert.Contains(" Saved\n", r.Screen("hud.txt"));
        Assert.Contains("No favourites yet", r.Screen("gone.txt"));
        // After the remove click no favourite is left on disk.
        Assert.Equal("", File(r, "favorites.txt").Trim());
    }

    [Fact]
    public void RecentWatchSaveRemoveClearAndSearch()
    {
        // The second replay differs in both scene and player name, so the later search for "zed"
        // can only match 6312, and only through a player name.
        Serve("6311"); Serve("6312", "Beach", "Zed");
        // Watch 6311, then 6312 from the Watch tab; on Recent: save and remove 6312, watch 6311, clear all, search "zed".
        var r = Host.Start("viewer", "-code 6311", "500 mouse 211 42\n505 click 211 42\n510 click 300 318\n" + Erase(511, 4) + "515 type 6312\n516 key Return\n" +
            "1100 mouse 211 42\n1105 click 211 42\n1110 click 331 151\n1115 shot {dir}/recent.txt\n1120 click 707 370\n1125 click 768 370\n1130 click 626 370\n" +
            "1695 mouse 211 42\n1700 shot {dir}/hud.txt\n1705 click 211 42\n1710 click 331 151\n1715 click 154 420\n1720 click 400 312\n1721 type zed\n" +
            "1725 shot {dir}/search.txt\n1726 quit\n");
        Assert.Equal(0, r.Code);
        var recent = r.Screen("recent.txt");
        // 6312 was watched last, so it must appear above 6311; the screen text is passed as the
        // failure message.
        Assert.True(recent.IndexOf(" 6312\n") > 0 && recent.IndexOf(" 6312\n") < recent.IndexOf(" 6311\n"), recent);
        Assert.Contains(" Pitch\n", r.Screen("hud.txt"));
        // The favourite saved from Recent keeps code and scene with an empty last field.
        Assert.Equal("6312|Beach|", File(r, "favorites.txt").Trim());
        Assert.Equal("", File(r, "recent.txt").Trim());
        var search = r.Screen("search.txt");
        Assert.Contains(" 6312   Beach\n", search);
        Assert.Contains(" Zed, Bob\n", search);
        Assert.Contains(" Saved\n", search);
        // Recent was cleared before the search, so 6311 is not in the results, while the saved
        // 6312 still is.
        Assert.DoesNotContain("6311", search);
    }

    [Fact]
    public void SettingsAreKeptAndReset()
    {
        // Every advanced setting changed on the Settings tab: General, Playback, Graphics, Free camera.
        var r = Host.Start("viewer", "", "300 click 440 151\n302 click 700 450\n304 click 834 556\n306 click 700 800\n308 click 700 880\n" +
            "310 click 200 370\n312 click 700 370\n314 click 700 450\n316 click 700 530\n318 click 700 610\n320 click 718 798\n" +
            "322 click 200 440\n324 click 475 406\n326 click 569 532\n328 click 700 620\n330 click 700 700\n" +
            "332 click 200 510\n334 click 983 396\n336 click 749 506\n338 click 700 590\n340 quit\n");
        // The first run only makes changes; the checks come from the restarts that reuse its
        // folder.
        Assert.Equal(0, r.Code);
        // Restart: the values are shown and the FPS counter is on; one more change saves what was loaded.
        r = Host.Start("viewer", "", "300 click 440 151\n305 click 200 510\n310 shot {dir}/kept.txt\n315 click 700 590\n320 quit\n", r.Dir);
        var kept = r.Screen("kept.txt");
        foreach (var s in new[] { " 6.5\n", " 21 m/s\n", " 60 FPS\n" }) Assert.Contains(s, kept);
        var prefs = File(r, "prefs.txt");
        foreach (var s in new[] { "quality\ti\t0", "fps\ti\t1", "vsync\ti\t0", "showfps\ti\t1", "inverty\ti\t0", "namesface\ti\t0", "smooth\ti\t0",
                                  "headmove_x\ti\t1", "3man_beta\ti\t1", "simple\ti\t1", "cleannames\ti\t1", "ballsounds\ti\t1" })
            Assert.Contains("adv_" + s + "\n", prefs);
        // Each float is the text after "adv_<key>\tf\t" up to the line end, e.g.
        // "adv_sens\tf\t6.5\n" gives 6.5. It is parsed with the invariant culture and allowed
        // ±0.05.
        foreach (var (k, v) in new[] { ("names", 2f), ("hide", 5f), ("sens", 6.5f), ("speed", 21f) })
            Assert.InRange(float.Parse(prefs.Split("adv_" + k + "\tf\t")[1].Split('\n')[0], System.Globalization.CultureInfo.InvariantCulture), v - 0.05f, v + 0.05f);
        // Reset to defaults.
        r = Host.Start("viewer", "", "300 click 440 151\n305 click 200 510\n310 click 214 929\n315 shot {dir}/reset.txt\n320 quit\n", r.Dir);
        var reset = r.Screen("reset.txt");
        // With the counter back off after the reset, no FPS text is shown anywhere on the screen.
        Assert.Contains(" 3.0\n", reset); Assert.Contains(" 12 m/s\n", reset); Assert.DoesNotContain("FPS", reset);
        Assert.Contains("adv_quality\ti\t3\n", File(r, "prefs.txt"));
        Assert.Contains("adv_ballsounds\ti\t0\n", File(r, "prefs.txt"));
    }

    [Fact]
    public void CreditsAddEditMoveRemoveKept()
    {
        // Add (its form: name, role, Save), move it up, remove Nilo, edit Theo's role.
        var r = Host.Start("viewer", "", "300 click 554 151\n305 click 184 560\n310 click 400 584\n" + Erase(311, 10) + "325 type Cy Rowe\n" +
            "330 click 400 642\n" + Erase(331, 4) + "340 type Tester\n345 click 596 752\n350 click 656 622\n355 click 730 564\n" +
            "360 click 670 316\n365 click 400 394\n" + Erase(366, 22) + "390 type Lead\n395 click 596 504\n400 quit\n");
        Assert.Equal(0, r.Code);
        // This run only opens the credits and takes a shot, so what it shows comes from
        // credits.json as saved by the first run.
        r = Host.Start("viewer", "", "300 click 554 151\n305 shot {dir}/credits.txt\n310 quit\n", r.Dir);
        var json = File(r, "credits.json");
        // Theo's edited entry is now first and the added entry is last, with an empty text field.
        Assert.StartsWith("[{\"name\":\"Theo Brandt\",\"role\":\"Lead\",", json);
        Assert.EndsWith(",{\"name\":\"Cy Rowe\",\"role\":\"Tester\",\"text\":\"\"}]", json);
        var screen = r.Screen("credits.txt");
        Assert.True(screen.IndexOf(" Lead\n") < screen.IndexOf(" Cy Rowe\n") && screen.Contains(" Tester\n"), screen);
        Assert.DoesNotContain("Nilo", screen);
        // Nilo's editor open, Theo moved down past it: the editor stays on Nilo, Theo's row stays as it is.
        var m = Host.Start("viewer", "", "300 click 554 151\n305 click 670 440\n310 click 690 374\n315 shot {dir}/m.txt\n320 quit\n");
        Assert.Contains(" Theo Brandt\n", m.Screen("m.txt"));
        // The text field still holding Nilo shows the editor did not follow the row that moved.
        Assert.Contains("textfield 116 320 638 32 Nilo\n", m.Screen("m.txt"));
    }

    [Fact]
    public void SmallViewsHelpCleanFpsSoundsBadgeNames()
    {
        // kick: true gives the ball a fast run from 3 s, which the ball sounds setting turned on
        // below can react to.
        Serve("6341", badge: 12, kick: true);   // the stand-in's badges.json renames built-in badge 12
        // Ball sounds and the FPS counter on, watch; help (H, Esc), clean view (C, Esc), the player list and Ann's info.
        var r = Host.Start("viewer", "", "300 click 440 151\n305 click 200 370\n310 click 700 610\n315 click 200 440\n320 click 700 700\n" +
            "325 click 122 151\n330 click 300 318\n331 type 6341\n332 key Return\n900 key H\n905 shot {dir}/help.txt\n910 key Escape\n" +
            "915 key C\n920 shot {dir}/clean.txt\n925 key Escape\n930 key P\n935 click 1868 194\n940 shot {dir}/info.txt\n941 quit\n");
        Assert.Equal(0, r.Code);
        // Out holds both stdout and stderr, so any exception trace printed during the run would
        // fail here.
        Assert.DoesNotContain("Exception", r.Out);
        Assert.Contains(" Controls\n", r.Screen("help.txt"));
        var clean = r.Screen("clean.txt");
        Assert.Contains("Clean view  ·  press C or Esc", clean);
        Assert.DoesNotContain(" RED\n", clean);
        var info = r.Screen("info.txt");
        Assert.Contains(" Renamed League | Cup\n", info);
        // The counter still shows on the info screen because it was turned on in Settings before
        // watching.
        Assert.Contains(" 60 FPS\n", info);
        Assert.DoesNotContain(" Controls\n", info);
    }
}
