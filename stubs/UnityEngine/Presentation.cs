// Stand-in for UnityEngine (not Unity's code): meshes, materials, textures, particles, audio, lights and cameras as plain holders, written from the plug-ins' callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private int[] tris = new int[0];
        private Color[] cols = new Color[0];

        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector2[] uv { get => Copy(uvs); set => uvs = Copy(value); }
        /// <summary>
        /// Assigning triangles leaves bounds as they were in this stub, so bounds change only
        /// through RecalculateBounds or the bounds setter. Unity recalculates bounds when triangles
        /// are assigned.
        /// </summary>
        public int[] triangles { get => Copy(tris); set => tris = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true in this stub. In Unity, a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        /// <summary>
        /// Channels other than 0 are silently dropped in this stub. Unity keeps a separate list for
        /// each UV channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) this.uvs = uvs.ToArray(); }
        /// <summary>
        /// The submesh index is ignored and bounds are not updated. Unity's SetTriangles keeps one
        /// index list per submesh and recalculates bounds by default.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => tris = triangles.ToArray();
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private Dictionary<int, Color> block = new Dictionary<int, Color>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        /// <summary>Unity hands out the renderer's own material; one is made when there is none.</summary>
        public Material material
        {
            // When a shared material is set, it comes back as the same object, not a copy. A
            // change made through it therefore reaches every renderer sharing that material. Unity
            // clones the shared material for this renderer on first access.
            get { if (sharedMaterial == null) sharedMaterial = new Material((Shader)null); return sharedMaterial; }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Only the array is copied, not the materials in it. Unity's materials hands out copies
        /// that belong to this renderer.
        /// </summary>
        public Material[] materials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.colors = new Dictionary<int, Color>(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? new Dictionary<int, Color>() : new Dictionary<int, Color>(properties.colors);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>Every shader name is found (the art is missing, so any name will do).</summary>
        public static Shader Find(string name)
        {
            Shader s;
            // Unity's Shader.Find gives null for a name it does not know. Here a new shader is
            // made and cached for any unknown name.
            if (!found.TryGetValue(name, out s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// This is always true in this stub. Unity answers false when the material's shader lacks
        /// the property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) { Color c; colors.TryGetValue(Shader.PropertyToID(name), out c); return c; }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeV { get; set; }
        private TextureWrapMode wrapModeU;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color(1f, 1f, 1f, 1f);
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says. Unity clamps
        /// or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Min(Math.Max(y, 0), height - 1) * width + Math.Min(Math.Max(x, 0), width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++)
                pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class AnimationCurve
    {
        public float t0, v0, t1, v1;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { t0 = timeStart, v0 = valueStart, t1 = timeEnd, v1 = valueEnd };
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

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, AlwaysSimulate = 3 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1 }

    /// <summary>
    /// Nothing is simulated. Each module is a struct over a settings object of its system, as in
    /// Unity, so <c>var m = ps.main; m.loop = false;</c> sticks.
    /// </summary>
    public class ParticleSystem : Component
    {
        private Particle[] particles = new Particle[0];
        private readonly MainModule.D mainD = new MainModule.D();
        private readonly EmissionModule.D emissionD = new EmissionModule.D();
        private readonly ShapeModule.D shapeD = new ShapeModule.D();
        private readonly VelocityOverLifetimeModule.D velocityD = new VelocityOverLifetimeModule.D();
        private readonly LimitVelocityOverLifetimeModule.D limitD = new LimitVelocityOverLifetimeModule.D();
        private readonly RotationOverLifetimeModule.D rotationD = new RotationOverLifetimeModule.D();
        private readonly ColorOverLifetimeModule.D colorD = new ColorOverLifetimeModule.D();
        private readonly TextureSheetAnimationModule.D sheetD = new TextureSheetAnimationModule.D();

        public bool isPlaying { get; private set; }
        private T Mod<T>(T module) { Own(); return module; }
        public int particleCount => particles.Length;

        public MainModule main => Mod(new MainModule { d = mainD });
        public EmissionModule emission => Mod(new EmissionModule { d = emissionD });
        public ShapeModule shape => Mod(new ShapeModule { d = shapeD });
        public VelocityOverLifetimeModule velocityOverLifetime => Mod(new VelocityOverLifetimeModule { d = velocityD });
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => Mod(new LimitVelocityOverLifetimeModule { d = limitD });
        public RotationOverLifetimeModule rotationOverLifetime => Mod(new RotationOverLifetimeModule { d = rotationD });
        public ColorOverLifetimeModule colorOverLifetime => Mod(new ColorOverLifetimeModule { d = colorD });
        public TextureSheetAnimationModule textureSheetAnimation => Mod(new TextureSheetAnimationModule { d = sheetD });

        private bool withRenderer;

        /// <summary>
        /// A ParticleSystem brings its ParticleSystemRenderer with it, as in Unity. The host's
        /// AddComponent sends Awake to MonoBehaviours only, so the renderer is added at the first
        /// call on the system (the callers call Stop first).
        /// </summary>
        private void Own()
        {
            if (withRenderer || gameObject == null) return;
            withRenderer = true;
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public void Play() { Own(); isPlaying = true; }
        public void Stop() { Own(); isPlaying = false; }

        /// <summary>
        /// withChildren is ignored in this stub, so only this system stops. In Unity, true also
        /// stops every child particle system.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Own();
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles = new Particle[0];
        }

        public void SetParticles(Particle[] particles, int size)
        {
            this.particles = new Particle[Math.Max(0, Math.Min(size, Math.Min(particles.Length, mainD.maxParticles)))];
            Array.Copy(particles, this.particles, this.particles.Length);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public uint randomSeed { get; set; }
            public float remainingLifetime { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }

        public struct Burst
        {
            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
            public Burst(float time, short count) { this.time = time; minCount = maxCount = count; }
        }

        public struct MinMaxCurve
        {
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
        }

        public struct MainModule
        {
            internal sealed class D
            {
                public bool loop = true, playOnAwake = true;
                public float duration = 5f;
                public int maxParticles = 1000;
                public ParticleSystemCullingMode cullingMode;
                public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
                public ParticleSystemSimulationSpace simulationSpace;
                public MinMaxGradient startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 1f));
                public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            }

            internal D d;
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public float duration { get => d.duration; set => d.duration = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemCullingMode cullingMode { get => d.cullingMode; set => d.cullingMode = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            internal sealed class D { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; public Burst[] bursts = new Burst[0]; }

            internal D d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => d.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            internal sealed class D { public bool enabled = true; public float angle = 25f, radius = 1f; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; }

            internal D d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal sealed class D { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }

            internal D d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal sealed class D { public bool enabled; public float dampen; public MinMaxCurve limit = 1f; }

            internal D d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public float dampen { get => d.dampen; set => d.dampen = value; }
            public MinMaxCurve limit { get => d.limit; set => d.limit = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal sealed class D { public bool enabled; public MinMaxCurve z; }

            internal D d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal sealed class D { public bool enabled; public MinMaxGradient color; }

            internal D d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }

        public struct TextureSheetAnimationModule
        {
            internal sealed class D
            {
                public bool enabled;
                public ParticleSystemAnimationType animation;
                public int cycleCount = 1, numTilesX = 1, numTilesY = 1;
                public MinMaxCurve frameOverTime;
            }

            internal D d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemAnimationType animation { get => d.animation; set => d.animation = value; }
            public int cycleCount { get => d.cycleCount; set => d.cycleCount = value; }
            public int numTilesX { get => d.numTilesX; set => d.numTilesX = value; }
            public int numTilesY { get => d.numTilesY; set => d.numTilesY = value; }
            public MinMaxCurve frameOverTime { get => d.frameOverTime; set => d.frameOverTime = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        private float[] data = new float[0];

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n <= 0) return false;
            Array.Copy(data, 0, this.data, at, n);
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public class AudioSource : Behaviour
    {
        private bool paused;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        /// <summary>
        /// Pitch does not change playback length in this stub, because isPlaying times the clip at
        /// its plain length. In Unity, a higher pitch ends the clip sooner.
        /// </summary>
        public float pitch { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        private bool playing;
        private float started;

        /// <summary>A clip that is not looped stops when its length has played (paused time not counted).</summary>
        public bool isPlaying => playing && (loop || clip == null || clip.frequency <= 0 || Time.time - started < (float)clip.samples / clip.frequency);

        public void Play() { playing = true; paused = false; started = Time.time; }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (isPlaying) { playing = false; paused = true; started = Time.time - started; } }
        public void UnPause() { if (paused) { playing = true; paused = false; started = Time.time - started; } }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public class Camera : Behaviour
    {
        private const float FovDeg = 60f;

        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        /// <summary>Host-side: the camera Camera.main returns.</summary>
        public static Camera mainCam;

        /// <summary>
        /// Unity's Camera.main looks up the first enabled camera tagged MainCamera. Here it is only
        /// the stored mainCam, which stays null until the host sets it.
        /// </summary>
        public static Camera main => mainCam;

        /// <summary>Host-side: the rotation the camera rendered the last frame with (between onPreCull and onPostRender).</summary>
        public Quaternion renderedRotation = Quaternion.identity;

        /// <summary>The render step of a frame: nothing is drawn, but each enabled camera gets its callbacks.</summary>
        internal static void Render()
        {
            foreach (Camera c in FindObjectsOfType<Camera>())
            {
                if (!c.enabled) continue;
                onPreCull?.Invoke(c);
                c.renderedRotation = c.transform.rotation;
                onPostRender?.Invoke(c);
            }
        }

        /// <summary>Pinhole projection, 60° vertical field over the screen; z is the distance along forward (negative behind).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            // The vertical field is fixed in this stub. Unity takes it from the camera's
            // adjustable fieldOfView.
            float f = Screen.height * 0.5f / (float)Math.Tan(FovDeg * 0.5 * Math.PI / 180.0);
            float z = Math.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(Screen.width * 0.5f + f * p.x / z, Screen.height * 0.5f + f * p.y / z, p.z);
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
    }
}
