// Stand-in for the Unity engine (Time): plain values advanced by FrameLoop.Step (the host's frame step).
namespace UnityEngine
{
    public static class Time
    {
        internal static float s_time;
        internal static float s_deltaTime;
        internal static float s_unscaledTime;
        internal static float s_unscaledDeltaTime;
        internal static float s_fixedTime;
        internal static double s_realtime;
        internal static int s_frameCount;
        internal static bool s_inFixedTimeStep;

        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;
        public static float time
        {
            get { return s_inFixedTimeStep ? s_fixedTime : s_time; }
        }

        public static float deltaTime
        {
            get { return s_inFixedTimeStep ? fixedDeltaTime : s_deltaTime; }
        }

        public static float unscaledTime
        {
            get { return s_unscaledTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return s_unscaledDeltaTime; }
        }

        public static float fixedTime
        {
            get { return s_fixedTime; }
        }

        public static int frameCount
        {
            get { return s_frameCount; }
        }

        public static bool inFixedTimeStep
        {
            get { return s_inFixedTimeStep; }
        }

        /// <summary>Advances with the host's frame steps (unscaled), not with the wall clock.</summary>
        public static float realtimeSinceStartup
        {
            get { return (float)s_realtime; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return s_realtime; }
        }
    }
}
