// Stand-in for Unity's URP (UnityEngine.Rendering.Universal): light data and post-processing overrides, kept and applied to nothing.
namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { ACES = 2 }

    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public bool usePipelineSettings { get; set; } = true;
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>
    /// Mode starts at 0, the value URP names None; the enum here names only ACES.
    /// </summary>
    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new(default);
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new(0.9f, 0f);
        public MinFloatParameter intensity = new(0f, 0f);
        public ClampedFloatParameter scatter = new(0.7f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new(0f);
        public ClampedFloatParameter contrast = new(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new(0.2f, 0.01f, 1f);
    }
}
