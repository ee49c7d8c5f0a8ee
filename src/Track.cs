using System;
using UnityEngine;

// A sequence of transforms keyframed by MATCH TIME, plus an interpolator.
// Used both for body parts (pos+rot) and for the ball.
public class Track
{
    /// <summary>
    /// Match-time keys must be non-decreasing, because lookups rely on binary search and forward
    /// scans.
    /// </summary>
    public double[] t;          // seconds since match start
    public Vector3[] p;         // local position
    public Quaternion[] q;      // local rotation (may be null)
    public int[] cuts;          // segment start indexes; sampling never
                                // interpolates across one
    private int last;           // index found by the previous lookup
    public int Count => t?.Length ?? 0;

    // greatest index with t[index] <= time
    public int Index(double time)
    {
        // -1 means no sample at or before the time; an empty track gives -1 too.
        if (t == null || t.Length == 0) return -1;
        // The cached index can point past the end if the arrays were replaced by shorter ones.
        if (last >= t.Length) last = t.Length - 1;
        // Playback mostly moves forward, so the cached index is stepped ahead; only a backward
        // jump pays for a search.
        if (t[last] > time)
        {
            // scrubbing backwards: binary search
            int lo = 0, hi = last;
            while (lo < hi)
            {
                // Rounding mid up makes lo = mid always advance, so the loop ends.
                int mid = (lo + hi + 1) / 2;
                if (t[mid] <= time) lo = mid; else hi = mid - 1;
            }
            last = lo;
        }
        else
            while (last + 1 < t.Length && t[last + 1] <= time) last++;
        // When time is before t[0] the search stops at 0 and this yields -1.
        return t[last] <= time ? last : -1;
    }

    private static Vector4 ToVector4(Quaternion a) => new Vector4(a.x, a.y, a.z, a.w);

    /// <summary>
    /// Static, so it switches smoothing for every track at once.
    /// </summary>
    public static bool Smooth = true;

    // Is a smooth spline safe on these samples? Only when the samples are
    // close in time and the motion around them has no sharp turn or jump.
    private bool SmoothOk(int i, int j)
    {
        // A large change in speed or direction between two velocities.
        bool Sharp(Vector3 a, Vector3 b)
        {
            float sa = a.magnitude, sb = b.magnitude;
            // Example: speeds 10 and 1 differ by 9, which is above 3 + 0.5 * 10 = 8, so the turn
            // counts as sharp.
            if (Mathf.Abs(sa - sb) > 3f + 0.5f * Mathf.Max(sa, sb)) return true;
            // Direction only counts above 1.5 on both sides; a cosine under 0.9 is a turn of about
            // 26 degrees or more.
            return (sa > 1.5f && sb > 1.5f && Vector3.Dot(a, b) < 0.9f * sa * sb);
        }
        double seg = t[j] - t[i];
        // Needs i >= 1 and j + 1 < Count, which Sample checks before calling. Any of the three
        // gaps over 0.2 s falls back to linear.
        if (seg > 0.2 || t[i] - t[i - 1] > 0.2 || t[j + 1] - t[j] > 0.2) return false;
        // The 1e-6 floor keeps duplicate timestamps from dividing by zero.
        Vector3 vin = (p[i] - p[i - 1]) / (float)Math.Max(1e-6, t[i] - t[i - 1]);
        Vector3 vm = (p[j] - p[i]) / (float)seg;
        Vector3 vout = (p[j + 1] - p[j]) / (float)Math.Max(1e-6, t[j + 1] - t[j]);
        return !Sharp(vin, vm) && !Sharp(vm, vout);
    }

    public bool Sample(double time, out Vector3 pos, out Quaternion rot)
    {
        pos = default; rot = Quaternion.identity;
        int i = Index(time);
        if (i < 0)
        {
            // before first sample: clamp to first
            if (Count == 0) return false;
            i = 0;
        }
        int j = Math.Min(i + 1, Count - 1);
        // Equal or decreasing times give f = 0 instead of a zero or negative divisor.
        float f = (j == i || t[j] <= t[i]) ? 0f : (float)Math.Clamp((time - t[i]) / (t[j] - t[i]), 0.0, 1.0);
        // more than a second past the last sample: nothing to show
        if (time - t[i] > 1.0 && j == i) return false;
        // hard cut between two segments: never interpolate across it
        if (cuts != null && j > i && Array.IndexOf(cuts, j) >= 0) { if (time - t[i] > 1.0) return false; f = 0; }
        if (Smooth && j > i && f > 0f && i > 0 && j + 1 < Count && SmoothOk(i, j))
        {
            // Hermite spline through the surrounding keyframes, with each
            // tangent scaled to this segment's length in time.
            double h = t[j] - t[i];
            // Each tangent is the slope across both neighbouring intervals, rescaled to this one.
            // Example: h = 0.1 and t[j] - t[i-1] = 0.2, so m0 is half of p[j] - p[i-1].
            Vector3 m0 = (p[j] - p[i - 1]) * (float)(h / Math.Max(1e-6, t[j] - t[i - 1]));
            Vector3 m1 = (p[j + 1] - p[i]) * (float)(h / Math.Max(1e-6, t[j + 1] - t[i]));
            float f2 = f * f, f3 = f2 * f;
            pos = (2 * f3 - 3 * f2 + 1) * p[i] + (f3 - 2 * f2 + f) * m0
                + (-2 * f3 + 3 * f2) * p[j] + (f3 - f2) * m1;
            if (q != null)
            {
                // Same spline on the quaternion components, with consistent
                // signs across the four keys, renormalised afterwards.
                Quaternion q0 = q[i - 1], q1 = q[i], q2 = q[j], q3 = q[j + 1];
                // q and -q are the same rotation. Without matching signs the component spline
                // could pass near zero and turn the long way.
                if (Quaternion.Dot(q0, q1) < 0) q0 = new Quaternion(-q0.x, -q0.y, -q0.z, -q0.w);
                if (Quaternion.Dot(q1, q2) < 0) q2 = new Quaternion(-q2.x, -q2.y, -q2.z, -q2.w);
                if (Quaternion.Dot(q2, q3) < 0) q3 = new Quaternion(-q3.x, -q3.y, -q3.z, -q3.w);
                Vector4 r0 = ToVector4(q0), r1 = ToVector4(q1), r2 = ToVector4(q2), r3 = ToVector4(q3);
                float hs = (float)(h / Math.Max(1e-6, t[j] - t[i - 1]));
                float he = (float)(h / Math.Max(1e-6, t[j + 1] - t[i]));
                Vector4 u0 = (r2 - r0) * hs;
                Vector4 u1 = (r3 - r1) * he;
                Vector4 c = (2 * f3 - 3 * f2 + 1) * r1 + (f3 - 2 * f2 + f) * u0
                          + (-2 * f3 + 3 * f2) * r2 + (f3 - f2) * u1;
                // A blend of near-zero length cannot be normalised.
                rot = c.sqrMagnitude > 1e-8f ? new Quaternion(c.x, c.y, c.z, c.w).normalized
                                             : Quaternion.Slerp(q1, q2, f);
            }
            return true;
        }
        // f is already clamped, so the position stays between the two keys.
        pos = Vector3.LerpUnclamped(p[i], p[j], f);
        if (q != null) rot = Quaternion.Slerp(q[i], q[j], f);
        return true;
    }
}
