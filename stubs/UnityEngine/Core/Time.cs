// Stand-in for the Unity engine: frame timing, advanced by UnityEngine.StandIn.PlayerLoop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        internal static float s_Time;
        internal static float s_UnscaledTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static int s_FrameCount;

        public static float time => s_Time;
        public static float unscaledTime => s_UnscaledTime;
        public static float deltaTime => s_DeltaTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        internal const float maximumDeltaTime = 0.3333333f;
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        internal static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        // called once at the start of each frame with the real time that passed since the last one
        internal static void Advance(float realDelta)
        {
            if (realDelta < 0f) realDelta = 0f;
            float d = realDelta > maximumDeltaTime ? maximumDeltaTime : realDelta;
            s_FrameCount++;
            s_UnscaledDeltaTime = d;
            s_UnscaledTime += d;
            s_DeltaTime = d;
            s_Time += s_DeltaTime;
        }
    }
}
