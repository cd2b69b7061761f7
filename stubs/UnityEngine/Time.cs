// Stand-in for Unity's Time, Screen, QualitySettings and Cursor: values the Host sets as it runs frames, and settings kept.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }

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

    // One screen of a fixed size: there is no window here to resize.
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static bool fullScreen { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
