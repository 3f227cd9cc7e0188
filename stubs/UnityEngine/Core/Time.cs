// Stand-in for Unity's Time: frame times from the real clock (or a fixed step for tests), advanced by EngineLoop. Part of the engine stand-in (see README).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Unity caps the scaled frame delta so a long stall doesn't jump animations.</summary>
        private const float MAXIMUM_DELTA_TIME = 0.3333333f;

        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        // With a fixed step (tests) the "real" clock is virtual too, so every wait is deterministic.
        private static double _virtualNow;
        private static double _unscaledTime;
        private static double _time;
        private static double _lastFrameClock = -1;

        public static float time => (float)_time;

        public static float deltaTime { get; private set; }

        public static float unscaledTime => (float)_unscaledTime;

        public static double unscaledTimeAsDouble => _unscaledTime;

        public static float unscaledDeltaTime { get; private set; }

        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        public static double realtimeSinceStartupAsDouble =>
            EngineLoop.StepSeconds > 0 ? _virtualNow : _clock.Elapsed.TotalSeconds;

        public static int frameCount { get; private set; }

        /// <summary>Called by EngineLoop at the top of each frame.</summary>
        internal static void AdvanceFrame()
        {
            double step = EngineLoop.StepSeconds;
            double dt;
            if (step > 0)
            {
                _virtualNow += step;
                dt = step;
            }
            else
            {
                double now = _clock.Elapsed.TotalSeconds;
                // The first frame has no previous one; Unity reports a small nominal delta there.
                dt = _lastFrameClock < 0 ? 0.02 : now - _lastFrameClock;
                _lastFrameClock = now;
            }
            frameCount++;
            unscaledDeltaTime = (float)dt;
            _unscaledTime += dt;
            deltaTime = (float)System.Math.Min(dt, MAXIMUM_DELTA_TIME);
            _time += deltaTime;
        }

        internal static void Reset()
        {
            _virtualNow = 0;
            _unscaledTime = 0;
            _time = 0;
            _lastFrameClock = -1;
            frameCount = 0;
            deltaTime = 0;
            unscaledDeltaTime = 0;
        }
    }
}
