// Stand-in for UnityEngine's particle system: ParticleSystem with the modules its callers set,
// ParticleSystemRenderer, MinMaxCurve, MinMaxGradient, Gradient and AnimationCurve. Not Unity's
// simulation: while playing, a system emits rateOverTime x dt particles at uniform points of its
// box, each with a velocity between the velocity-over-lifetime constants; particles move by their
// velocity and die at their lifetime. Colour, size, rotation and noise settings are plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The module structs read and write the owning system's private fields, so setting a module
    /// property changes the system at once. SimulateAll steps every active system: it first ages
    /// and moves particles, then emits, and carries fractional spawn counts between steps in
    /// _emitCarry.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public sealed class AnimationCurve
    {
        public AnimationCurve(params (float Time, float Value)[] keys) { Keys = keys; }
        public (float Time, float Value)[] Keys { get; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve((timeStart, valueStart), (timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        public float alpha;
        public float time;
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public sealed class ParticleSystemRenderer : Component
    {
        public Material sharedMaterial { get; set; } = new Material(Shader.Find("Particles/Standard Unlit")) { name = "Default-ParticleSystem" };
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public ParticleSystemSortMode sortMode { get; set; }
        public float minParticleSize { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// All systems draw from this one generator, so one system's spawns shift the values
        /// another system gets, unlike Unity, which gives each system its own random seed.
        /// </summary>
        private static Random _random = new Random(1);
        private readonly List<Particle> _alive = new List<Particle>();
        private float _emitCarry;

        // Settings, set through the modules.
        private bool _playOnAwake = true, _loop = true;
        private ParticleSystemSimulationSpace _simulationSpace;
        private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        private ParticleSystemCullingMode _cullingMode;
        private MinMaxCurve _startSpeed = 5f, _startLifetime = 5f, _startSize = 1f, _startRotation;
        private MinMaxGradient _startColor = Color.white;
        private int _maxParticles = 1000;
        private bool _shapeEnabled = true;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private Vector3 _shapeScale = new Vector3(1f, 1f, 1f);
        private bool _velocityEnabled;
        private ParticleSystemSimulationSpace _velocitySpace;
        private MinMaxCurve _velocityX, _velocityY, _velocityZ;
        private bool _colorEnabled;
        private MinMaxGradient _colorOverLifetime = Color.white;
        private bool _emissionEnabled = true;
        private MinMaxCurve _rateOverTime = 10f;
        private bool _rotationEnabled;
        private MinMaxCurve _rotationZ;
        private bool _noiseEnabled, _noiseSeparateAxes, _noiseDamping = true;
        private ParticleSystemNoiseQuality _noiseQuality = ParticleSystemNoiseQuality.High;
        private MinMaxCurve _noiseScrollSpeed, _noiseStrength = 1f;
        private float _noiseFrequency = 0.5f;
        private bool _sizeEnabled;
        private MinMaxCurve _sizeOverLifetime = 1f;

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>
        /// isPlaying starts false and playOnAwake is never read, so a system emits only after Play;
        /// Unity starts such a system on its own when playOnAwake is set.
        /// </summary>
        public bool isPlaying { get; private set; }
        public int particleCount => _alive.Count;

        /// <summary>
        /// Play, Stop and Clear ignore withChildren here, while Unity also acts on child systems.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            _emitCarry = 0f;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _alive.Clear();
        }

        public void Clear(bool withChildren = true) => _alive.Clear();

        public void Emit(EmitParams emitParams, int count)
        {
            for (var i = 0; i < count; i++) Spawn(emitParams.HasPosition ? emitParams.Position : (Vector3?)null);
        }

        public int GetParticles(Particle[] particles)
        {
            var count = Math.Min(particles.Length, _alive.Count);
            _alive.CopyTo(0, particles, 0, count);
            return count;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            _alive.Clear();
            _alive.AddRange(particles.Take(Math.Min(size, particles.Length)));
        }

        internal static void Reset() => _random = new Random(1);

        internal static void SimulateAll(float seconds)
        {
            foreach (var system in Object.FindObjectsOfType<ParticleSystem>(false)) system.Simulate(seconds);
        }

        private void Simulate(float seconds)
        {
            for (var i = _alive.Count - 1; i >= 0; i--)
            {
                var p = _alive[i];
                p.remainingLifetime -= seconds;
                if (p.remainingLifetime <= 0f) { _alive.RemoveAt(i); continue; }
                p.position += p.velocity * seconds;
                _alive[i] = p;
            }
            // The loop flag is never read, so emission never ends on its own, whereas Unity stops
            // a non-looping system after its duration.
            if (!isPlaying || !_emissionEnabled) return;
            _emitCarry += Math.Max(0f, _rateOverTime.constantMax) * seconds;
            var count = (int)_emitCarry;
            _emitCarry -= count;
            for (var i = 0; i < count; i++) Spawn(null);
        }

        private void Spawn(Vector3? position)
        {
            if (_alive.Count >= _maxParticles) return;
            // Shape type and the shape module's enabled flag are ignored here: points always come
            // from the box, while Unity emits from the chosen shape.
            var local = new Vector3(Next(-0.5f, 0.5f) * _shapeScale.x, Next(-0.5f, 0.5f) * _shapeScale.y, Next(-0.5f, 0.5f) * _shapeScale.z);
            var lifetime = Pick(_startLifetime);
            // Positions are stored in world space and the simulation space is ignored, so Local
            // particles do not follow a moving transform as they do in Unity. startSpeed is never
            // applied either, where Unity launches each particle at that speed along the shape's
            // direction. A gradient start colour gives white here instead of a sampled colour.
            _alive.Add(new Particle
            {
                position = position ?? transform.position + transform.rotation * local,
                velocity = _velocityEnabled ? new Vector3(Pick(_velocityX), Pick(_velocityY), Pick(_velocityZ)) : Vector3.zero,
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize = Pick(_startSize),
                startColor = _startColor.color,
            });
        }

        private static float Next(float min, float max) => min + (max - min) * (float)_random.NextDouble();
        private static float Pick(MinMaxCurve curve) => Next(curve.constantMin, curve.constantMax);

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct EmitParams
        {
            internal bool HasPosition;
            internal Vector3 Position;
            public Vector3 position { get => Position; set { Position = value; HasPosition = true; } }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(multiplier, multiplier) { curveMultiplier = multiplier; this.curve = curve; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant => constantMax;
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public readonly struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem system) { _s = system; }
            public bool playOnAwake { get => _s._playOnAwake; set => _s._playOnAwake = value; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._simulationSpace; set => _s._simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => _s._scalingMode; set => _s._scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => _s._cullingMode; set => _s._cullingMode = value; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value; }
            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value; }
            public MinMaxCurve startSize { get => _s._startSize; set => _s._startSize = value; }
            public MinMaxCurve startRotation { get => _s._startRotation; set => _s._startRotation = value; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            public int maxParticles { get => _s._maxParticles; set => _s._maxParticles = value; }
        }

        public readonly struct ShapeModule
        {
            private readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem system) { _s = system; }
            public bool enabled { get => _s._shapeEnabled; set => _s._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public Vector3 scale { get => _s._shapeScale; set => _s._shapeScale = value; }
        }

        public readonly struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { _s = system; }
            public bool enabled { get => _s._velocityEnabled; set => _s._velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _s._velocitySpace; set => _s._velocitySpace = value; }
            public MinMaxCurve x { get => _s._velocityX; set => _s._velocityX = value; }
            public MinMaxCurve y { get => _s._velocityY; set => _s._velocityY = value; }
            public MinMaxCurve z { get => _s._velocityZ; set => _s._velocityZ = value; }
        }

        public readonly struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem system) { _s = system; }
            public bool enabled { get => _s._colorEnabled; set => _s._colorEnabled = value; }
            public MinMaxGradient color { get => _s._colorOverLifetime; set => _s._colorOverLifetime = value; }
        }

        public readonly struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem system) { _s = system; }
            public bool enabled { get => _s._emissionEnabled; set => _s._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _s._rateOverTime; set => _s._rateOverTime = value; }
        }

        public readonly struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal RotationOverLifetimeModule(ParticleSystem system) { _s = system; }
            public bool enabled { get => _s._rotationEnabled; set => _s._rotationEnabled = value; }
            public MinMaxCurve z { get => _s._rotationZ; set => _s._rotationZ = value; }
        }

        public readonly struct NoiseModule
        {
            private readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem system) { _s = system; }
            public bool enabled { get => _s._noiseEnabled; set => _s._noiseEnabled = value; }
            public bool separateAxes { get => _s._noiseSeparateAxes; set => _s._noiseSeparateAxes = value; }
            public bool damping { get => _s._noiseDamping; set => _s._noiseDamping = value; }
            public ParticleSystemNoiseQuality quality { get => _s._noiseQuality; set => _s._noiseQuality = value; }
            public MinMaxCurve scrollSpeed { get => _s._noiseScrollSpeed; set => _s._noiseScrollSpeed = value; }
            public MinMaxCurve strength { get => _s._noiseStrength; set => _s._noiseStrength = value; }
            public float frequency { get => _s._noiseFrequency; set => _s._noiseFrequency = value; }
        }

        public readonly struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem system) { _s = system; }
            public bool enabled { get => _s._sizeEnabled; set => _s._sizeEnabled = value; }
            public MinMaxCurve size { get => _s._sizeOverLifetime; set => _s._sizeOverLifetime = value; }
        }
    }
}
