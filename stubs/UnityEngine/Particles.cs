// Stand-in for the Unity engine (headless): ParticleSystem, its modules and renderer; settings are accepted, nothing is simulated.
namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's particle system API so that setup code compiles and runs: the modules and
    /// the renderer accept settings, but nothing is emitted or simulated.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemScalingMode { Hierarchy = 0 }
    public enum ParticleSystemShapeType { Box = 5 }
    public enum ParticleSystemSimulationSpace { Local = 0 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal ParticleSystem() { }

        /// <summary>
        /// Each module here is a default struct whose setters discard the value, whereas in Unity
        /// the module structs write their settings through to the particle system.
        /// </summary>
        public MainModule main => default;
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public ColorOverLifetimeModule colorOverLifetime => default;

        public void Play(bool withChildren = true) { }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { }

        public struct MainModule
        {
            public float duration { set { } }
            public bool loop { set { } }
            public int maxParticles { set { } }
            public bool playOnAwake { set { } }
            public ParticleSystemScalingMode scalingMode { set { } }
            public ParticleSystemSimulationSpace simulationSpace { set { } }
            public MinMaxGradient startColor { set { } }
            public MinMaxCurve startLifetime { set { } }
            public MinMaxCurve startSize { set { } }
            public MinMaxCurve startSpeed { set { } }
        }

        public struct EmissionModule
        {
            public MinMaxCurve rateOverTime { set { } }
        }

        public struct ShapeModule
        {
            public Vector3 scale { set { } }
            public ParticleSystemShapeType shapeType { set { } }
        }

        public struct ColorOverLifetimeModule
        {
            public bool enabled { set { } }
            public MinMaxGradient color { set { } }
        }

        public struct MinMaxCurve
        {
            internal float min, max;
            public MinMaxCurve(float constant) { min = max = constant; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {

        internal ParticleSystemRenderer() { }

        public ParticleSystemRenderMode renderMode { internal get; set; }
    }
}
