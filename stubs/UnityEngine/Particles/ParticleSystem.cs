// Stand-in for the Unity engine: particle systems only keep the values they are given.
// Module structs are views: `var m = ps.main; m.startSize = x;` stores x in the system.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemVertexStream
    {
        Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4, UV2 = 5, UV3 = 6, UV4 = 7, AnimBlend = 8, AnimFrame = 9, Center = 10,
        VertexID = 11, SizeX = 12, SizeXY = 13, SizeXYZ = 14, Rotation = 15, Rotation3D = 16, RotationSpeed = 17, RotationSpeed3D = 18,
        Velocity = 19, Speed = 20, AgePercent = 21, InvStartLifetime = 22, StableRandomX = 23, StableRandomXY = 24, StableRandomXYZ = 25,
        StableRandomXYZW = 26, VaryingRandomX = 27, VaryingRandomXY = 28, VaryingRandomXYZ = 29, VaryingRandomXYZW = 30,
        Custom1X = 31, Custom1XY = 32, Custom1XYZ = 33, Custom1XYZW = 34, Custom2X = 35, Custom2XY = 36, Custom2XYZ = 37, Custom2XYZW = 38
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        Dictionary<string, object> m_Values = new Dictionary<string, object>();
        bool m_Playing;
        bool m_Emitting;

        internal T Get<T>(string key, T fallback) => m_Values.TryGetValue(key, out var v) && v is T t ? t : fallback;
        internal void Set<T>(string key, T value) => m_Values[key] = value;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        /// <summary>
        /// Only stored: nothing advances it while the system plays, and setting it does not seek
        /// the simulation as it does in the engine; Stop puts it back to 0.
        /// </summary>
        public float time { get; set; }

        public void Play() => Play(true);

        /// <summary>
        /// Only marks this system, and with withChildren every particle system below it (inactive
        /// ones included), as playing and emitting; no particles are ever spawned, and unlike the
        /// engine's isPlaying and isEmitting these flags can't be read.
        /// </summary>
        public void Play(bool withChildren)
        {
            m_Playing = true;
            m_Emitting = true;
            if (withChildren) foreach (var ps in Children()) { ps.m_Playing = true; ps.m_Emitting = true; }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// stopBehavior is ignored, so StopEmittingAndClear and StopEmitting do the same here; the
        /// stub holds no particles to clear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Playing = false;
            m_Emitting = false;
            time = 0f;
            if (withChildren) foreach (var ps in Children()) { ps.m_Playing = false; ps.m_Emitting = false; ps.time = 0f; }
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// Empty body, where the engine removes all live particles; withChildren is ignored as
        /// well.
        /// </summary>
        public void Clear(bool withChildren) { }

        IEnumerable<ParticleSystem> Children()
        {
            foreach (var ps in gameObject.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != this) yield return ps;
        }

        /// <summary>
        /// Stores the mode, constants and curves it is given but computes nothing: unlike the
        /// engine's type it has no Evaluate and no curveMultiplier, curveMin or curveMax accessors,
        /// so the multiplier and the min curve can't be read back.
        /// </summary>
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_CurveMultiplier;
            AnimationCurve m_CurveMin;
            AnimationCurve m_CurveMax;
            float m_ConstantMin;
            float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant; m_CurveMultiplier = 0f; m_CurveMin = null; m_CurveMax = null;
                m_ConstantMin = 0f; m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants; m_CurveMultiplier = 0f; m_CurveMin = null; m_CurveMax = null;
                m_ConstantMin = min; m_ConstantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMin = null; m_CurveMax = curve;
                m_ConstantMin = 0f; m_ConstantMax = 0f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            {
                m_Mode = ParticleSystemCurveMode.TwoCurves; m_CurveMultiplier = multiplier; m_CurveMin = min; m_CurveMax = max;
                m_ConstantMin = 0f; m_ConstantMax = 0f;
            }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>
        /// Like MinMaxCurve it only stores; the engine's colorMin, colorMax, gradientMin,
        /// gradientMax and Evaluate are not offered, so only the max colour and the max gradient
        /// can be read back.
        /// </summary>
        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode;
            Color m_ColorMin;
            Color m_ColorMax;
            Gradient m_GradientMin;
            Gradient m_GradientMax;

            public MinMaxGradient(Color color) { m_Mode = ParticleSystemGradientMode.Color; m_ColorMin = Color.black; m_ColorMax = color; m_GradientMin = null; m_GradientMax = null; }
            public MinMaxGradient(Color min, Color max) { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; m_GradientMin = null; m_GradientMax = null; }
            public MinMaxGradient(Gradient gradient) { m_Mode = ParticleSystemGradientMode.Gradient; m_ColorMin = Color.black; m_ColorMax = Color.black; m_GradientMin = null; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) { m_Mode = ParticleSystemGradientMode.TwoGradients; m_ColorMin = Color.black; m_ColorMax = Color.black; m_GradientMin = min; m_GradientMax = max; }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        /// <summary>
        /// Keeps only time and count; the engine's burst also carries cycle count, repeat interval
        /// and probability, which this struct neither stores nor exposes.
        /// </summary>
        public struct Burst
        {
            public Burst(float time, short count) { this.time = time; this.count = new MinMaxCurve(count); }
            public Burst(float time, short minCount, short maxCount) { this.time = time; count = new MinMaxCurve(minCount, maxCount); }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem m_PS;
            internal MainModule(ParticleSystem ps) { m_PS = ps; }
            /// <summary>
            /// Each getter returns the value last set for its key or, before any set, the fallback
            /// shown, which follows the engine's defaults for a new system (5 s duration, looping,
            /// 1000 particles, lifetime and speed 5, size 1, white); setters store any value at any
            /// time, including duration while playing, which the engine refuses.
            /// </summary>
            public float duration { get => m_PS.Get("main.duration", 5f); set => m_PS.Set("main.duration", value); }
            public bool loop { get => m_PS.Get("main.loop", true); set => m_PS.Set("main.loop", value); }
            public bool playOnAwake { get => m_PS.Get("main.playOnAwake", true); set => m_PS.Set("main.playOnAwake", value); }
            public int maxParticles { get => m_PS.Get("main.maxParticles", 1000); set => m_PS.Set("main.maxParticles", value); }
            public MinMaxCurve gravityModifier { get => m_PS.Get("main.gravityModifier", new MinMaxCurve(0f)); set => m_PS.Set("main.gravityModifier", value); }
            public ParticleSystemScalingMode scalingMode { get => m_PS.Get("main.scalingMode", ParticleSystemScalingMode.Local); set => m_PS.Set("main.scalingMode", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m_PS.Get("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => m_PS.Set("main.simulationSpace", value); }
            public MinMaxGradient startColor { get => m_PS.Get("main.startColor", new MinMaxGradient(Color.white)); set => m_PS.Set("main.startColor", value); }
            public MinMaxCurve startDelay { get => m_PS.Get("main.startDelay", new MinMaxCurve(0f)); set => m_PS.Set("main.startDelay", value); }
            public MinMaxCurve startLifetime { get => m_PS.Get("main.startLifetime", new MinMaxCurve(5f)); set => m_PS.Set("main.startLifetime", value); }
            public MinMaxCurve startRotation { get => m_PS.Get("main.startRotation", new MinMaxCurve(0f)); set => m_PS.Set("main.startRotation", value); }
            public bool startRotation3D { get => m_PS.Get("main.startRotation3D", false); set => m_PS.Set("main.startRotation3D", value); }
            public MinMaxCurve startRotationX { get => m_PS.Get("main.startRotationX", new MinMaxCurve(0f)); set => m_PS.Set("main.startRotationX", value); }
            public MinMaxCurve startRotationY { get => m_PS.Get("main.startRotationY", new MinMaxCurve(0f)); set => m_PS.Set("main.startRotationY", value); }
            public MinMaxCurve startRotationZ { get => m_PS.Get("main.startRotationZ", new MinMaxCurve(0f)); set => m_PS.Set("main.startRotationZ", value); }
            public MinMaxCurve startSize { get => m_PS.Get("main.startSize", new MinMaxCurve(1f)); set => m_PS.Set("main.startSize", value); }
            public bool startSize3D { get => m_PS.Get("main.startSize3D", false); set => m_PS.Set("main.startSize3D", value); }
            public MinMaxCurve startSizeX { get => m_PS.Get("main.startSizeX", new MinMaxCurve(1f)); set => m_PS.Set("main.startSizeX", value); }
            public MinMaxCurve startSizeY { get => m_PS.Get("main.startSizeY", new MinMaxCurve(1f)); set => m_PS.Set("main.startSizeY", value); }
            public MinMaxCurve startSizeZ { get => m_PS.Get("main.startSizeZ", new MinMaxCurve(1f)); set => m_PS.Set("main.startSizeZ", value); }
            public MinMaxCurve startSpeed { get => m_PS.Get("main.startSpeed", new MinMaxCurve(5f)); set => m_PS.Set("main.startSpeed", value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_PS;
            internal EmissionModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("emission.enabled", true); set => m_PS.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => m_PS.Get("emission.rateOverTime", new MinMaxCurve(10f)); set => m_PS.Set("emission.rateOverTime", value); }
            /// <summary>
            /// The bursts are stored but can't be read back: there is no burstCount or GetBursts as
            /// the engine has.
            /// </summary>
            public void SetBursts(Burst[] bursts) => m_PS.Set("emission.bursts", bursts == null ? new Burst[0] : (Burst[])bursts.Clone());
            public void SetBursts(Burst[] bursts, int size) { var a = new Burst[System.Math.Min(size, bursts?.Length ?? 0)]; if (bursts != null) System.Array.Copy(bursts, a, a.Length); m_PS.Set("emission.bursts", a); }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_PS;
            internal ShapeModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("shape.enabled", true); set => m_PS.Set("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => m_PS.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => m_PS.Set("shape.shapeType", value); }
            public float angle { get => m_PS.Get("shape.angle", 25f); set => m_PS.Set("shape.angle", value); }
            public float arc { get => m_PS.Get("shape.arc", 360f); set => m_PS.Set("shape.arc", value); }
            public float radius { get => m_PS.Get("shape.radius", 1f); set => m_PS.Set("shape.radius", value); }
            public float radiusThickness { get => m_PS.Get("shape.radiusThickness", 1f); set => m_PS.Set("shape.radiusThickness", value); }
            public float randomDirectionAmount { get => m_PS.Get("shape.randomDirectionAmount", 0f); set => m_PS.Set("shape.randomDirectionAmount", value); }
            public Vector3 position { get => m_PS.Get("shape.position", Vector3.zero); set => m_PS.Set("shape.position", value); }
            public Vector3 rotation { get => m_PS.Get("shape.rotation", Vector3.zero); set => m_PS.Set("shape.rotation", value); }
            public Vector3 scale { get => m_PS.Get("shape.scale", Vector3.one); set => m_PS.Set("shape.scale", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem m_PS;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("velocityOverLifetime.enabled", false); set => m_PS.Set("velocityOverLifetime.enabled", value); }
            public ParticleSystemSimulationSpace space { get => m_PS.Get("velocityOverLifetime.space", ParticleSystemSimulationSpace.Local); set => m_PS.Set("velocityOverLifetime.space", value); }
            public MinMaxCurve x { get => m_PS.Get("velocityOverLifetime.x", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.x", value); }
            public MinMaxCurve y { get => m_PS.Get("velocityOverLifetime.y", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.y", value); }
            public MinMaxCurve z { get => m_PS.Get("velocityOverLifetime.z", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.z", value); }
            public MinMaxCurve orbitalX { get => m_PS.Get("velocityOverLifetime.orbitalX", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.orbitalX", value); }
            public MinMaxCurve orbitalY { get => m_PS.Get("velocityOverLifetime.orbitalY", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.orbitalY", value); }
            public MinMaxCurve orbitalZ { get => m_PS.Get("velocityOverLifetime.orbitalZ", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.orbitalZ", value); }
            public MinMaxCurve orbitalOffsetX { get => m_PS.Get("velocityOverLifetime.orbitalOffsetX", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.orbitalOffsetX", value); }
            public MinMaxCurve orbitalOffsetY { get => m_PS.Get("velocityOverLifetime.orbitalOffsetY", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.orbitalOffsetY", value); }
            public MinMaxCurve orbitalOffsetZ { get => m_PS.Get("velocityOverLifetime.orbitalOffsetZ", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.orbitalOffsetZ", value); }
            public MinMaxCurve radial { get => m_PS.Get("velocityOverLifetime.radial", new MinMaxCurve(0f)); set => m_PS.Set("velocityOverLifetime.radial", value); }
            public MinMaxCurve speedModifier { get => m_PS.Get("velocityOverLifetime.speedModifier", new MinMaxCurve(1f)); set => m_PS.Set("velocityOverLifetime.speedModifier", value); }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem m_PS;
            internal RotationOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("rotationOverLifetime.enabled", false); set => m_PS.Set("rotationOverLifetime.enabled", value); }
            public bool separateAxes { get => m_PS.Get("rotationOverLifetime.separateAxes", false); set => m_PS.Set("rotationOverLifetime.separateAxes", value); }
            public MinMaxCurve x { get => m_PS.Get("rotationOverLifetime.x", new MinMaxCurve(0f)); set => m_PS.Set("rotationOverLifetime.x", value); }
            public MinMaxCurve y { get => m_PS.Get("rotationOverLifetime.y", new MinMaxCurve(0f)); set => m_PS.Set("rotationOverLifetime.y", value); }
            public MinMaxCurve z { get => m_PS.Get("rotationOverLifetime.z", new MinMaxCurve(0.7853982f)); set => m_PS.Set("rotationOverLifetime.z", value); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_PS;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("colorOverLifetime.enabled", false); set => m_PS.Set("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => m_PS.Get("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => m_PS.Set("colorOverLifetime.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_PS;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("sizeOverLifetime.enabled", false); set => m_PS.Set("sizeOverLifetime.enabled", value); }
            public MinMaxCurve size { get => m_PS.Get("sizeOverLifetime.size", new MinMaxCurve(1f)); set => m_PS.Set("sizeOverLifetime.size", value); }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem m_PS;
            internal ForceOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("forceOverLifetime.enabled", false); set => m_PS.Set("forceOverLifetime.enabled", value); }
            public ParticleSystemSimulationSpace space { get => m_PS.Get("forceOverLifetime.space", ParticleSystemSimulationSpace.Local); set => m_PS.Set("forceOverLifetime.space", value); }
            public MinMaxCurve x { get => m_PS.Get("forceOverLifetime.x", new MinMaxCurve(0f)); set => m_PS.Set("forceOverLifetime.x", value); }
            public MinMaxCurve y { get => m_PS.Get("forceOverLifetime.y", new MinMaxCurve(0f)); set => m_PS.Set("forceOverLifetime.y", value); }
            public MinMaxCurve z { get => m_PS.Get("forceOverLifetime.z", new MinMaxCurve(0f)); set => m_PS.Set("forceOverLifetime.z", value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem m_PS;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("limitVelocityOverLifetime.enabled", false); set => m_PS.Set("limitVelocityOverLifetime.enabled", value); }
            public MinMaxCurve drag { get => m_PS.Get("limitVelocityOverLifetime.drag", new MinMaxCurve(0f)); set => m_PS.Set("limitVelocityOverLifetime.drag", value); }
            public MinMaxCurve limit { get => m_PS.Get("limitVelocityOverLifetime.limit", new MinMaxCurve(1f)); set => m_PS.Set("limitVelocityOverLifetime.limit", value); }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem m_PS;
            internal CustomDataModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.Get("customData.enabled", false); set => m_PS.Set("customData.enabled", value); }
            /// <summary>
            /// Mode and component count are only stored; the engine's GetMode,
            /// GetVectorComponentCount, SetColor and GetColor are not offered, so only the vectors
            /// can be read back.
            /// </summary>
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => m_PS.Set("customData.mode." + stream, mode);
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => m_PS.Set("customData.count." + stream, count);
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => m_PS.Set("customData.vector." + stream + "." + component, curve);
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => m_PS.Get("customData.vector." + stream + "." + component, new MinMaxCurve(0f));
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        Mesh[] m_Meshes = new Mesh[0];
        List<ParticleSystemVertexStream> m_Streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }

        public Mesh mesh
        {
            get => m_Meshes.Length > 0 ? m_Meshes[0] : null;
            set => m_Meshes = value == null ? new Mesh[0] : new[] { value };
        }

        public int meshCount => m_Meshes.Length;

        public int GetMeshes(Mesh[] meshes)
        {
            int n = System.Math.Min(meshes.Length, m_Meshes.Length);
            for (int i = 0; i < n; i++) meshes[i] = m_Meshes[i];
            return n;
        }

        /// <summary>
        /// Stores a copy of the list; the engine's GetActiveVertexStreams is not offered, so
        /// neither these streams nor the default four can be read back.
        /// </summary>
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => m_Streams = new List<ParticleSystemVertexStream>(streams);
    }
}
