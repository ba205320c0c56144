// Stand-in for Unity's rendering, particles and audio (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Rendering.HighDefinition): shaders that declare properties, materials that keep
// values, keywords and a render queue, renderers, decal projectors, particle systems that count
// what they emit, cameras and audio sources that start playing. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class DecalProjector : MonoBehaviour
    {
        public Material material;
        public float fadeFactor = 1f;
        public Vector3 size = Vector3.one;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnEnable() { }
    }

    public static class HDMaterial
    {
        /// <summary>
        /// Does nothing here; HDRP's ValidateMaterial resets a material's keywords and passes from
        /// its properties, so values set before the call stay exactly as set.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        private readonly (string name, ShaderPropertyType type)[] properties;
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name; this.properties = properties;
            Known[name] = this;
        }
        // The engine has all its built-in shaders; one not declared by the scene has no properties.
        public static Shader Find(string name) => Known.TryGetValue(name, out Shader s) ? s : new Shader(name);
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int index) => properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        internal bool Has(string property) => System.Array.Exists(properties, p => p.name == property);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        /// <summary>
        /// Fixed at 2000 whatever the shader, whereas a Unity material by default reports its
        /// shader's queue.
        /// </summary>
        public int renderQueue = 2000;
        public Vector2 mainTextureOffset;
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue; mainTextureOffset = source.mainTextureOffset;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords);
        }
        public bool HasProperty(string name) => shader != null && shader.Has(name);
        /// <summary>
        /// A name that was never set, or one stored under another type, reads as zero or default
        /// here; Unity returns the shader's default for the property.
        /// </summary>
        private T Get<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }

    public class ParticleSystem : Component
    {
        private bool loop = true, playOnAwake = true, colorEnabled, emissionEnabled = true, shapeEnabled = true;
        private MinMaxGradient startColor, color;
        private MinMaxCurve startLifetime, startSpeed, startSize;
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float radius = 1f;
        public int particleCount { get; private set; }
        /// <summary>
        /// particleCount only grows, because particles never age or die here; in Unity the count
        /// falls as particles expire.
        /// </summary>
        public void Emit(int count) { particleCount += count; }

        public MainModule main => new MainModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };

        public struct MainModule
        {
            internal ParticleSystem ps;
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public MinMaxGradient color { get => ps.color; set => ps.color = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
        }
        public struct ShapeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.shapeEnabled; set => ps.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.radius; set => ps.radius = value; }
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = default; this.gradient = gradient; }
        }
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
        }
    }

    public class Camera : Behaviour { }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying never goes back to false, since no clip ever finishes here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Play() { isPlaying = true; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) isPlaying = true; }
    }
}
