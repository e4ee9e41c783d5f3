// Plain stand-in of Unity's visual and audio types (UnityEngine): renderers, lights, particle
// systems, animators, textures, sprites, materials, shaders, fonts and audio sources. Each keeps
// the values set on it; nothing is drawn, played or animated.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderer (Graphics.cs): A Unity renderer draws itself; this stub only keeps the values set
    /// on it.
    /// </summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class AudioSource : Behaviour { }

    public class Texture : Object
    {
        public int width, height;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture2D : Texture
    {
        Color[] m_pixels;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        /// <summary>
        /// SetPixel (Graphics.cs): Unlike Unity's texture, which lays each pixel on a GPU image,
        /// this stub only writes into a local array at y * width + x.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { m_pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        /// <summary>
        /// Apply (Graphics.cs): The body is empty. Unity's Apply uploads the changed pixels to the
        /// GPU, so anything that reads the texture back sees no upload here.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public class Shader : Object
    {
        // The host has every shader that is asked for.
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public Shader shader;
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// HasProperty (Graphics.cs): This stub ignores the property name and answers true for any
        /// name whenever a shader is set. Unity answers true only if that shader declares the named
        /// property.
        /// </summary>
        public bool HasProperty(string property) { return shader != null; }
        public void SetColor(string property, Color c) { m_colors[property] = c; }
    }

    public class Font : Object { }

    // ---------------------------------------------------------------- particles

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Circle = 10 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }

    public class AnimationCurve
    {
        public float startTime, startValue, endTime, endValue;

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve { startTime = timeStart, startValue = valueStart, endTime = timeEnd, endValue = valueEnd };
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys;
        public GradientAlphaKey[] alphaKeys;
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, multiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = multiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; multiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f, gravityModifier;
            public MinMaxCurve startLifetime, startSpeed, startSize;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime;
            public Burst[] bursts = new Burst[0];
            public void SetBursts(Burst[] value) { bursts = value; }
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float radius = 1f, radiusThickness = 1f;
            public Vector3 rotation;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, orbitalY, radial;
        }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public bool isPlaying { get; private set; }

        internal override void OnAdded()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        // A copy gets the original's renderer copied beside it.
        internal override void OnCopied() { }

        public void Play() { isPlaying = true; }
        /// <summary>
        /// ParticleSystem.Stop (Graphics.cs): This stub ignores both arguments and only clears
        /// isPlaying. In Unity, StopEmittingAndClear also removes live particles, and withChildren
        /// stops child systems as well.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; }
    }

    // ---------------------------------------------------------------- animation

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
    }

    public class AnimationEvent
    {
        public string functionName;
        public string stringParameter;
        public Object objectReferenceParameter;
        public SendMessageOptions messageOptions;
        public AnimatorStateInfo animatorStateInfo;
    }

    public class AnimationClip : Object
    {
        public AnimationEvent[] events = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    /// <summary>Stores parameters and their values; it plays nothing and fires no events.</summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion, logWarnings = true, fireEvents = true;
        public AnimatorCullingMode cullingMode;
        List<AnimatorControllerParameter> m_parameters = new List<AnimatorControllerParameter>();
        Dictionary<int, float> m_values = new Dictionary<int, float>();

        public AnimatorControllerParameter[] parameters => m_parameters.ToArray();

        public static int StringToHash(string name) { return name.GetStableHashCode(); }

        /// <summary>Stand-in only: the controller's parameters, as a creature's art would give them.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            m_parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        public void SetFloat(int id, float value) { m_values[id] = value; }
        public float GetFloat(int id) { float v; return m_values.TryGetValue(id, out v) ? v : 0f; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public void SetBool(int id, bool value) { m_values[id] = value ? 1f : 0f; }
        public bool GetBool(string name) { return GetFloat(name) != 0f; }
        /// <summary>
        /// SetTrigger (Graphics.cs): The value stays 1 until it is overwritten. Unity resets a
        /// trigger once a transition consumes it, but nothing here consumes it.
        /// </summary>
        public void SetTrigger(int id) { m_values[id] = 1f; }
        /// <summary>
        /// GetCurrentAnimatorStateInfo (Graphics.cs): This stub always returns a default state with
        /// fullPathHash 0 and ignores the layer. Unity describes the state actually playing on that
        /// layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return new AnimatorStateInfo(); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) { return new AnimatorStateInfo(); }

        internal override Component CloneFor(GameObject go)
        {
            Animator a = (Animator)base.CloneFor(go);
            a.m_parameters = new List<AnimatorControllerParameter>(m_parameters);
            a.m_values = new Dictionary<int, float>(m_values);
            return a;
        }
    }
}
