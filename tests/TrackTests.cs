/*
 * Tests Track.Sample on hand-built tracks: linear steps between sparse samples, slerped rotation,
 * a spline on dense smooth samples but not across a sharp turn, a cut that holds and then leaves a
 * gap, and clamping at the ends.
 */
using UnityEngine;
using Xunit;

public class TrackTests
{
    static Track Make(double[] t, float[] x, int[] cuts = null)
    {
        var p = new Vector3[x.Length];
        for (int i = 0; i < x.Length; i++) p[i] = new Vector3(x[i], 0, 0);
        return new Track { t = t, p = p, cuts = cuts };
    }

    static void Near(float e, float a) => Assert.InRange(a, e - 1e-3f, e + 1e-3f);
    static float X(Track k, double t) { Assert.True(k.Sample(t, out var p, out _)); return p.x; }

    [Fact]
    public void LinearBetweenSparseSamples()
    {
        // At 1.5 s the position is halfway from 10 to 30, which is 20.
        var k = Make(new[] { 0.0, 1, 2, 3 }, new[] { 0f, 10, 30, 60 });
        Near(20f, X(k, 1.5));
        Near(45f, X(k, 2.5));
        Near(5f, X(k, 0.5));        // backwards after forwards
    }

    [Fact]
    public void RotationSlerps()
    {
        var k = Make(new[] { 0.0, 1 }, new[] { 0f, 0 });
        k.q = new[] { Quaternion.identity, Quaternion.Euler(0, 90, 0) };
        Assert.True(k.Sample(0.5, out _, out var q));
        Near(45f, q.eulerAngles.y);
    }

    [Fact]
    public void SplineOnDenseSmoothSamples()
    {
        // x = 10t + 5t^2 sampled every 0.1 s: the spline follows the curve, a line would give 1.625
        var k = Make(new[] { 0.0, 0.1, 0.2, 0.3 }, new[] { 0f, 1.05f, 2.2f, 3.45f });
        Near(1.6125f, X(k, 0.15));
    }

    [Fact]
    public void NoSplineAcrossASharpTurn()
    {
        var k = Make(new[] { 0.0, 0.1, 0.2, 0.3 }, new[] { 0f, 1, 2, 2 });
        k.p[3].z = 1;                          // a right-angle turn
        // At 0.15 s the result is exactly the straight midpoint of 1 and 2.
        Assert.True(k.Sample(0.15, out var p, out _) && p == new Vector3(1.5f, 0, 0));
    }

    [Fact]
    public void CutHoldsThenEnds()
    {
        // The cut at index 2 splits the track into 0..1 s and 5..6 s: 1.5 s holds at 10, 3 s
        // returns false, and 5.5 s interpolates to 55.
        var k = Make(new[] { 0.0, 1, 5, 6 }, new[] { 0f, 10, 50, 60 }, new[] { 2 });
        Near(10f, X(k, 1.5));
        Assert.False(k.Sample(3, out _, out _));
        Near(55f, X(k, 5.5));
    }

    [Fact]
    public void ClampsBeforeFirstAndEndsPastLast()
    {
        var k = Make(new[] { 1.0, 2 }, new[] { 10f, 20 });
        // Before 1 s the first position is held; 0.9 s past the last sample it still holds, 1.1 s
        // past it returns false, and an empty track never samples.
        Near(10f, X(k, -5));
        Near(20f, X(k, 2.9));
        Assert.False(k.Sample(3.1, out _, out _));
        Assert.False(new Track().Sample(0, out _, out _));
    }
}
