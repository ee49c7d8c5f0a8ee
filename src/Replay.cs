/*
 * Loads a recorded match from a byte array, gzip-compressed or not, and can chain several loaded
 * recordings into one timeline. Parse reads the sections in a fixed order: header, scores, ball
 * tracks, players, world-object events, clock, calibration tracks, and then the later sections
 * that end in touches. Every length goes through Count before anything is allocated for it. Ball
 * tracks are combined by Merge, and FindGoals derives goal events from the scores plus the net and
 * whistle times. Join shifts each later recording's times and appends its tracks with Cat, which
 * records cut indexes so Track sampling does not blend across a junction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// A recorded match: ball and player tracks, scores, clock and ball touches.
public class Replay
{
    public int ver;
    public string scene;
    public double start, end;    // match time
    public long arena;
    public Track ball;
    public string ballName = "def_ball_1";
    public List<ReplayPlayer> players = new List<ReplayPlayer>();
    public List<(int team, int score, double t)> scores
        = new List<(int, int, double)>();
    public List<(float val, double t)> clock
        = new List<(float, double)>();
    /// <summary>
    /// Set by FindGoals from the last score entry earlier than start + 1 s.
    /// </summary>
    public int baseA, baseB;       // score at start
    /// <summary>
    /// Filled only by Join: the shifted start of each recording after the first, so a replay from a
    /// single recording leaves it empty.
    /// </summary>
    public List<double> parts = new List<double>();
    // One per goal: time, each team's score after it, and whether team 1 scored.
    public List<(double t, int team1, int team0, bool team1Scored)>
        goalEvents = new List<(double, int, int, bool)>();

    public List<Touch> touches = new List<Touch>();
    public class Touch { public string pid; public int part; public Vector3 b, v; public float speed; public double t; }

    // Chain several recordings of the same game into one replay, each part
    // starting 3 s after the previous one ended.
    public static Replay Join(List<Replay> list)
    {
        // The list needs at least one recording, and a lone one is returned itself rather than a
        // copy.
        if (list.Count == 1) return list[0];
        var r = new Replay
        {
            ver = list[0].ver, scene = list[0].scene, arena = list[0].arena, ballName = list[0].ballName,
            start = list[0].start, end = list[0].end, ball = list[0].ball,
        };
        r.scores.AddRange(list[0].scores);
        r.clock.AddRange(list[0].clock);
        r.touches.AddRange(list[0].touches);
        r.goalEvents.AddRange(list[0].goalEvents);
        r.baseA = list[0].baseA; r.baseB = list[0].baseB;
        // share actor instances so later recordings extend the same body
        var byId = new Dictionary<string, ReplayPlayer>();
        // The first recording's player objects are added as they are, so the rig, limb and list
        // updates below also show in that recording's players after Join.
        foreach (var p in list[0].players) { r.players.Add(p); if (!string.IsNullOrEmpty(p.id)) byId[p.id] = p; }
        for (int i = 1; i < list.Count; i++)
        {
            var o = list[i];
            // Example: r.end = 100 and o.start = 5 give sh = 98, so o's time 5 becomes 103, three
            // seconds after the previous end.
            double sh = r.end + 3.0 - o.start;
            r.parts.Add(o.start + sh);
            // Cat marks the junction as a cut, so the ball is never interpolated across the gap
            // between recordings.
            r.ball = Cat(r.ball, o.ball, sh);
            foreach (var (a, s, t) in o.scores) r.scores.Add((a, s, t + sh));
            foreach (var e in o.goalEvents) r.goalEvents.Add((e.t + sh, e.team1, e.team0, e.team1Scored));
            foreach (var (v, t) in o.clock) r.clock.Add((v, t + sh));
            foreach (var e in o.touches) r.touches.Add(new Touch { pid = e.pid, part = e.part, b = e.b, v = e.v, speed = e.speed, t = e.t + sh });
            foreach (var p in o.players)
            {
                ReplayPlayer a;
                // A player without an id never matches, so each such entry becomes a separate
                // player.
                if (string.IsNullOrEmpty(p.id) || !byId.TryGetValue(p.id, out a))
                {
                    // Empty limb arrays let the length comparison below work, and a null a.rig,
                    // a.head or a.calib makes Cat just copy p's track, shifted, without a junction
                    // cut.
                    a = new ReplayPlayer { id = p.id, color = p.color, name = p.name, number = p.number, nick = p.nick, badge = p.badge, clothes = p.clothes,
                        legs = new Track[0], feet = new Track[0] };
                    r.players.Add(a);
                    if (!string.IsNullOrEmpty(p.id)) byId[p.id] = a;
                }
                a.rig = Cat(a.rig, p.rig, sh);
                a.head = Cat(a.head, p.head, sh);
                a.calib = Cat(a.calib, p.calib, sh);
                // Example: two legs so far and three in p give nl = 3, and legs[2] is Cat(null,
                // p.legs[2], sh).
                int nl = Math.Max(a.legs.Length, p.legs.Length);
                var legs = new Track[nl]; var feet = new Track[nl];
                for (int j = 0; j < nl; j++)
                {
                    legs[j] = Cat(j < a.legs.Length ? a.legs[j] : null, j < p.legs.Length ? p.legs[j] : null, sh);
                    feet[j] = Cat(j < a.feet.Length ? a.feet[j] : null, j < p.feet.Length ? p.feet[j] : null, sh);
                }
                a.legs = legs; a.feet = feet;
                // TeamAt and SpectAt stop at the first entry later than the asked time, so these
                // lists depend on staying in time order.
                foreach (var e in p.team) a.team.Add((e.team, e.t + sh));
                foreach (var e in p.spect) a.spect.Add((e.s, e.t + sh));
                foreach (var e in p.gloves) a.gloves.Add((e.l, e.t + sh));
            }
            // Advancing r.end makes the next recording start 3 s after this one.
            r.end = o.end + sh;
        }
        return r;
    }

    // Goal events from the score list. A score change counts when it is a step
    // of one, follows a net trigger within 3 s, or meets a whistle within 1 s;
    // a second mention within 6 s is the same goal.
    private void FindGoals(List<(string scene, double t, float val)> snd)
    {
        var net = snd.Where(s => s.scene == "StandardGoalNet").ToList();
        var whistles = snd.Where(s => s.scene == "whistleStartGoal").ToList();
        // Each score entry is read as two scores a and b with a time; pa and pb hold the previous
        // entry and start at 0-0.
        int pa = 0, pb = 0;
        var raw = new List<(double t, int a, int b, int by, float dx, bool plus1)>();
        foreach (var (a, b, t) in scores)
        {
            int qa = pa, qb = pb;
            // The previous score is updated before any skip below, so a baseline or ignored entry
            // still serves as the reference for the next one.
            pa = a; pb = b;
            if (t < start + 1) { baseA = a; baseB = b; continue; }
            if (t > end + 1) continue;
            // A 0-0 entry is never a goal.
            if (a == 0 && b == 0) continue;
            // Example: 2-1 followed by 3-1 is a step of one, with by = 0 because a rose; 2-1
            // followed by 4-1 is not.
            bool plus1 = (a == qa + 1 && b == qb) || (b == qb + 1 && a == qa);
            bool changed = a != qa || b != qb;
            // A net event counts from 0.3 s after the score time back to just under 3 s before it;
            // FindIndex takes the first match in list order.
            int ni = net.FindIndex(s => s.t <= t + 0.3 && t - s.t < 3.0);
            bool wh = whistles.Any(w => Math.Abs(w.t - t) < 1.0);
            if (!plus1 && ni < 0 && !(changed && wh)) continue;
            // The first accepted entry wins, and any later one within 6 s is dropped as the same
            // goal.
            if (raw.Any(g => Math.Abs(g.t - t) < 6)) continue;
            // by is -1 when the scorer is unknown, 0 when a rose and 1 when b rose; dx is the
            // matched net event's value, or 0 without one.
            raw.Add((t, a, b, !plus1 ? -1 : a > qa ? 0 : 1, ni >= 0 ? net[ni].val : 0f, plus1));
        }
        // Where the scorer is unknown, guess it from which net side the known
        // goals of each team used, falling back to the score.
        int ds = 0;
        // ds grows when goals by a have positive net values and goals by b have negative ones, and
        // shrinks in the opposite case.
        foreach (var g in raw) if (g.by >= 0 && g.dx != 0) ds += (g.by == 0 ? 1 : -1) * Math.Sign(g.dx);
        foreach (var g in raw)
        {
            bool team1;
            if (g.by >= 0) team1 = g.by == 0;
            else team1 = g.b == 0 || g.a != 0 && (ds != 0 && g.dx != 0
                ? Math.Sign(ds) == Math.Sign(g.dx) : g.a >= g.b);
            goalEvents.Add((g.t, g.a, g.b, team1));
        }
    }

    // Append track `b`, its clock shifted by `sh`, after track `a`. The
    // junction is marked as a cut so playback does not interpolate across it.
    private static Track Cat(Track a, Track b, double sh)
    {
        // With nothing to append, a is returned unchanged, or a new empty track without rotations
        // when a is null.
        if (b == null || b.Count == 0) return a ?? new Track { t = new double[0], p = new Vector3[0] };
        int na = a?.Count ?? 0, nb = b.Count;
        var c = new Track { t = new double[na + nb], p = new Vector3[na + nb] };
        // Rotations are kept only when b has them and a has them or is empty, so a rotated a
        // followed by an unrotated b loses its rotations.
        bool hasQ = (a?.q != null || na == 0) && b.q != null;
        if (hasQ) c.q = new Quaternion[na + nb];
        for (int i = 0; i < na; i++) { c.t[i] = a.t[i]; c.p[i] = a.p[i]; if (hasQ) c.q[i] = a.q != null ? a.q[i] : Quaternion.identity; }
        for (int i = 0; i < nb; i++) { c.t[na + i] = b.t[i] + sh; c.p[na + i] = b.p[i]; if (hasQ) c.q[na + i] = b.q[i]; }
        var cuts = new List<int>();
        if (a?.cuts != null) cuts.AddRange(a.cuts);
        // The cut is the index of b's first sample; Track.Sample holds the last sample of a
        // instead of blending into it.
        if (na > 0) cuts.Add(na);   // snap at the junction when the parts do not line up
        // b's own cuts are offset by na so they still point at the same samples.
        if (b.cuts != null) foreach (var k in b.cuts) cuts.Add(k + na);
        c.cuts = cuts.Count > 0 ? cuts.ToArray() : null;
        return c;
    }

    public static Replay Parse(byte[] gz)
    {
        System.IO.Stream s = new System.IO.MemoryStream(gz);
        // 0x1f 0x8b is the gzip header, so the data is decompressed on the fly; otherwise it is
        // read as is.
        if (gz.Length > 2 && gz[0] == 0x1f && gz[1] == 0x8b)
            s = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress);
        using (var r = new System.IO.BinaryReader(new System.IO.BufferedStream(s, 1 << 20)))
        {
            var rep = new Replay();
            rep.ver = r.ReadInt32();
            // Read only to advance past it.
            r.ReadInt32();
            // Versions 5 to 40 are accepted, and anything else aborts the load.
            if (rep.ver < 5 || rep.ver > 40) throw new Exception($"Unsupported replay version {rep.ver}");
            rep.scene = r.ReadString();
            r.ReadInt32();
            rep.arena = r.ReadInt64();
            rep.start = r.ReadDouble();
            rep.end = r.ReadDouble();
            int n = Count(r);
            for (int i = 0; i < n; i++)
                rep.scores.Add((r.ReadInt32(), r.ReadInt32(), r.ReadDouble()));
            // ball: name from the longest track, motion merged from all of them
            var balls = new List<Track>();
            var bnames = new List<string>();
            n = Count(r);
            for (int i = 0; i < n; i++) { bnames.Add(r.ReadString()); balls.Add(ReadTransforms(r)); }
            int bi = -1;
            // Strict > keeps the earliest of equally long tracks.
            for (int i = 0; i < balls.Count; i++) if (bi < 0 || balls[i].Count > balls[bi].Count) bi = i;
            if (bi >= 0 && !string.IsNullOrEmpty(bnames[bi])) rep.ballName = bnames[bi];
            rep.ball = Merge(balls);
            n = Count(r);
            for (int i = 0; i < n; i++)
            {
                var pl = new ReplayPlayer { id = r.ReadString(), color = r.ReadString(), name = r.ReadString(), number = r.ReadString() };
                pl.badge = r.ReadInt32();
                // Skips 8 bytes per entry of a counted block.
                Skip(r, 8L * Count(r));
                pl.nick = r.ReadString();
                r.ReadInt32();
                // Ten strings are read in this fixed order, so the list must match the file
                // layout.
                foreach (var c in new[]{ "ball", "boots", "glove", "hat", "glass", "mouth", "tshirt", "uniform", "tracker", "shinpads" })
                    pl.clothes[c] = r.ReadString();
                int m = Count(r);
                // The rig track has positions and times only, so sampling it gives the identity
                // rotation.
                pl.rig = new Track { t = new double[m], p = new Vector3[m] };
                for (int j = 0; j < m; j++)
                {
                    float x = r.ReadSingle(); float y = r.ReadSingle(); float z = r.ReadSingle();
                    pl.rig.p[j] = new Vector3(x, y, z);
                    pl.rig.t[j] = r.ReadDouble();
                }
                pl.head = ReadTransforms(r);
                int na = Count(r);
                pl.legs = new Track[na]; pl.feet = new Track[na];
                for (int j = 0; j < na; j++)
                {
                    pl.legs[j] = ReadTransforms(r);
                    int fn = Count(r);
                    // Foot tracks store rotations only, and their positions stay zero vectors.
                    var f = new Track { t = new double[fn], p = new Vector3[fn], q = new Quaternion[fn] };
                    for (int j2 = 0; j2 < fn; j2++)
                    {
                        f.q[j2] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        f.t[j2] = r.ReadDouble();
                    }
                    pl.feet[j] = f;
                }
                m = Count(r);
                for (int j = 0; j < m; j++) pl.gloves.Add((r.ReadBoolean(), r.ReadDouble()));
                m = Count(r);
                for (int j = 0; j < m; j++) pl.spect.Add((r.ReadBoolean(), r.ReadDouble()));
                m = Count(r);
                for (int j = 0; j < m; j++) pl.team.Add((r.ReadInt32(), r.ReadDouble()));
                rep.players.Add(pl);
            }
            // world-object events: keep goal-net and whistle times
            var snd = new List<(string, double, float)>();
            n = Count(r);
            for (int i = 0; i < n; i++)
            {
                string scene = r.ReadString();
                // Fixed 28-byte records: the time is the double at offset 20 and val is the float
                // at offset 4, which FindGoals compares by sign.
                var w = r.ReadBytes(28);
                if (scene == "StandardGoalNet" || scene == "whistleStartGoal")
                    snd.Add((scene, BitConverter.ToDouble(w, 20), BitConverter.ToSingle(w, 4)));
            }
            // Placed here because it needs scores, start and end, which are already read.
            rep.FindGoals(snd);
            n = Count(r);
            rep.clock = new List<(float, double)>(n);
            for (int i = 0; i < n; i++) rep.clock.Add((r.ReadSingle(), r.ReadDouble()));
            n = Count(r);
            for (int i = 0; i < n; i++)
            {
                string pid = r.ReadString();
                var ct = ReadTransforms(r);
                // Every player with this id gets the track, and a later non-empty entry for the
                // same id replaces an earlier one.
                foreach (var pl in rep.players) if (pl.id == pid) { if (ct.Count > 0) pl.calib = ct; }
            }
            // If anything in these sections fails, touches is cleared and the replay is still
            // returned.
            try
            {
                n = Count(r);
                for (int i = 0; i < n; i++) { r.ReadString(); r.ReadBytes(36); }
                n = Count(r);
                for (int i = 0; i < n; i++) { r.ReadString(); r.ReadBytes(8); }
                n = Count(r);
                for (int i = 0; i < n; i++)
                {
                    r.ReadString();
                    string pid = r.ReadString();
                    // 52-byte record: an int at 0, two vectors at 16 and 28, speed at 40 and time
                    // at 44; bytes 4 to 15 are not used.
                    var d = r.ReadBytes(52);
                    rep.touches.Add(new Touch { pid = pid, part = BitConverter.ToInt32(d, 0),
                        b = new Vector3(BitConverter.ToSingle(d, 16), BitConverter.ToSingle(d, 20), BitConverter.ToSingle(d, 24)),
                        v = new Vector3(BitConverter.ToSingle(d, 28), BitConverter.ToSingle(d, 32), BitConverter.ToSingle(d, 36)),
                        speed = BitConverter.ToSingle(d, 40), t = BitConverter.ToDouble(d, 44) });
                }
                // Sorted because the records are not read in time order, while later use works by
                // time.
                rep.touches.Sort((x, y) => x.t.CompareTo(y.t));
            }
            catch (Exception e) { Debug.Log("[touches] not read: " + e.Message); rep.touches.Clear(); }
            return rep;
        }
    }

    // Reject lengths no real replay has, before allocating for them.
    private static int Count(System.IO.BinaryReader r)
    {
        int n = r.ReadInt32();
        // Negative or very large counts (more than 5,000,000) mean the data is not a replay and
        // end the parse early.
        if (n < 0 || n > 5000000) throw new Exception("This does not look like a VRFS replay file");
        return n;
    }

    // Read a block in chunks while discarding it, rather than through one big
    // allocation straight off a length field.
    private static void Skip(System.IO.BinaryReader r, long bytes)
    {
        // Example: 8 * 3 entries give a single 24-byte chunk. ReadBytes returns fewer bytes at the
        // end of the stream, but bytes still drops by c, so the loop ends.
        while (bytes > 0) { int c = (int)Math.Min(bytes, 1 << 20); r.ReadBytes(c); bytes -= c; }
    }

    /// <summary>
    /// Each sample is three floats of position, four of rotation in x, y, z, w order, then a double
    /// time.
    /// </summary>
    private static Track ReadTransforms(System.IO.BinaryReader r)
    {
        int n = Count(r);
        var tr = new Track { t = new double[n], p = new Vector3[n], q = new Quaternion[n] };
        for (int i = 0; i < n; i++)
        {
            tr.p[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            tr.q[i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            tr.t[i] = r.ReadDouble();
        }
        return tr;
    }

    // Combine several ball tracks: longest first, keep those whose time spans
    // do not overlap an already kept one, and interleave their samples by time.
    private static Track Merge(List<Track> ts)
    {
        // empty tracks carry nothing to play back
        ts.RemoveAll(t => t.Count == 0);
        // Longest first, so where spans overlap the longer track is kept.
        ts.Sort((a, b) => b.Count.CompareTo(a.Count));
        var covers = new List<(double a, double b)>();
        var used = new List<Track>();
        foreach (var t in ts)
        {
            // The span is taken from the first and last times, which assumes each track is in time
            // order.
            double a = t.t[0], b = t.t[t.Count - 1];
            // Example: with [0, 50] kept, [40, 60] overlaps and is dropped, while [60, 80] only
            // touches at 60 and is kept.
            if (!covers.Exists(u => a < u.b && b > u.a)) { covers.Add((a, b)); used.Add(t); }
        }
        var rows = new List<(double, Vector3, Quaternion)>();
        foreach (var t in used)
            for (int i = 0; i < t.Count; i++)
                rows.Add((t.t[i], t.p[i], t.q[i]));
        // After sorting, the rows of the kept tracks form one time-ordered track without cuts.
        rows.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        var m = new Track { t = new double[rows.Count], p = new Vector3[rows.Count], q = new Quaternion[rows.Count] };
        for (int i = 0; i < rows.Count; i++) { m.t[i] = rows[i].Item1; m.p[i] = rows[i].Item2; m.q[i] = rows[i].Item3; }
        return m;
    }
}
