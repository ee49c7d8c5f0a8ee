using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Jobs beside a replay that take their data from the services stand-in: custom arenas (V12) and the remote
// state with server control (V18); the version check (V17) below runs alone.
public class ServiceJobTests
{
    // a short match on the placeholder map, naming an arena
    internal static ReplayWriter Match(long arena)
    {
        var w = new ReplayWriter { Scene = "FoggyArena", Arena = arena };
        w.Balls.Add(("ball", ReplayWriter.Line(0, 1, 100, new Vector3(0, 0.2f, 0), new Vector3(0.1f, 0, 0))));
        w.Players.Add(new ReplayWriter.Pl { Rig = ReplayWriter.Line(0, 1, 100, new Vector3(-5, 1.6f, 0), new Vector3(0.05f, 0, 0)), Team = new[] { (0, 0.0) } });
        return w;
    }

    [Fact]
    public void V12ArenaPropsFromTheStandIn()
    {
        // arenas/1001.json in the stand-in's data: one object, prop 1 (maps/_props/1.glb in the placeholder data.pak)
        Host.Serve("6202", Match(1001));
        var r = Host.Start("viewer", "-code 6202", "600 quit\n");
        Assert.Equal(0, r.Code);
        Assert.Contains("[arena] 1001: 1 objects placed, 0 without a model, 1 meshes", r.Out);
        Assert.True(File.Exists(Path.Combine(r.Dir, "data", "arenas", "1001.json")));
    }

    [Fact]
    public void V18SealedControlFileAndUnsignedState()
    {
        Host.Serve("6203", Match(0));
        var dir = Host.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        var h = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(Host.Root, "stubs", "Services", "data", "board", "board.png"))));
        File.WriteAllBytes(Path.Combine(dir, "data", "vcf.dat"), Pak.SealCache(Encoding.UTF8.GetBytes(
            "{\"off\":[\"cam_free\"],\"banner\":\"Servers restart at noon\",\"kind\":\"warn\",\"maps\":{\"FoggyArena\":\"Fog Park\"},\"board\":{\"h\":\"" + h + "\"}}")));
        // the stand-in logs each request: the board fetch and the state polls of this run are read from it
        var log = Path.Combine(Environment.GetEnvironmentVariable("SERVICES_HOME") ?? "/tmp/services-standin", "log");
        long at = new FileInfo(log).Length;
        var r = Host.Start("viewer", "-pulse -code 6203", "900 shot {dir}/s.txt\n901 quit\n", dir);
        Assert.Equal(0, r.Code);
        var s = r.Screen("s.txt");
        Assert.Contains(" Servers restart at noon\n", s);
        Assert.Contains(" WARNING\n", s);
        Assert.Contains(" Broadcast\n", s);
        Assert.DoesNotContain(" Free\n", s);
        Assert.Contains("6203|Fog Park|", File.ReadAllText(Path.Combine(dir, "data", "recent.txt")));
        string served;
        using (var f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { f.Seek(at, SeekOrigin.Begin); served = new StreamReader(f).ReadToEnd(); }
        Assert.Contains("GET /api/v/board?k=v&h=" + h + " -> 200", served);
        // the open replay is polled once (not back to back); its unsigned answer keeps no state
        Assert.Single(Regex.Matches(served, @"GET /api/v/state\?v=1\.2\.18&c=6203 -> 503"));
        Assert.False(File.Exists(Path.Combine(dir, "data", "vst.dat")));
    }
}

// A newer versions.json in the store reaches every viewer run: this test runs in a collection of its own that
// xunit runs after the parallel ones, and the store's file is put back before it ends.
[CollectionDefinition("store versions", DisableParallelization = true)]
public class StoreVersions { }

[Collection("store versions")]
public class UpdateJobTests
{
    [Fact]
    public void V17VersionCheckDialogAndButton()
    {
        // the stand-in's own versions.json names this version: "Check for updates" says so for 5 s (300 frames)
        // once at least 0.6 s of real time has passed: a shot every 150 frames meets it
        var script = "300 click 1761 115\n";
        for (int i = 1; i <= 10; i++) script += (300 + 150 * i) + " shot {dir}/s" + i + ".txt\n";
        var r = Host.Start("viewer", "", script + "1900 quit\n");
        Assert.Equal(0, r.Code);
        Assert.Contains(Enumerable.Range(1, 10), i => r.Screen("s" + i + ".txt").Contains(" You're up to date (version 1.2.18)\n"));
        Assert.DoesNotContain(" Update available\n", r.Screen("s1.txt"));

        var file = Path.Combine(Host.Store, "versions.json");
        var kept = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            File.WriteAllText(file, "{\"version\":\"1.2.18\",\"latest\":\"1.2.19\"}");
            // the dialog at start; Not now; the button opens it again; Update now finds no updater and runs nothing
            r = Host.Start("viewer", "", "400 shot {dir}/a.txt\n410 click 972 668\n420 shot {dir}/b.txt\n430 click 1761 115\n" +
                "440 shot {dir}/c.txt\n450 click 1148 668\n460 shot {dir}/d.txt\n461 quit\n");
        }
        finally
        {
            if (kept != null) File.WriteAllBytes(file, kept); else File.Delete(file);
        }
        Assert.Equal(0, r.Code);
        Assert.Contains(" Version 1.2.19 of the Replay Viewer is out.", r.Screen("a.txt"));
        Assert.DoesNotContain(" Not now\n", r.Screen("b.txt"));
        Assert.Contains(" Update available\n", r.Screen("b.txt"));
        Assert.Contains(" Version 1.2.19 of the Replay Viewer is out.", r.Screen("c.txt"));
        Assert.Contains(" VRFS Updater.exe isn't in the viewer's folder", r.Screen("d.txt"));
    }
}
