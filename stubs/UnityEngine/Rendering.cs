// Stand-in for Unity's UnityEngine.Rendering: the enums the game sets, and volumes whose overrides are kept and applied to nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Volumes keep their profile, components and parameters without applying them.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
    public enum AmbientMode { Flat = 3 }
    public enum IndexFormat { UInt32 = 1 }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public VolumeProfile profile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();

        /// <summary>
        /// overrides is ignored; Unity sets every parameter's override state when it is true.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = (T)Activator.CreateInstance(typeof(T));
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public class VolumeParameter<T>
    {
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }

        public bool overrideState { get; set; }
        public T value { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        /// <summary>
        /// min and max are dropped, so value is never clamped, unlike Unity.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { }
    }
}
