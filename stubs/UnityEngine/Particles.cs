// Stand-in for Unity's particle systems, curves and gradients: settings are kept, nothing is simulated or drawn.
namespace UnityEngine
{
    /// <summary>
    /// Particle systems, curves and gradients only store what the game sets on them; nothing emits,
    /// and curves hold no keys.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh = 4 }

    public class AnimationCurve
    {
        /// <summary>
        /// Ignores its arguments and returns a curve with no keys, where Unity's holds the two
        /// given keys.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; }
        public GradientAlphaKey[] alphaKeys { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Mesh mesh { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Unity's modules are handles onto the system; here each is one object the system keeps, so what is set on it is set on the system.
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        // Nothing is simulated, so there are no particles to stop or to add.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Emit(EmitParams emitParams, int count) { }

        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }
    }
}
