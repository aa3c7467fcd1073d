// Stand-in for UnityEngine.ParticleSystem: the system keeps its module settings (the modules are
// structs that write through to their system, as in Unity) and counts its particles without
// drawing them. Each particle lives its start lifetime on the game clock; a playing system emits
// at its emission rate over time (and per metre it moves) until a non-looping one's duration is
// over; Emit adds particles at once; the count is capped by main.maxParticles. Also the curves and
// gradients the modules take (MinMaxCurve, MinMaxGradient, AnimationCurve, Gradient).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Counts particles instead of simulating them: every read or change brings a system up to the
    /// game clock, emitting by the mean of its rates and removing particles whose lifetime is over.
    /// The shape, size, color, noise and velocity settings are stored and handed back but never
    /// change the count, and no particle has a position, size or color.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float m_Time, m_Value, m_InTangent, m_OutTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
        }

        internal float Time => m_Time;
        internal float Value => m_Value;
        internal float InTangent => m_InTangent;
        internal float OutTangent => m_OutTangent;
    }

    /// <summary>A curve through its keys (Hermite between keys, flat past the ends).</summary>
    [Serializable]
    public partial class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = (Keyframe[])(keys ?? Array.Empty<Keyframe>()).Clone();
            Array.Sort(m_Keys, (a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>A straight line between two points.</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, slope, slope), new Keyframe(timeEnd, valueEnd, slope, slope));
        }

        internal float Evaluate(float t)
        {
            if (m_Keys.Length == 0) return 0f;
            if (t <= m_Keys[0].Time) return m_Keys[0].Value;
            Keyframe last = m_Keys[m_Keys.Length - 1];
            if (t >= last.Time) return last.Value;
            int i = 1;
            while (m_Keys[i].Time < t) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.Time - a.Time;
            if (dt <= 0f) return b.Value;
            float s = (t - a.Time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.Value + (s3 - 2 * s2 + s) * dt * a.OutTangent
                + (-2 * s3 + 3 * s2) * b.Value + (s3 - s2) * dt * b.InTangent;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Color and alpha keys over 0..1.</summary>
    [Serializable]
    public partial class Gradient
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new(1f, 0f), new(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Circle = 10 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        internal enum CurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
        internal enum GradientMode { Color = 0, Gradient = 1, TwoColors = 2 }

        /// <summary>A value that is a constant, a random one between two constants, or a curve
        /// times a multiplier.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private CurveMode m_Mode;
            [SerializeField] private float m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMax;
            [SerializeField] private float m_ConstantMin, m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = CurveMode.Constant; m_CurveMultiplier = 0f; m_CurveMax = null;
                m_ConstantMin = 0f; m_ConstantMax = constant;
            }
            public MinMaxCurve(float min, float max)
            {
                m_Mode = CurveMode.TwoConstants; m_CurveMultiplier = 0f; m_CurveMax = null;
                m_ConstantMin = min; m_ConstantMax = max;
            }
            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Mode = CurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve;
                m_ConstantMin = 0f; m_ConstantMax = 0f;
            }

            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new(constant);

            /// <summary>A value at time t (0..1): a random one between two constants.</summary>
            internal float Sample(float t) => m_Mode switch
            {
                CurveMode.TwoConstants => Random.Range(m_ConstantMin, m_ConstantMax),
                CurveMode.Curve => m_CurveMax != null ? m_CurveMultiplier * m_CurveMax.Evaluate(t) : 0f,
                _ => m_ConstantMax,
            };

            /// <summary>The mean value at time t: a rate, for instance.</summary>
            internal float Mean(float t) => m_Mode == CurveMode.TwoConstants ? (m_ConstantMin + m_ConstantMax) / 2f : Sample(t);
        }

        /// <summary>A color, a random one between two colors, or a gradient.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private GradientMode m_Mode;
            [SerializeField] private Gradient m_GradientMax;
            [SerializeField] private Color m_ColorMin, m_ColorMax;

            public MinMaxGradient(Color color)
            {
                m_Mode = GradientMode.Color; m_GradientMax = null; m_ColorMin = default; m_ColorMax = color;
            }
            public MinMaxGradient(Color min, Color max)
            {
                m_Mode = GradientMode.TwoColors; m_GradientMax = null; m_ColorMin = min; m_ColorMax = max;
            }
            public MinMaxGradient(Gradient gradient)
            {
                m_Mode = GradientMode.Gradient; m_GradientMax = gradient; m_ColorMin = default; m_ColorMax = default;
            }

            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
        }

        public struct EmitParams
        {
            private Vector3 m_Position, m_Velocity;
            private float m_StartLifetime, m_StartSize;
            private bool m_StartLifetimeSet, m_ApplyShapeToPosition;

            public Vector3 position { get => m_Position; set => m_Position = value; }
            public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
            /// <summary>Once set, the emitted particles live this long instead of main.startLifetime.</summary>
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_StartLifetimeSet = true; } }
            public float startSize { get => m_StartSize; set => m_StartSize = value; }
            public bool applyShapeToPosition { get => m_ApplyShapeToPosition; set => m_ApplyShapeToPosition = value; }

            internal bool StartLifetimeSet => m_StartLifetimeSet;
        }

        // ---- the modules' settings, kept by the system (copied with it by Instantiate) ----

        [Serializable]
        internal sealed class MainSettings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxGradient startColor = new(Color.white);
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }

        [Serializable]
        internal sealed class EmissionSettings
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
        }

        [Serializable]
        internal sealed class ShapeSettings
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f;
            public float radius = 1f;
            public float radiusThickness = 1f;
        }

        [Serializable]
        internal sealed class SizeSettings
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        [Serializable]
        internal sealed class ColorSettings
        {
            public bool enabled;
            public MinMaxGradient color = new(Color.white);
        }

        [Serializable]
        internal sealed class NoiseSettings
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
        }

        [Serializable]
        internal sealed class VelocitySettings
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
            public MinMaxCurve orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f;
            public MinMaxCurve radial = 0f;
        }

        [SerializeField] internal MainSettings m_Main = new();
        [SerializeField] internal EmissionSettings m_Emission = new();
        [SerializeField] internal ShapeSettings m_Shape = new();
        [SerializeField] internal SizeSettings m_SizeOverLifetime = new();
        [SerializeField] internal ColorSettings m_ColorOverLifetime = new();
        [SerializeField] internal NoiseSettings m_Noise = new();
        [SerializeField] internal VelocitySettings m_VelocityOverLifetime = new();

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public NoiseModule noise => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private MainSettings S => m_ParticleSystem.m_Main;

            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            /// <summary>Lowering it drops the particles over the new cap at once.</summary>
            public int maxParticles
            {
                get => S.maxParticles;
                set { S.maxParticles = Math.Max(0, value); m_ParticleSystem.Cap(); }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private EmissionSettings S => m_ParticleSystem.m_Emission;

            public bool enabled { get => S.enabled; set { m_ParticleSystem.Simulate(); S.enabled = value; } }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set { m_ParticleSystem.Simulate(); S.rateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get => S.rateOverDistance; set { m_ParticleSystem.Simulate(); S.rateOverDistance = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private ShapeSettings S => m_ParticleSystem.m_Shape;

            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float angle { get => S.angle; set => S.angle = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float radiusThickness { get => S.radiusThickness; set => S.radiusThickness = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private SizeSettings S => m_ParticleSystem.m_SizeOverLifetime;

            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxCurve size { get => S.size; set => S.size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private ColorSettings S => m_ParticleSystem.m_ColorOverLifetime;

            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxGradient color { get => S.color; set => S.color = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal NoiseModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private NoiseSettings S => m_ParticleSystem.m_Noise;

            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxCurve strength { get => S.strength; set => S.strength = value; }
            public float frequency { get => S.frequency; set => S.frequency = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            private VelocitySettings S => m_ParticleSystem.m_VelocityOverLifetime;

            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public ParticleSystemSimulationSpace space { get => S.space; set => S.space = value; }
            public MinMaxCurve x { get => S.x; set => S.x = value; }
            public MinMaxCurve y { get => S.y; set => S.y = value; }
            public MinMaxCurve z { get => S.z; set => S.z = value; }
            public MinMaxCurve orbitalX { get => S.orbitalX; set => S.orbitalX = value; }
            public MinMaxCurve orbitalY { get => S.orbitalY; set => S.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => S.orbitalZ; set => S.orbitalZ = value; }
            public MinMaxCurve radial { get => S.radial; set => S.radial = value; }
        }

        // ---- play state and particles (not copied: a copy starts afresh, playing on awake) ----

        [NonSerialized] private bool _begun;
        [NonSerialized] private bool _playing, _emitting;
        [NonSerialized] private float _playStart, _simTime, _emitDebt;
        [NonSerialized] private Vector3 _lastPos;
        /// <summary>When each live particle dies, on the game clock.</summary>
        [NonSerialized] private readonly List<float> _deaths = new();

        public bool isPlaying { get { Simulate(); return _playing; } }
        public bool isEmitting { get { Simulate(); return _emitting; } }
        public int particleCount { get { Simulate(); return _deaths.Count; } }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Family(withChildren)) ps.PlayOwn();
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.Simulate();
                ps._playing = ps._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._deaths.Clear();
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Family(withChildren)) { ps.Simulate(); ps._deaths.Clear(); }
        }

        /// <summary>Emits count particles at once with the main module's settings.</summary>
        public void Emit(int count)
        {
            Simulate();
            for (int i = 0; i < count; i++) Spawn(Time.time, m_Main.startLifetime.Sample(0f));
        }

        /// <summary>Emits count particles, with the lifetime (and the rest) the parameters set.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Simulate();
            // Only the lifetime is read from the parameters here. Position, velocity, start size
            // and applyShapeToPosition are stored but ignored, unlike Unity, where they shape the
            // emitted particles.
            for (int i = 0; i < count; i++)
                Spawn(Time.time, emitParams.StartLifetimeSet ? emitParams.startLifetime : m_Main.startLifetime.Sample(0f));
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        private void PlayOwn()
        {
            Simulate();
            if (_playing && _emitting) return;
            if (!_playing) { _playStart = Time.time; _emitDebt = 0f; }
            _playing = _emitting = true;
            _lastPos = transform.position;
        }

        private void Spawn(float born, float lifetime)
        {
            if (_deaths.Count >= m_Main.maxParticles || born + lifetime <= Time.time) return;
            _deaths.Add(born + lifetime);
        }

        internal void Cap()
        {
            if (_deaths.Count <= m_Main.maxParticles) return;
            _deaths.Sort();
            _deaths.RemoveRange(0, _deaths.Count - m_Main.maxParticles);
        }

        /// <summary>Brings the system up to the game clock: particles past their lifetime die, a
        /// playing system emits what its rates gave since the last look, a non-looping one stops
        /// emitting at the end of its duration and stops playing once its particles are gone.</summary>
        internal void Simulate()
        {
            float now = Time.time;
            // Play-on-awake takes effect at the first call that reads or changes this system, and
            // emission is counted only from that moment. Unity instead starts playing when the
            // object awakes.
            if (!_begun)
            {
                _begun = true;
                _simTime = now;
                if (m_Main.playOnAwake && gameObject != null && gameObject.activeInHierarchy) PlayOwn();
            }
            float from = _simTime;
            _simTime = now;
            _deaths.RemoveAll(d => d <= now);
            if (!_playing) return;
            if (_emitting && m_Emission.enabled && now > from)
            {
                float until = m_Main.loop ? now : Mathf.Min(now, _playStart + m_Main.duration);
                float span = Mathf.Max(0f, until - from);
                Vector3 pos = transform.position;
                float moved = (pos - _lastPos).magnitude;
                _lastPos = pos;
                float t = m_Main.duration > 0f ? (from - _playStart) % m_Main.duration / m_Main.duration : 0f;
                _emitDebt += m_Emission.rateOverTime.Mean(t) * span + m_Emission.rateOverDistance.Mean(t) * moved;
                int n = (int)_emitDebt;
                _emitDebt -= n;
                // The new particles are born evenly over the span, so the oldest may be dead already.
                for (int i = 0; i < n; i++) Spawn(from + span * (i + 1) / n, m_Main.startLifetime.Sample(t));
            }
            if (!m_Main.loop && now >= _playStart + m_Main.duration)
            {
                _emitting = false;
                if (_deaths.Count == 0) _playing = false;
            }
        }
    }
}
