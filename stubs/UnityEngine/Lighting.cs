// Stand-in for Unity's lights and render settings: they keep what they are given and light nothing.
namespace UnityEngine
{
    /// <summary>
    /// Keeps the light and render settings the game sets so they can be read back; nothing is lit.
    /// </summary>
    public enum LightType { Directional = 1 }
    public enum LightShadows { Soft = 2 }
    public enum FogMode { Linear = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; }
        public float shadowNormalBias { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
    }
}
