/*
 * Each test writes replay bytes with ReplayWriter and checks what Replay.Parse or Replay.Join
 * makes of them: ReplayParseTests cover field decoding, version and count checks and a cut-off
 * tail; GoalTests cover how score rows, net hits and whistles become goalEvents; JoinTests cover
 * laying several parts on one timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class ReplayParseTests
{
    static ReplayWriter Sample()
    {
        var w = new ReplayWriter { Ver = 12, Start = 10, End = 90 };
        w.Scores.Add((0, 0, 10.2));
        // longest track names the ball; a shorter one overlapping it is dropped, a later one is kept
        w.Balls.Add(("short", ReplayWriter.Line(12, 1, 3, Vector3.zero, Vector3.up)));
        w.Balls.Add(("match_ball", ReplayWriter.Line(10, 1, 5, Vector3.zero, Vector3.right)));
        w.Balls.Add(("late", ReplayWriter.Line(50, 1, 2, Vector3.one, Vector3.zero)));
        w.Players.Add(new ReplayWriter.Pl { Rig = ReplayWriter.Line(10, 1, 2, Vector3.zero, Vector3.forward), Team = new[] { (0, 10.0), (1, 40.0) } });
        w.Players.Add(new ReplayWriter.Pl { Id = "p2", Name = "Bo", Number = "9" });
        w.Clock.Add((0f, 10)); w.Clock.Add((60f, 70));
        w.Calib.Add(("p2", ReplayWriter.Line(10, 1, 2, Vector3.up, Vector3.zero)));
        w.Touches.Add(("p2", new Vector3(1, 2, 3), 30)); w.Touches.Add(("p1", Vector3.zero, 20));
        return w;
    }

    [Theory, InlineData(false), InlineData(true)]
    public void ParsesEveryField(bool gzip)
    {
        // Each case runs raw and gzip-compressed, so Parse must accept both forms of the same
        // bytes.
        var r = Replay.Parse(Sample().Bytes(gzip));
        Assert.Equal((12, "Pitch", 42L, 10.0, 90.0), (r.ver, r.scene, r.arena, r.start, r.end));
        Assert.Equal("match_ball", r.ballName);
        // match_ball's samples 10..14 stay, short's 12..14 overlap them and are dropped, and
        // late's 50 and 51 follow.
        Assert.Equal(new[] { 10.0, 11, 12, 13, 14, 50, 51 }, r.ball.t);
        Assert.Equal(2, r.players.Count);
        var p = r.players[0];
        Assert.Equal(("p1", "Ann", "7", "ann", 3), (p.id, p.name, p.number, p.nick, p.badge));
        Assert.Equal("boots_1", p.clothes["boots"]);
        // Index 1 of Line(10, 1, 2, zero, forward) is zero + forward * 1 = (0, 0, 1); the writer
        // stores the rig without rotations, so q is null.
        Assert.Equal(new Vector3(0, 0, 1), p.rig.p[1]);
        Assert.Null(p.rig.q);
        Assert.Equal(1, p.TeamAt(50));
        Assert.Single(p.feet[0].q);
        Assert.Null(p.calib);
        Assert.Equal(2, r.players[1].calib.Count);
        Assert.Equal(new[] { 60f }, r.clock.Skip(1).Select(c => c.val));
        // Touches were written p2 at 30 s, then p1 at 20 s; after parsing they are in time order.
        Assert.Equal(new[] { "p1", "p2" }, r.touches.Select(t => t.pid));
        Assert.Equal(new Vector3(1, 2, 3), r.touches[1].b);
        Assert.Equal((0, 0), (r.baseA, r.baseB));
    }

    [Theory, InlineData(4), InlineData(41)]
    public void RejectsVersionOutOfRange(int ver)
    {
        var e = Assert.Throws<Exception>(() => Replay.Parse(new ReplayWriter { Ver = ver }.Bytes()));
        Assert.Contains("version", e.Message);
    }

    [Fact]
    public void RejectsNegativeCount()
    {
        var b = new ReplayWriter().Bytes();
        // Offset 42 skips the version (4), a zero int (4), "Pitch" as a length-prefixed string (1
        // + 5), another zero int (4), the arena (8), start (8) and end (8), landing on the score
        // count.
        BitConverter.GetBytes(-1).CopyTo(b, 4 + 4 + 6 + 4 + 8 + 8 + 8);   // the score count
        Assert.Throws<Exception>(() => Replay.Parse(b));
    }

    [Fact]
    public void TruncatedTouchesAreDroppedButReplayKept()
    {
        var b = Sample().Bytes();
        // Dropping the last 10 bytes cuts into the second 52-byte touch record; the touch list is
        // lost but everything read before it is kept.
        var r = Replay.Parse(b.Take(b.Length - 10).ToArray());
        Assert.Empty(r.touches);
        Assert.Equal(2, r.players.Count);
    }
}

public class GoalTests
{
    static Replay Goals(params (int a, int b, double t)[] scores) => Goals(scores, new (string, double, float)[0]);
    static Replay Goals((int a, int b, double t)[] scores, (string, double, float)[] events)
    {
        var w = new ReplayWriter();
        w.Scores.AddRange(scores); w.Events.AddRange(events);
        return Replay.Parse(w.Bytes());
    }

    [Fact]
    public void StepOfOneIsAGoalForTheSideThatRose()
    {
        // Steps at 10 s (side one) and 20 s (side two) count; the repeat at 30 s changes nothing,
        // and the step at 150 s, past the writer's default end of 100 s, yields no goal.
        var r = Goals((0, 0, 0), (1, 0, 10), (1, 1, 20), (1, 1, 30), (2, 1, 150));
        Assert.Equal(new[] { (10.0, 1, 0, true), (20.0, 1, 1, false) }, r.goalEvents);
    }

    [Fact]
    public void JumpNeedsNetOrWhistle()
    {
        // Each jump of two, at 10, 30 and 50 s, has a net hit or whistle near it (8.0, 30.5,
        // 50.2); in the second case the events at 6.5, 10.4 and 11.5 leave its one jump
        // unconfirmed.
        var r = Goals(new[] { (0, 0, 0.0), (2, 0, 10.0), (4, 0, 30.0), (6, 0, 50.0) },
            new[] { ("StandardGoalNet", 8.0, 1f), ("whistleStartGoal", 30.5, 0f), ("StandardGoalNet", 50.2, 1f) });
        Assert.Equal(new[] { 10.0, 30.0, 50.0 }, r.goalEvents.Select(g => g.t));
        r = Goals(new[] { (0, 0, 0.0), (2, 0, 10.0) }, new[] { ("StandardGoalNet", 6.5, 1f), ("StandardGoalNet", 10.4, 1f), ("whistleStartGoal", 11.5, 0f) });
        Assert.Empty(r.goalEvents);
    }

    [Fact]
    public void NetSideVotesForTheScorerOfAJump()
    {
        // goals 1 and 2 put the first side's net at dx > 0; the jump's net at dx < 0 belongs to the second side
        var r = Goals(new[] { (0, 0, 0.0), (1, 0, 10.0), (1, 1, 20.0), (3, 2, 30.0) },
            new[] { ("StandardGoalNet", 9.0, 2f), ("StandardGoalNet", 19.0, -2f), ("StandardGoalNet", 29.5, -2f) });
        Assert.Equal(new[] { true, false, false }, r.goalEvents.Select(g => g.team1Scored));
    }

    [Fact]
    public void SecondMentionWithinSixSecondsIsTheSameGoal()
    {
        // The drop to 0-0 at 11 s and the return to 1-0 at 15.9 s, within six seconds of the 10 s
        // goal, add nothing; the 1-1 at 16.1 s is a new goal.
        var r = Goals((0, 0, 0), (1, 0, 10), (0, 0, 11), (1, 0, 15.9), (1, 1, 16.1));
        Assert.Equal(new[] { 10.0, 16.1 }, r.goalEvents.Select(g => g.t));
    }

    [Fact]
    public void ScoreInFirstSecondIsTheStartingScore()
    {
        var r = Goals((2, 3, 0.9), (3, 3, 10));
        Assert.Equal((2, 3), (r.baseA, r.baseB));
        Assert.Equal(new[] { (10.0, 3, 3, true) }, r.goalEvents);
    }
}

public class JoinTests
{
    static Replay Part(double start, double end, string ball, params string[] ids)
    {
        var w = new ReplayWriter { Start = start, End = end };
        w.Scores.Add((0, 0, start)); w.Scores.Add((1, 0, start + 5));
        w.Balls.Add((ball, ReplayWriter.Line(start, 1, 3, Vector3.zero, Vector3.right)));
        foreach (var id in ids) w.Players.Add(new ReplayWriter.Pl { Id = id, Rig = ReplayWriter.Line(start, 1, 2, Vector3.zero, Vector3.up) });
        w.Clock.Add((0f, start)); w.Touches.Add(("a", Vector3.zero, start + 1));
        return Replay.Parse(w.Bytes());
    }

    [Fact]
    public void ShiftsEachPartThreeSecondsAfterThePrevious()
    {
        var a = Part(0, 100, "b1", "a", "", "x");
        var r = Replay.Join(new List<Replay> { a, Part(20, 80, "b2", "a", ""), Part(0, 10, "b3") });
        // Part two starts 3 s after part one's end of 100, at 103, so its times shift by 103 - 20
        // = 83 and it ends at 163; part three starts at 166 and ends at 176, so goals at start + 5
        // land at 5, 108 and 171.
        Assert.Equal(new[] { 103.0, 166.0 }, r.parts);
        Assert.Equal(176.0, r.end);
        Assert.Equal("b1", r.ballName);
        Assert.Equal(new[] { 5.0, 108, 171 }, r.goalEvents.Select(g => g.t));
        Assert.Equal(new[] { 0.0, 83 + 20, 166 }, r.scores.Where(s => s.team == 0).Select(s => s.t));
        Assert.Equal(new[] { 1.0, 104, 167 }, r.touches.Select(t => t.t));
        Assert.Equal(new[] { 0.0, 1, 2, 103, 104, 105, 166, 167, 168 }, r.ball.t);
        // Each cut is the index where a later part's samples begin: 3, then 6.
        Assert.Equal(new[] { 3, 6 }, r.ball.cuts);
        // "a" is shared, the id-less players stay apart
        Assert.Equal(new[] { "a", "", "x", "" }, r.players.Select(p => p.id));
        // The joined "a" is part one's own player object, extended with part two's samples shifted
        // to 103 and 104.
        Assert.Same(a.players[0], r.players[0]);
        Assert.Equal(new[] { 0.0, 1, 103, 104 }, r.players[0].rig.t);
        Assert.Equal(new[] { 2 }, r.players[0].rig.cuts);
        // no sliding across the junction: the ball holds at the cut for a second, then is gone
        Assert.True(r.ball.Sample(2.5, out var at, out _) && at == new Vector3(2, 0, 0));
        Assert.False(r.ball.Sample(50, out _, out _));
    }
}
