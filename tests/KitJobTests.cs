using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using UnityEngine;

// Kits from the item site (V11) and the Studio looks (V19), through the example host. The Studio folder sits next to
// the data folder (stubs/Studio), so these run apart from the other tests.
[CollectionDefinition("Studio", DisableParallelization = true)]
public class StudioRuns { }

[Collection("Studio")]
public class KitJobTests
{
    static readonly string StudioDir = Path.Combine(Host.Root, "stubs", "Studio");

    // Kim wears a hat, shirt 1 (a jersey on the stand-in) and other unknown items; the ball is the item site's or the default.
    static ReplayWriter Kim(string ball, string hat)
    {
        Host.StoreFile("items/kit_ball/worn.obj", "v 0 0 0\nv 0.1 0 0\nv 0 0.1 0\nf 1 2 3\n");
        var w = new ReplayWriter();
        w.Balls.Add((ball, ReplayWriter.Line(0, 0.1, 600, new Vector3(0, 0.2f, 0), new Vector3(0.05f, 0, 0))));
        w.Players.Add(new ReplayWriter.Pl { Id = "21", Name = "Kim", Clothes = new Dictionary<string, string> { ["hat"] = hat, ["tshirt"] = "1" },
            Rig = ReplayWriter.Line(0, 0.1, 600, new Vector3(-5, 1.6f, 0), new Vector3(0.02f, 0, 0)), Team = new[] { (0, 0.0) } });
        return w;
    }

    static string Diag(Host.Run r) { foreach (var l in r.Out.Split('\n')) if (l.StartsWith("[diag] Kim:")) return l; return ""; }

    [Fact]
    public void KitsWithTheModKey()
    {
        Host.Serve("6101", Kim("kit_ball", "sample_hat"));
        var dir = Host.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        var settings = Path.Combine(dir, "data", "settings.txt");
        File.WriteAllText(settings, "modkey=bad-key\n");
        // a refused key: the items dialog (over the Settings tab) names the problem, the hat stays off
        var r = Host.Start("viewer", "-code 6101 -shot {dir}/s.txt -ui items,diag", null, dir);
        Assert.Contains("Last problem: the mod key was refused", r.Screen("s.txt"));
        Assert.StartsWith("[diag] Kim: def", Diag(r));
        // Settings tab: kits off, then the key in the items dialog
        var keys = new StringBuilder("300 click 440 151\n320 click 760 627\n340 click 760 707\n360 click 960 506\n");
        for (int i = 0; i < 7; i++) keys.Append(370 + i).Append(" key Backspace\n");
        r = Host.Start("viewer", "", keys + "380 type sample-mod-key\n390 shot {dir}/d.txt\n391 click 1173 707\n420 quit\n", dir);
        Assert.Equal("modkey=sample-mod-key\nitemcache=\nkits=0\nsite=https://matchstats.example\n", File.ReadAllText(settings));
        // the saved key fetches the hat and the shirt into the sealed cache
        r = Host.Start("viewer", "-code 6101 -shot {dir}/s.txt -ui diag", null, dir);
        Assert.StartsWith("[diag] Kim: hat=sample_hat", Diag(r));
        Assert.Equal("VRC2", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dir, "data", "itemcache", "sample_hat", "worn.obj")), 0, 4));
        Assert.True(File.Exists(Path.Combine(dir, "data", "itemcache", "jersey", "1.png")));
    }

    [Fact]
    public void StudioLooksForAPlayerAndTheBall()
    {
        Host.Serve("6102", Kim("def_ball_1", "def_hat_1"));
        var dir = Host.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "data", "settings.txt"), "modkey=sample-mod-key\n");
        Directory.CreateDirectory(StudioDir);
        File.WriteAllText(Path.Combine(StudioDir, "catalog.json"), "[[\"sample_hat\", \"Sample hat\", \"Hats\"], [\"kit_ball\", \"Kit ball\", \"Balls\"]]");
        try
        {
            // Studio: Kim > Hat > Choose item > Sample hat, tint Red; Match ball > Choose item > Kit ball, tint Black; Export
            var r = Host.Start("viewer", "-code 6102", "600 mouse 500 40\n630 click 330 42\n650 click 150 252\n660 click 332 167\n670 click 918 255\n"
                + "680 click 500 314\n700 click 579 526\n720 click 150 212\n730 click 918 255\n740 click 500 314\n760 click 507 526\n"
                + "780 click 767 881\n790 shot {dir}/s.txt\n800 quit\n", dir);
            Assert.Contains("Exported Kit ball", r.Screen("s.txt"));
            Assert.True(File.Exists(Path.Combine(StudioDir, "exports", "kit_ball", "model.obj")));
            var saved = File.ReadAllText(Path.Combine(StudioDir, "studio.json"));
            Assert.Contains("\"kim\": {\n    \"hat\": { \"item\": \"sample_hat\", \"tint\": [0.9, 0.15, 0.12] }", saved);
            Assert.Contains("\"#ball\": {\n    \"ball\": { \"item\": \"kit_ball\", \"tint\": [0.08, 0.08, 0.09] }", saved);
            // restart: Kim wears the Studio's hat
            r = Host.Start("viewer", "-code 6102 -shot {dir}/s.txt -ui diag", null, dir);
            Assert.StartsWith("[diag] Kim: hat=sample_hat", Diag(r));
        }
        finally { Directory.Delete(StudioDir, true); }
    }
}
