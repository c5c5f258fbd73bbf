// Stand-in for the Unity engine's renderers, lights, particles, textures, sprites, audio, physics queries
// and key codes (UnityEngine). A plain host: data holders with the members the plugin calls; nothing is drawn
// or played, a PNG header gives a texture its size, and with no world geometry nothing blocks a line.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Components here only hold the values the plugin sets, and a few members do small work that
    /// tests can see: renderers copy their material arrays in and out, a particle system adds its
    /// renderer on Awake, and LayerMask hands out bits in the order names are first asked for.
    /// </summary>
    public enum KeyCode { None, Escape, R }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }
    public enum TextAnchor { MiddleCenter }
    public enum TextAlignment { Center }
    public enum AudioType { MPEG }
    public enum AudioRolloffMode { Linear }
    public enum QueryTriggerInteraction { Ignore }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere }
    public enum ParticleSystemRenderMode { Billboard }
    public enum RenderMode { ScreenSpaceOverlay }

    public class Material : Object
    {
        public Color color = Color.white;

        public Material() { }

        /// <summary>
        /// Only the name and color are copied, whereas Unity's copy constructor also carries over
        /// the shader and every other property.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            color = source.color;
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled = true;
        public int sortingOrder;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        /// <summary>A copy of the array, as the engine hands out; assign to change it.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace = true;
        public LineAlignment alignment;
        public int numCapVertices;
        public float widthMultiplier = 1;
        public LineTextureMode textureMode;
        public Gradient colorGradient;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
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

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public sealed class Light : Component
    {
        public LightType type;
        public Color color = Color.white;
        public float range = 10, intensity = 1;
        public LightShadows shadows;
    }

    /// <summary>A particle system holds its module settings; adding one adds its renderer, as the engine does.</summary>
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float min, max;
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; }
            public static implicit operator MinMaxCurve(float value) => new(value, value);
        }

        public struct MinMaxGradient
        {
            public Color min, max;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { this.min = min; this.max = max; gradient = null; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new() { gradient = gradient };
        }

        public sealed class MainModule
        {
            public bool loop, playOnAwake;
            public MinMaxCurve startLifetime, startSpeed, startSize;
            public MinMaxGradient startColor;
            public int maxParticles;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        public sealed class EmissionModule { public MinMaxCurve rateOverTime; }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public float radius, radiusThickness;
            public Vector3 scale = Vector3.one;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve y;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public bool isPlaying { get; private set; }

        private void Awake() => gameObject.AddComponent<ParticleSystemRenderer>();

        public void Play() => isPlaying = true;
    }

    public sealed class TextMesh : Component
    {
        public TextAnchor anchor;
        public TextAlignment alignment;
        public float characterSize = 1;
        public int fontSize;
        public Color color = Color.white;
        public string text = "";
    }

    public sealed class Camera : Component
    {
        /// <summary>The stand-in renders nothing, so there is no main camera.</summary>
        public static Camera main => null;
    }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Component
    {
        public AudioClip clip;
        public float spatialBlend, minDistance = 1, maxDistance = 500, volume = 1;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode;
        public Color32[] pixels;

        /// <summary>Reads the size from a PNG header; anything else is refused.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };
            // Only a PNG's width and height are read and pixels stays unset, whereas Unity decodes
            // PNG and JPG data into the texture's pixels.
            if (data == null || data.Length < 24 || !signature.SequenceEqual(data[..8])) return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16, 4));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20, 4));
            return true;
        }

        public void SetPixels32(Color32[] colors) => pixels = colors;

        /// <summary>
        /// Does nothing here, whereas Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, pivot = pivot };
    }

    public static class Physics
    {
        /// <summary>There is no world geometry in the stand-in, so nothing blocks the line.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
    }

    public static class LayerMask
    {
        private static readonly List<string> layers = new() { "Default" };

        /// <summary>Each layer name gets its own bit; names are numbered as they are first asked for.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layer in layerNames)
            {
                // A name not yet listed takes the next bit, whereas Unity's GetMask leaves out
                // names that are not defined layers.
                if (!layers.Contains(layer)) layers.Add(layer);
                mask |= 1 << layers.IndexOf(layer);
            }
            return mask;
        }
    }
}
