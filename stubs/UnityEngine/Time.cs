// Stand-in for the Unity engine (headless): Time, simulated at a fixed step per frame, plus the real clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double now, fixedNow, dt = 1.0 / 60;
        internal static bool inFixed;
        internal static int frameCount;
        internal const float fixedDeltaTime = 0.02f;

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? fixedNow : now;
        public static float deltaTime => inFixed ? fixedDeltaTime : (float)dt;
        public static float unscaledTime => (float)now;
        public static float unscaledDeltaTime => (float)dt;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int captureFramerate { get; set; }

        // One frame: 1/60 s, or 1/captureFramerate while that is set.
        internal static void Advance()
        {
            dt = captureFramerate > 0 ? 1.0 / captureFramerate : 1.0 / 60;
            now += dt;
            frameCount++;
        }
    }
}
