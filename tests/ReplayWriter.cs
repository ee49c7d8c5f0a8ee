/*
 * Serializes a test replay with a UTF-8 BinaryWriter, so each string carries BinaryWriter's length
 * prefix, and Bytes can optionally gzip the result. The public fields start out as a small replay
 * that tests override; Line builds evenly spaced tracks, and Tr writes a track as a count followed
 * by samples. Blocks the tests never inspect are filled with zero bytes or constants of the right
 * length.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

// Writes a replay file field by field in the order Replay.Parse reads it.
public class ReplayWriter
{
    public class Pl
    {
        public string Id = "p1", Name = "Ann", Number = "7", Nick = "ann";
        public int Badge = 3;
        public (Vector3 p, double t)[] Rig = { };
        public (int team, double t)[] Team = { };
        public Dictionary<string, string> Clothes = new Dictionary<string, string>();   // slot -> item key; others "<slot>_1"
    }
    public int Ver = 10;
    public string Scene = "Pitch";
    public long Arena = 42;
    public double Start = 0, End = 100;
    public List<(int a, int b, double t)> Scores = new List<(int, int, double)>();
    public List<(string name, (Vector3 p, double t)[] s)> Balls = new List<(string, (Vector3, double)[])>();
    public List<Pl> Players = new List<Pl>();
    public List<(string scene, double t, float val)> Events = new List<(string, double, float)>();
    public List<(float v, double t)> Clock = new List<(float, double)>();
    public List<(string pid, (Vector3 p, double t)[] s)> Calib = new List<(string, (Vector3, double)[])>();
    public List<(string pid, Vector3 b, double t)> Touches = new List<(string, Vector3, double)>();

    /// <summary>
    /// Sample i is (from + step * i, t0 + dt * i); Line(10, 1, 3, zero, right) gives x 0, 1, 2 at
    /// 10, 11, 12 s.
    /// </summary>
    public static (Vector3, double)[] Line(double t0, double dt, int n, Vector3 from, Vector3 step)
    {
        var s = new (Vector3, double)[n];
        for (int i = 0; i < n; i++) s[i] = (from + step * i, t0 + dt * i);
        return s;
    }

    static void Tr(BinaryWriter w, (Vector3 p, double t)[] s)
    {
        w.Write(s.Length);
        // Each sample takes 36 bytes: three position floats, rotation floats 0, 0, 0, 1, and the
        // time as a double.
        foreach (var (p, t) in s) { w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); w.Write(t); }
    }

    public byte[] Bytes(bool gzip = false)
    {
        var ms = new MemoryStream();
        // leaveOpen true keeps ms usable after disposing the writer, which flushes it.
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
        {
            // With the default scene, 4 + 4 + (1 + 5) + 4 + 8 + 8 + 8 bytes come before the score
            // count, the offset 42 that RejectsNegativeCount patches.
            w.Write(Ver); w.Write(0); w.Write(Scene); w.Write(0); w.Write(Arena); w.Write(Start); w.Write(End);
            w.Write(Scores.Count);
            foreach (var (a, b, t) in Scores) { w.Write(a); w.Write(b); w.Write(t); }
            w.Write(Balls.Count);
            foreach (var (name, s) in Balls) { w.Write(name); Tr(w, s); }
            w.Write(Players.Count);
            foreach (var p in Players)
            {
                w.Write(p.Id); w.Write("red"); w.Write(p.Name); w.Write(p.Number); w.Write(p.Badge);
                w.Write(2); w.Write(new byte[16]);        // counted block of 8-byte entries, skipped
                w.Write(p.Nick); w.Write(0);
                foreach (var c in new[] { "ball", "boots", "glove", "hat", "glass", "mouth", "tshirt", "uniform", "tracker", "shinpads" }) w.Write(p.Clothes.TryGetValue(c, out var k) ? k : c + "_1");
                w.Write(p.Rig.Length);
                // These rig samples hold only a position and a time, 20 bytes each, and no
                // rotation, which is why the parsed rig's q is null.
                foreach (var (v, t) in p.Rig) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(t); }
                Tr(w, p.Rig);                              // head
                w.Write(1); Tr(w, p.Rig);                  // one leg with one foot sample
                w.Write(1); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); w.Write(0.0);
                w.Write(1); w.Write(true); w.Write(1.0);   // gloves
                w.Write(1); w.Write(false); w.Write(1.0);  // spect
                w.Write(p.Team.Length);
                foreach (var (tm, t) in p.Team) { w.Write(tm); w.Write(t); }
            }
            w.Write(Events.Count);
            foreach (var (sc, t, val) in Events)
            {
                var b = new byte[28];
                // Each 28-byte event record holds the value as a float at offset 4 and the time as
                // a double at offset 20; every other byte stays zero.
                System.BitConverter.GetBytes(val).CopyTo(b, 4); System.BitConverter.GetBytes(t).CopyTo(b, 20);
                w.Write(sc); w.Write(b);
            }
            w.Write(Clock.Count);
            foreach (var (v, t) in Clock) { w.Write(v); w.Write(t); }
            w.Write(Calib.Count);
            foreach (var (pid, s) in Calib) { w.Write(pid); Tr(w, s); }
            // Two single-entry blocks, named "x" and "y", holding 36 and 8 zero bytes.
            w.Write(1); w.Write("x"); w.Write(new byte[36]);
            w.Write(1); w.Write("y"); w.Write(new byte[8]);
            w.Write(Touches.Count);
            foreach (var (pid, bp, t) in Touches)
            {
                var d = new byte[52];
                // The 52-byte touch record holds int 1 at 0, the ball position floats at 16, 20
                // and 24, float 5 at 40, and the time double at 44, which fills it to the end; the
                // tag "kick" and the player id are written before it.
                System.BitConverter.GetBytes(1).CopyTo(d, 0);
                System.BitConverter.GetBytes(bp.x).CopyTo(d, 16); System.BitConverter.GetBytes(bp.y).CopyTo(d, 20); System.BitConverter.GetBytes(bp.z).CopyTo(d, 24);
                System.BitConverter.GetBytes(5f).CopyTo(d, 40); System.BitConverter.GetBytes(t).CopyTo(d, 44);
                w.Write("kick"); w.Write(pid); w.Write(d);
            }
        }
        if (!gzip) return ms.ToArray();
        var z = new MemoryStream();
        // Disposing the GZipStream writes its trailer before z.ToArray, and a closed MemoryStream
        // still returns its contents.
        using (var g = new GZipStream(z, CompressionLevel.Fastest)) g.Write(ms.ToArray());
        return z.ToArray();
    }
}
