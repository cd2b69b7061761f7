// Stand-in for Unity's particle systems, curves and gradients: settings are kept, nothing is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh = 4 }

    public class AnimationCurve
    {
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
        // The modules are handles onto these, as in Unity: what is set on a copy is set on the system.
        bool _loop = true, _playOnAwake = true, _emission = true, _colorOverLifetime, _sizeOverLifetime;
        int _maxParticles = 1000;
        ParticleSystemSimulationSpace _simulationSpace;
        MinMaxGradient _startColor, _lifetimeColor;
        MinMaxCurve _startSize = 1f, _gravityModifier, _startLifetime = 5f, _startSpeed = 5f, _lifetimeSize = 1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        // Nothing is simulated, so there are no particles to stop or to add.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Emit(EmitParams emitParams, int count) { }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps._emission; set => _ps._emission = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps._colorOverLifetime; set => _ps._colorOverLifetime = value; }
            public MinMaxGradient color { get => _ps._lifetimeColor; set => _ps._lifetimeColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) => _ps = ps;
            public bool enabled { get => _ps._sizeOverLifetime; set => _ps._sizeOverLifetime = value; }
            public MinMaxCurve size { get => _ps._lifetimeSize; set => _ps._lifetimeSize = value; }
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
