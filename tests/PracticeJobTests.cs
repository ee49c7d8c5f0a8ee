/*
 * Runs the practice program with input scripts and flags, then checks shot screens, prefs.txt, the
 * exit code and the item cache. Keyed prepares a folder whose settings carry the mod key, for
 * tests that download items; Prefs reads a finished run's prefs file. P6 starts twice on one
 * folder so the second run reads what the first saved, and P8 covers the flag-only path with no
 * input script.
 */
using System.IO;
using Xunit;

// The practice game's jobs P3-P8, run from the example host on the placeholder map (FoggyArena, goals at x = -100 and 100).
public class PracticeJobTests
{
    // a fresh folder whose settings hold the stand-in's mod key, so items download
    static string Keyed()
    {
        var d = Host.NewDir();
        Directory.CreateDirectory(Path.Combine(d, "data"));
        // The data folder must exist before the settings file can be written into it.
        File.WriteAllText(Path.Combine(d, "data", "settings.txt"), "modkey=sample-mod-key\n");
        return d;
    }

    /// <summary>
    /// Unlike a missing-file check that returns "", this throws if the run saved no prefs.
    /// </summary>
    static string Prefs(Host.Run r) => File.ReadAllText(Path.Combine(r.Dir, "data", "prefs.txt"));

    [Fact]
    public void P3SprintKickScoreKeeperView()
    {
        // chip charge, sprint 77 m toward the far goal, R, a full kick: the goal counts with its banner; then G and V
        var r = Host.Start("practice", "-map FoggyArena",
            "1 mouse 960 540\n10 hold W 640\n10 hold LeftShift 640\n20 hold Mouse1 20\n30 shot {dir}/chip.txt\n660 key R\n" +
            "670 hold Mouse0 50\n700 shot {dir}/power.txt\n800 shot {dir}/goal.txt\n810 key G\n812 key V\n820 shot {dir}/kv.txt\n821 quit\n");
        Assert.Equal(0, r.Code);
        Assert.Contains(" CHIP\n", r.Screen("chip.txt"));
        Assert.Contains(" POWER\n", r.Screen("power.txt"));
        Assert.Contains("Goals  <b>1</b>", r.Screen("goal.txt"));
        Assert.Contains("GOAL!", r.Screen("goal.txt"));
        Assert.Contains("KEEPER", r.Screen("kv.txt"));
        Assert.DoesNotContain("texture 956 536 8 8", r.Screen("kv.txt"));   // the crosshair: first person only
    }

    [Fact]
    public void P4StoreSearchWear()
    {
        // The folder is the fourth argument, so the run starts with the key already set.
        var r = Host.Start("practice", "",
            "10 click 1000 300\n30 click 185 391\n40 click 665 264\n45 type zz\n50 shot {dir}/none.txt\n60 key Backspace\n" +
            "61 key Backspace\n62 type plain\n70 click 600 377\n1200 shot {dir}/store.txt\n1201 quit\n", Keyed());
        Assert.Equal(0, r.Code);
        // After typing "zz", the count reads 0 hats.
        Assert.Contains(" 0 hats\n", r.Screen("none.txt"));
        Assert.Contains(" Wearing: Plain Hat\n", r.Screen("store.txt"));
        // Prefs lines are key, type letter and value, separated by tabs.
        Assert.Contains("eq_hat\ts\that_plain\n", Prefs(r));
        Assert.True(File.Exists(Path.Combine(r.Dir, "data", "itemcache", "hat_plain", "worn.obj")));
    }

    [Fact]
    public void P5NameNumberShirtChangeRemove()
    {
        // My equipment: name "Ann", number 7, the red shirt, remove the hat, change the boots in the store, back
        var r = Host.Start("practice", "-wear hat=hat_plain",
            "10 click 220 422\n20 click 370 252\n21 key Backspace\n22 key Backspace\n23 key Backspace\n24 key Backspace\n" +
            "25 key Backspace\n26 key Backspace\n27 type Ann\n30 click 715 252\n31 key Backspace\n32 key Backspace\n33 type 7\n" +
            "40 click 291 315\n50 click 960 530\n60 click 835 398\n70 click 600 377\n80 click 200 898\n90 shot {dir}/main.txt\n91 quit\n");
        Assert.Equal(0, r.Code);
        var main = r.Screen("main.txt");
        Assert.Contains(" 7\n", main);
        Assert.Contains(" Ann\n", main);
        Assert.Contains(" 1 item equipped\n", main);
        var prefs = Prefs(r);
        // After the hat is removed, eq_hat is kept with an empty value.
        foreach (var kv in new[] { "name\ts\tAnn", "num\ts\t7", "shirt\ti\t1", "eq_hat\ts\t", "eq_boots\ts\tboots_plain" })
            Assert.Contains(kv + "\n", prefs);
    }

    [Fact]
    public void P6SettingsKeptAfterRestart()
    {
        var r = Host.Start("practice", "",
            "10 click 220 502\n20 click 720 264\n30 click 720 328\n40 click 1130 390\n50 click 1130 454\n60 click 1130 518\n65 click 1130 582\n70 quit\n");
        Assert.Equal(0, r.Code);
        // -screen Settings opens that screen directly on the first run's folder, so the shot shows
        // the saved values.
        var again = Host.Start("practice", "-screen Settings", "20 shot {dir}/settings.txt\n21 quit\n", r.Dir);
        var s = again.Screen("settings.txt");
        foreach (var line in new[] { "slider 390 254 660 20 3.15", "slider 390 318 660 20 80", "label 1050 368 160 44 ON",
            "label 1050 432 160 44 OFF", "label 1050 496 160 44 ON", "label 1790 8 120 24 0 fps" })
            Assert.Contains(line + "\n", s);
    }

    [Fact]
    public void P7PauseResumeBallViewMenu()
    {
        var r = Host.Start("practice", "-map FoggyArena",
            "1 mouse 960 540\n10 key Escape\n20 shot {dir}/p0.txt\n30 click 960 437\n40 shot {dir}/p1.txt\n50 key Escape\n" +
            "60 click 960 513\n70 key Escape\n80 click 960 589\n90 shot {dir}/p2.txt\n100 click 960 665\n110 shot {dir}/p3.txt\n111 quit\n");
        Assert.Equal(0, r.Code);
        Assert.Contains(" PAUSED\n", r.Screen("p0.txt"));
        Assert.DoesNotContain("PAUSED", r.Screen("p1.txt"));
        Assert.Contains(" First person (V)\n", r.Screen("p2.txt"));
        Assert.Contains(" My equipment\n", r.Screen("p3.txt"));
    }

    [Fact]
    public void P8HeadlessFlags()
    {
        // With no input script, the flags alone drive the run, and Keyed lets -wear download the
        // hat.
        var r = Host.Start("practice", "-map FoggyArena -shot {dir}/shot.txt -testgoal -wear hat=hat_plain -tp -keeper", null, Keyed());
        Assert.Equal(0, r.Code);
        Assert.Contains("testgoal: goals=1", r.Out);
        Assert.Contains("KEEPER", r.Screen("shot.txt"));
        Assert.DoesNotContain("texture 956 536 8 8", r.Screen("shot.txt"));
        Assert.True(File.Exists(Path.Combine(r.Dir, "data", "itemcache", "hat_plain", "worn.obj")));
        // No folder is passed, so this run uses a new one.
        var store = Host.Start("practice", "-screen Store -shot {dir}/store.txt");
        Assert.Contains(" EQUIPMENT STORE\n", store.Screen("store.txt"));
    }
}
