// Stand-in for Unity's Time, Screen, QualitySettings and Cursor: values the Host sets as it runs frames, and settings kept.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();

        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        internal static void Advance(float seconds)
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            smoothDeltaTime = frameCount == 1 ? seconds : smoothDeltaTime + (seconds - smoothDeltaTime) * 0.2f;
        }

        internal static void Zero() => deltaTime = unscaledDeltaTime = smoothDeltaTime = time = unscaledTime = frameCount = 0;
    }

    // The host sets the size of its screen.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
