// Stand-in for Unity's particle system (ParticleSystem and its modules, ParticleSystemRenderer,
// Gradient, AnimationCurve): plain settings; Play prints the burst a player would see.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local }

    public class AnimationCurve
    {
        /// <summary>
        /// EaseInOut ignores all four arguments and returns an empty curve, while Unity builds a
        /// curve with two eased keys from them.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        /// <summary>
        /// SetKeys drops both key arrays, so every gradient here stays empty, while Unity stores
        /// the keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            /// <summary>
            /// Only the multiplier is kept as the constant and the curve is dropped, while Unity
            /// keeps the curve and scales it by the multiplier.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = multiplier; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient gradient) { }
            /// <summary>
            /// The colour is dropped, while Unity keeps it as a constant-colour gradient.
            /// </summary>
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient();
        }

        public struct Burst
        {
            public short count;
            public Burst(float time, short count) { this.count = count; }
        }

        public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = new MinMaxCurve(5f), startSpeed = new MinMaxCurve(5f),
                startSize = new MinMaxCurve(1f), gravityModifier = new MinMaxCurve(0f);
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = new MinMaxCurve(10f);
            internal Burst[] m_bursts = new Burst[0];
            public void SetBursts(Burst[] bursts) => m_bursts = bursts;
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
            public Vector3 rotation;
        }

        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class TextureSheetAnimationModule { public bool enabled; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();

        /// <summary>
        /// Play only prints one count (burst counts plus rate times duration, capped at
        /// maxParticles), while Unity starts a live simulation that emits over time.
        /// </summary>
        public void Play()
        {
            int n = 0;
            if (emission.enabled)
            {
                foreach (var b in emission.m_bursts) n += b.count;
                n += Mathf.RoundToInt(emission.rateOverTime.constant * main.duration);
            }
            n = Math.Min(n, main.maxParticles);
            var r = GetComponent<ParticleSystemRenderer>();
            Console.WriteLine("[fx] " + name + " " + n + " particle(s), material " + (r != null && r.sharedMaterial ? r.sharedMaterial.name : "none")
                              + " at " + transform.position.ToString("F1"));
        }
    }
}
