// Stand-in for Unity's ParticleSystem and its modules (UnityEngine.ParticleSystemModule): every module setting is held on the
// system and read back; particles are only held (emitted, listed, cleared), never simulated or drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemShapeType { Sphere = 0, SphereShell = 1, Hemisphere = 2, HemisphereShell = 3, Cone = 4, Box = 5, Mesh = 6, ConeShell = 7, ConeVolume = 8, ConeVolumeShell = 9, Circle = 10, CircleEdge = 11, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemTrailMode { PerParticle, Ribbon }
    public enum ParticleSystemTrailTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemInheritVelocityMode { Initial, Current }

    [RequireComponent(typeof(ParticleSystemRenderer))] // as in the engine: a particle system comes with its renderer
    public partial class ParticleSystem
    {
        readonly Dictionary<string, object> m_settings = new Dictionary<string, object>();
        readonly List<Particle> m_particles = new List<Particle>();
        bool? m_playing; bool m_paused;
        internal T G<T>(string key, T def) { return m_settings.TryGetValue(key, out var v) && v is T t ? t : def; }
        internal void S<T>(string key, T value) { m_settings[key] = value; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ExternalForcesModule externalForces => new ExternalForcesModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public LightsModule lights => new LightsModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        public bool isPlaying => !m_paused && (m_playing ?? (main.playOnAwake && gameObject != null && gameObject.activeInHierarchy));
        /// <summary>
        /// Only stores what is assigned, unlike Unity, where the playback time advances while the
        /// system plays; nothing here ever changes it, so particles left after Stop with
        /// StopEmitting stay listed until Clear or SetParticles.
        /// </summary>
        public float time { get; set; }
        public uint randomSeed { get; set; }
        IEnumerable<ParticleSystem> Systems(bool withChildren) { return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }; }
        /// <summary>
        /// Only sets the playing and paused flags, unlike Unity, where a playing system then emits
        /// from the emission module's rate and bursts; here particles appear only through Emit or
        /// SetParticles.
        /// </summary>
        public void Play() { Play(true); }
        public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) { s.m_playing = true; s.m_paused = false; } }
        public void Pause() { Pause(true); }
        public void Pause(bool withChildren) { foreach (var s in Systems(withChildren)) s.m_paused = true; }
        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren)) { s.m_playing = false; s.m_paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.m_particles.Clear(); }
        }
        public void Clear() { Clear(true); }
        public void Clear(bool withChildren) { foreach (var s in Systems(withChildren)) s.m_particles.Clear(); }
        /// <summary>
        /// Unlike Unity, which places each particle by the shape module, gives it a start speed
        /// along the shape's direction and picks random values between the curve limits, every
        /// particle here gets zero velocity, the transform position (World space) or the origin,
        /// and always the upper constant of startLifetime and startSize and the upper color of
        /// startColor, whatever their mode.
        /// </summary>
        public void Emit(int count)
        {
            var m = main;
            for (int i = 0; i < count && m_particles.Count < m.maxParticles; i++)
                m_particles.Add(new Particle { position = m.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero, startLifetime = m.startLifetime.constant, remainingLifetime = m.startLifetime.constant, startSize = m.startSize.constant, startColor = m.startColor.color });
        }
        /// <summary>
        /// The new particles are made by Emit(count) and then overwritten only for the fields whose
        /// setters were called; rotation, angularVelocity, randomSeed and applyShapeToPosition are
        /// ignored here, unlike Unity, which applies them.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            var before = m_particles.Count; Emit(count);
            for (int i = before; i < m_particles.Count; i++)
            {
                var p = m_particles[i];
                if (emitParams.m_position) p.position = emitParams.position;
                if (emitParams.m_velocity) p.velocity = emitParams.velocity;
                if (emitParams.m_size) p.startSize = emitParams.startSize;
                if (emitParams.m_lifetime) { p.startLifetime = emitParams.startLifetime; p.remainingLifetime = emitParams.startLifetime; }
                if (emitParams.m_color) p.startColor = emitParams.startColor;
                m_particles[i] = p;
            }
        }
        public int GetParticles(Particle[] particles) { int n = Math.Min(particles.Length, m_particles.Count); m_particles.CopyTo(0, particles, 0, n); return n; }
        /// <summary>
        /// The return value counts min(size, particle count), but it is copied into a new array, so
        /// the caller's array is left unchanged here, unlike Unity, which fills the array it is
        /// given.
        /// </summary>
        public int GetParticles(Particle[] particles, int size) { return GetParticles(particles.Take(size).ToArray()); }
        public void SetParticles(Particle[] particles) { SetParticles(particles, particles.Length); }
        public void SetParticles(Particle[] particles, int size) { m_particles.Clear(); m_particles.AddRange(particles.Take(size)); }
        /// <summary>
        /// Here offset skips that many entries of the input array and the whole particle list is
        /// then replaced, unlike Unity, where offset is the index in the system's own particle list
        /// at which writing starts.
        /// </summary>
        public void SetParticles(Particle[] particles, int size, int offset) { SetParticles(particles.Skip(offset).ToArray(), size); }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public float duration { get => p.G("main.duration", 5f); set => p.S("main.duration", value); }
            public bool loop { get => p.G("main.loop", true); set => p.S("main.loop", value); }
            public bool prewarm { get => p.G("main.prewarm", false); set => p.S("main.prewarm", value); }
            public MinMaxCurve startDelay { get => p.G("main.startDelay", (MinMaxCurve)0f); set => p.S("main.startDelay", value); }
            public MinMaxCurve startLifetime { get => p.G("main.startLifetime", (MinMaxCurve)5f); set => p.S("main.startLifetime", value); }
            public MinMaxCurve startSpeed { get => p.G("main.startSpeed", (MinMaxCurve)5f); set => p.S("main.startSpeed", value); }
            public MinMaxCurve startSize { get => p.G("main.startSize", (MinMaxCurve)1f); set => p.S("main.startSize", value); }
            public float startSizeMultiplier { get => p.G("main.startSizeMultiplier", 1f); set => p.S("main.startSizeMultiplier", value); }
            public bool startSize3D { get => p.G("main.startSize3D", false); set => p.S("main.startSize3D", value); }
            public MinMaxCurve startRotation { get => p.G("main.startRotation", (MinMaxCurve)0f); set => p.S("main.startRotation", value); }
            public bool startRotation3D { get => p.G("main.startRotation3D", false); set => p.S("main.startRotation3D", value); }
            public MinMaxGradient startColor { get => p.G("main.startColor", new MinMaxGradient(Color.white)); set => p.S("main.startColor", value); }
            public MinMaxCurve gravityModifier { get => p.G("main.gravityModifier", (MinMaxCurve)0f); set => p.S("main.gravityModifier", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => p.G("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => p.S("main.simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => p.G("main.scalingMode", ParticleSystemScalingMode.Local); set => p.S("main.scalingMode", value); }
            public bool playOnAwake { get => p.G("main.playOnAwake", true); set => p.S("main.playOnAwake", value); }
            public int maxParticles { get => p.G("main.maxParticles", 1000); set => p.S("main.maxParticles", value); }
            public ParticleSystemCullingMode cullingMode { get => p.G("main.cullingMode", ParticleSystemCullingMode.Automatic); set => p.S("main.cullingMode", value); }
            public ParticleSystemStopAction stopAction { get => p.G("main.stopAction", ParticleSystemStopAction.None); set => p.S("main.stopAction", value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("emission.enabled", true); set => p.S("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => p.G("emission.rateOverTime", (MinMaxCurve)10f); set => p.S("emission.rateOverTime", value); }
            public MinMaxCurve rateOverDistance { get => p.G("emission.rateOverDistance", (MinMaxCurve)0f); set => p.S("emission.rateOverDistance", value); }
            public int burstCount => p.G<Burst[]>("emission.bursts", new Burst[0]).Length;
            public void SetBursts(Burst[] bursts) { p.S("emission.bursts", (Burst[])bursts.Clone()); }
            public void SetBursts(Burst[] bursts, int size) { p.S("emission.bursts", bursts.Take(size).ToArray()); }
            public int GetBursts(Burst[] bursts) { var b = p.G<Burst[]>("emission.bursts", new Burst[0]); Array.Copy(b, bursts, Math.Min(b.Length, bursts.Length)); return b.Length; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("shape.enabled", true); set => p.S("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => p.G("shape.shapeType", ParticleSystemShapeType.Cone); set => p.S("shape.shapeType", value); }
            public float radius { get => p.G("shape.radius", 1f); set => p.S("shape.radius", value); }
            public float radiusThickness { get => p.G("shape.radiusThickness", 1f); set => p.S("shape.radiusThickness", value); }
            public float angle { get => p.G("shape.angle", 25f); set => p.S("shape.angle", value); }
            public float arc { get => p.G("shape.arc", 360f); set => p.S("shape.arc", value); }
            public float length { get => p.G("shape.length", 5f); set => p.S("shape.length", value); }
            public Vector3 position { get => p.G("shape.position", Vector3.zero); set => p.S("shape.position", value); }
            public Vector3 rotation { get => p.G("shape.rotation", Vector3.zero); set => p.S("shape.rotation", value); }
            public Vector3 scale { get => p.G("shape.scale", Vector3.one); set => p.S("shape.scale", value); }
            public Mesh mesh { get => p.G<Mesh>("shape.mesh", null); set => p.S("shape.mesh", value); }
            public MeshRenderer meshRenderer { get => p.G<MeshRenderer>("shape.meshRenderer", null); set => p.S("shape.meshRenderer", value); }
            public ParticleSystemMeshShapeType meshShapeType { get => p.G("shape.meshShapeType", ParticleSystemMeshShapeType.Vertex); set => p.S("shape.meshShapeType", value); }
            public float normalOffset { get => p.G("shape.normalOffset", 0f); set => p.S("shape.normalOffset", value); }
            public bool alignToDirection { get => p.G("shape.alignToDirection", false); set => p.S("shape.alignToDirection", value); }
            public float randomDirectionAmount { get => p.G("shape.randomDirectionAmount", 0f); set => p.S("shape.randomDirectionAmount", value); }
            public float sphericalDirectionAmount { get => p.G("shape.sphericalDirectionAmount", 0f); set => p.S("shape.sphericalDirectionAmount", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal VelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("velocityOverLifetime.enabled", false); set => p.S("velocityOverLifetime.enabled", value); }
            public MinMaxCurve x { get => p.G("velocityOverLifetime.x", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.x", value); }
            public MinMaxCurve y { get => p.G("velocityOverLifetime.y", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.y", value); }
            public MinMaxCurve z { get => p.G("velocityOverLifetime.z", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.z", value); }
            public float xMultiplier { get => p.G("velocityOverLifetime.xMultiplier", 1f); set => p.S("velocityOverLifetime.xMultiplier", value); }
            public float yMultiplier { get => p.G("velocityOverLifetime.yMultiplier", 1f); set => p.S("velocityOverLifetime.yMultiplier", value); }
            public float zMultiplier { get => p.G("velocityOverLifetime.zMultiplier", 1f); set => p.S("velocityOverLifetime.zMultiplier", value); }
            public MinMaxCurve orbitalX { get => p.G("velocityOverLifetime.orbitalX", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.orbitalX", value); }
            public MinMaxCurve orbitalY { get => p.G("velocityOverLifetime.orbitalY", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.orbitalY", value); }
            public MinMaxCurve orbitalZ { get => p.G("velocityOverLifetime.orbitalZ", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.orbitalZ", value); }
            public MinMaxCurve radial { get => p.G("velocityOverLifetime.radial", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.radial", value); }
            public MinMaxCurve speedModifier { get => p.G("velocityOverLifetime.speedModifier", (MinMaxCurve)1f); set => p.S("velocityOverLifetime.speedModifier", value); }
            public MinMaxCurve orbitalOffsetX { get => p.G("velocityOverLifetime.orbitalOffsetX", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.orbitalOffsetX", value); }
            public MinMaxCurve orbitalOffsetY { get => p.G("velocityOverLifetime.orbitalOffsetY", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.orbitalOffsetY", value); }
            public MinMaxCurve orbitalOffsetZ { get => p.G("velocityOverLifetime.orbitalOffsetZ", (MinMaxCurve)0f); set => p.S("velocityOverLifetime.orbitalOffsetZ", value); }
            public ParticleSystemSimulationSpace space { get => p.G("velocityOverLifetime.space", ParticleSystemSimulationSpace.Local); set => p.S("velocityOverLifetime.space", value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal LimitVelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("limitVelocityOverLifetime.enabled", false); set => p.S("limitVelocityOverLifetime.enabled", value); }
            public MinMaxCurve limit { get => p.G("limitVelocityOverLifetime.limit", (MinMaxCurve)1f); set => p.S("limitVelocityOverLifetime.limit", value); }
            public float dampen { get => p.G("limitVelocityOverLifetime.dampen", 0f); set => p.S("limitVelocityOverLifetime.dampen", value); }
            public MinMaxCurve drag { get => p.G("limitVelocityOverLifetime.drag", (MinMaxCurve)0f); set => p.S("limitVelocityOverLifetime.drag", value); }
            public bool separateAxes { get => p.G("limitVelocityOverLifetime.separateAxes", false); set => p.S("limitVelocityOverLifetime.separateAxes", value); }
        }

        public struct InheritVelocityModule
        {
            readonly ParticleSystem p;
            internal InheritVelocityModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("inheritVelocity.enabled", false); set => p.S("inheritVelocity.enabled", value); }
            public ParticleSystemInheritVelocityMode mode { get => p.G("inheritVelocity.mode", ParticleSystemInheritVelocityMode.Initial); set => p.S("inheritVelocity.mode", value); }
            public MinMaxCurve curve { get => p.G("inheritVelocity.curve", (MinMaxCurve)0f); set => p.S("inheritVelocity.curve", value); }
            public float curveMultiplier { get => p.G("inheritVelocity.curveMultiplier", 1f); set => p.S("inheritVelocity.curveMultiplier", value); }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ForceOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("forceOverLifetime.enabled", false); set => p.S("forceOverLifetime.enabled", value); }
            public MinMaxCurve x { get => p.G("forceOverLifetime.x", (MinMaxCurve)0f); set => p.S("forceOverLifetime.x", value); }
            public MinMaxCurve y { get => p.G("forceOverLifetime.y", (MinMaxCurve)0f); set => p.S("forceOverLifetime.y", value); }
            public MinMaxCurve z { get => p.G("forceOverLifetime.z", (MinMaxCurve)0f); set => p.S("forceOverLifetime.z", value); }
            public ParticleSystemSimulationSpace space { get => p.G("forceOverLifetime.space", ParticleSystemSimulationSpace.Local); set => p.S("forceOverLifetime.space", value); }
        }

        public struct ExternalForcesModule
        {
            readonly ParticleSystem p;
            internal ExternalForcesModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("externalForces.enabled", false); set => p.S("externalForces.enabled", value); }
            public float multiplier { get => p.G("externalForces.multiplier", 1f); set => p.S("externalForces.multiplier", value); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("colorOverLifetime.enabled", false); set => p.S("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => p.G("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => p.S("colorOverLifetime.color", value); }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem p;
            internal ColorBySpeedModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("colorBySpeed.enabled", false); set => p.S("colorBySpeed.enabled", value); }
            public MinMaxGradient color { get => p.G("colorBySpeed.color", new MinMaxGradient(Color.white)); set => p.S("colorBySpeed.color", value); }
            public Vector2 range { get => p.G("colorBySpeed.range", new Vector2(0, 1)); set => p.S("colorBySpeed.range", value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("sizeOverLifetime.enabled", false); set => p.S("sizeOverLifetime.enabled", value); }
            public MinMaxCurve size { get => p.G("sizeOverLifetime.size", (MinMaxCurve)1f); set => p.S("sizeOverLifetime.size", value); }
            public bool separateAxes { get => p.G("sizeOverLifetime.separateAxes", false); set => p.S("sizeOverLifetime.separateAxes", value); }
            public MinMaxCurve x { get => p.G("sizeOverLifetime.x", (MinMaxCurve)1f); set => p.S("sizeOverLifetime.x", value); }
            public MinMaxCurve y { get => p.G("sizeOverLifetime.y", (MinMaxCurve)1f); set => p.S("sizeOverLifetime.y", value); }
            public MinMaxCurve z { get => p.G("sizeOverLifetime.z", (MinMaxCurve)1f); set => p.S("sizeOverLifetime.z", value); }
        }

        public struct SizeBySpeedModule
        {
            readonly ParticleSystem p;
            internal SizeBySpeedModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("sizeBySpeed.enabled", false); set => p.S("sizeBySpeed.enabled", value); }
            public MinMaxCurve size { get => p.G("sizeBySpeed.size", (MinMaxCurve)1f); set => p.S("sizeBySpeed.size", value); }
            public Vector2 range { get => p.G("sizeBySpeed.range", new Vector2(0, 1)); set => p.S("sizeBySpeed.range", value); }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal RotationOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("rotationOverLifetime.enabled", false); set => p.S("rotationOverLifetime.enabled", value); }
            public MinMaxCurve x { get => p.G("rotationOverLifetime.x", (MinMaxCurve)0f); set => p.S("rotationOverLifetime.x", value); }
            public MinMaxCurve y { get => p.G("rotationOverLifetime.y", (MinMaxCurve)0f); set => p.S("rotationOverLifetime.y", value); }
            public MinMaxCurve z { get => p.G("rotationOverLifetime.z", (MinMaxCurve)0f); set => p.S("rotationOverLifetime.z", value); }
            public float zMultiplier { get => p.G("rotationOverLifetime.zMultiplier", 1f); set => p.S("rotationOverLifetime.zMultiplier", value); }
            public bool separateAxes { get => p.G("rotationOverLifetime.separateAxes", false); set => p.S("rotationOverLifetime.separateAxes", value); }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem p;
            internal NoiseModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("noise.enabled", false); set => p.S("noise.enabled", value); }
            public MinMaxCurve strength { get => p.G("noise.strength", (MinMaxCurve)1f); set => p.S("noise.strength", value); }
            public float strengthMultiplier { get => p.G("noise.strengthMultiplier", 1f); set => p.S("noise.strengthMultiplier", value); }
            public float frequency { get => p.G("noise.frequency", 0.5f); set => p.S("noise.frequency", value); }
            public MinMaxCurve scrollSpeed { get => p.G("noise.scrollSpeed", (MinMaxCurve)0f); set => p.S("noise.scrollSpeed", value); }
            public bool damping { get => p.G("noise.damping", true); set => p.S("noise.damping", value); }
            public ParticleSystemNoiseQuality quality { get => p.G("noise.quality", ParticleSystemNoiseQuality.High); set => p.S("noise.quality", value); }
            public bool separateAxes { get => p.G("noise.separateAxes", false); set => p.S("noise.separateAxes", value); }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem p;
            internal CollisionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("collision.enabled", false); set => p.S("collision.enabled", value); }
            public ParticleSystemCollisionType type { get => p.G("collision.type", ParticleSystemCollisionType.Planes); set => p.S("collision.type", value); }
            public ParticleSystemCollisionMode mode { get => p.G("collision.mode", ParticleSystemCollisionMode.Collision3D); set => p.S("collision.mode", value); }
            public ParticleSystemCollisionQuality quality { get => p.G("collision.quality", ParticleSystemCollisionQuality.High); set => p.S("collision.quality", value); }
            public MinMaxCurve bounce { get => p.G("collision.bounce", (MinMaxCurve)1f); set => p.S("collision.bounce", value); }
            public MinMaxCurve dampen { get => p.G("collision.dampen", (MinMaxCurve)0f); set => p.S("collision.dampen", value); }
            public MinMaxCurve lifetimeLoss { get => p.G("collision.lifetimeLoss", (MinMaxCurve)0f); set => p.S("collision.lifetimeLoss", value); }
            public LayerMask collidesWith { get => p.G("collision.collidesWith", (LayerMask)(-1)); set => p.S("collision.collidesWith", value); }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem p;
            internal SubEmittersModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("subEmitters.enabled", false); set => p.S("subEmitters.enabled", value); }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem p;
            internal TextureSheetAnimationModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("textureSheetAnimation.enabled", false); set => p.S("textureSheetAnimation.enabled", value); }
            public int cycleCount { get => p.G("textureSheetAnimation.cycleCount", 1); set => p.S("textureSheetAnimation.cycleCount", value); }
        }

        public struct LightsModule
        {
            readonly ParticleSystem p;
            internal LightsModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("lights.enabled", false); set => p.S("lights.enabled", value); }
            public Light light { get => p.G<Light>("lights.light", null); set => p.S("lights.light", value); }
            public float ratio { get => p.G("lights.ratio", 0f); set => p.S("lights.ratio", value); }
        }

        public struct TrailModule
        {
            readonly ParticleSystem p;
            internal TrailModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("trails.enabled", false); set => p.S("trails.enabled", value); }
            public ParticleSystemTrailMode mode { get => p.G("trails.mode", ParticleSystemTrailMode.PerParticle); set => p.S("trails.mode", value); }
            public float ratio { get => p.G("trails.ratio", 1f); set => p.S("trails.ratio", value); }
            public MinMaxCurve lifetime { get => p.G("trails.lifetime", (MinMaxCurve)1f); set => p.S("trails.lifetime", value); }
            public float minVertexDistance { get => p.G("trails.minVertexDistance", 0.2f); set => p.S("trails.minVertexDistance", value); }
            public bool worldSpace { get => p.G("trails.worldSpace", false); set => p.S("trails.worldSpace", value); }
            public bool dieWithParticles { get => p.G("trails.dieWithParticles", true); set => p.S("trails.dieWithParticles", value); }
            public bool sizeAffectsWidth { get => p.G("trails.sizeAffectsWidth", true); set => p.S("trails.sizeAffectsWidth", value); }
            public bool inheritParticleColor { get => p.G("trails.inheritParticleColor", true); set => p.S("trails.inheritParticleColor", value); }
            public MinMaxGradient colorOverLifetime { get => p.G("trails.colorOverLifetime", new MinMaxGradient(Color.white)); set => p.S("trails.colorOverLifetime", value); }
            public MinMaxGradient colorOverTrail { get => p.G("trails.colorOverTrail", new MinMaxGradient(Color.white)); set => p.S("trails.colorOverTrail", value); }
            public float widthOverTrailMultiplier { get => p.G("trails.widthOverTrailMultiplier", 1f); set => p.S("trails.widthOverTrailMultiplier", value); }
            public MinMaxCurve widthOverTrail { get => p.G("trails.widthOverTrail", (MinMaxCurve)1f); set => p.S("trails.widthOverTrail", value); }
            public ParticleSystemTrailTextureMode textureMode { get => p.G("trails.textureMode", ParticleSystemTrailTextureMode.Stretch); set => p.S("trails.textureMode", value); }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem p;
            internal CustomDataModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("customData.enabled", false); set => p.S("customData.enabled", value); }
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) { p.S("customData.mode" + stream, mode); }
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) { p.S("customData.color" + stream, gradient); }
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) { return p.G("customData.color" + stream, new MinMaxGradient(Color.white)); }
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) { p.S("customData.vector" + stream + component, curve); }
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) { return p.G("customData.vector" + stream + component, new MinMaxCurve(0f)); }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
            public float Evaluate(float time) { return Evaluate(time, 1f); }
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0, curveMax?.Evaluate(time) ?? 0, lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
            public Color Evaluate(float time) { return Evaluate(time, 1f); }
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: case ParticleSystemGradientMode.RandomColor: return gradientMax?.Evaluate(time) ?? Color.white;
                    case ParticleSystemGradientMode.TwoGradients: return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    default: return colorMax;
                }
            }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount)) { this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
            public Burst(float time, MinMaxCurve count) : this() { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) : this(time, count) { this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            /// <summary>
            /// Always reads back a uniform size, and the setter keeps only x, so y and z are
            /// dropped, unlike Unity, where a particle holds three separate size components.
            /// </summary>
            public Vector3 startSize3D { get => new Vector3(startSize, startSize, startSize); set => startSize = value.x; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
        }

        public struct EmitParams
        {
            internal bool m_position, m_velocity, m_size, m_lifetime, m_color;
            Vector3 m_pos, m_vel; float m_sz, m_life; Color32 m_col;
            public Vector3 position { get => m_pos; set { m_pos = value; m_position = true; } }
            public Vector3 velocity { get => m_vel; set { m_vel = value; m_velocity = true; } }
            public float startSize { get => m_sz; set { m_sz = value; m_size = true; } }
            /// <summary>
            /// As on Particle, only x is kept and the getter repeats it on all three axes, unlike
            /// Unity, where the three components stay separate.
            /// </summary>
            public Vector3 startSize3D { get => new Vector3(m_sz, m_sz, m_sz); set => startSize = value.x; }
            public float startLifetime { get => m_life; set { m_life = value; m_lifetime = true; } }
            public Color32 startColor { get => m_col; set { m_col = value; m_color = true; } }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }

    public partial class ParticleSystemRenderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public bool allowRoll { get; set; } = true;
        public float cameraVelocityScale { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;
        public float minParticleSize { get; set; }
        public Vector3 pivot { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
    }

    public partial class ParticleSystemForceField
    {
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public Vector3 length { get; set; }
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; }
    }
}
