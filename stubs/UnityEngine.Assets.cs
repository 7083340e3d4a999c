// Stand-in for the Unity engine's assets and media (UnityEngine): bundles, meshes, materials, textures, sound, GUI and animators.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Text bundle lines become textures and prefab trees of GameObjects, each node's optional mesh
    /// size turned into mesh bounds; Material, Animator, AudioSource and GUI hold what is set,
    /// played or drawn in dictionaries and lists for the host to read back.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum EventType { Repaint = 7, Layout = 8 }

    /// <summary>
    /// A bundle file here is plain text, one asset or node per line: "texture path width height",
    /// "prefab path", then that prefab's "node child/path x y z [mesh sx sy sz]".
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject prefab = null;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] part = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (part.Length == 0 || part[0].StartsWith("#")) continue;
                if (part[0] == "texture") bundle.assets[part[1]] = new Texture2D(int.Parse(part[2]), int.Parse(part[3])) { name = Path.GetFileNameWithoutExtension(part[1]) };
                else if (part[0] == "prefab")
                {
                    prefab = new GameObject(Path.GetFileNameWithoutExtension(part[1])) { asset = true };
                    bundle.assets[part[1]] = prefab;
                }
                else if (part[0] == "node") AddNode(prefab, part);
            }
            return bundle;
        }

        static void AddNode(GameObject prefab, string[] part)
        {
            Transform parent = prefab.transform;
            string[] path = part[1].Split('/');
            for (int i = 0; i < path.Length - 1; i++) parent = parent.Find(path[i]);
            GameObject node = new GameObject(path[path.Length - 1]);
            node.transform.SetParent(parent, false);
            node.transform.localPosition = Read(part, 2);
            if (part.Length > 5 && part[5] == "mesh")
            {
                Vector3 size = Read(part, 6);
                node.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = node.name, bounds = new Bounds(Vector3.zero, size) };
                node.AddComponent<MeshRenderer>();
            }
        }

        static Vector3 Read(string[] part, int at)
        {
            return new Vector3(float.Parse(part[at], CultureInfo.InvariantCulture), float.Parse(part[at + 1], CultureInfo.InvariantCulture), float.Parse(part[at + 2], CultureInfo.InvariantCulture));
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return assets.TryGetValue(name, out Object asset) ? asset as T : null;
        }

        /// <summary>
        /// unloadAllLoadedObjects is ignored here, so objects already taken from the bundle stay
        /// alive, unlike Unity, which destroys them when it is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            assets.Clear();
            destroyed = true;
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; internal set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public uint renderingLayerMask { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        // The game ships the HD render pipeline, so its Lit shader is always there.
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader> { { "HDRP/Lit", new Shader { name = "HDRP/Lit" } } };

        public static Shader Find(string name) => Loaded.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public int GetInt(string name) => properties.TryGetValue(name, out object value) && value is float number ? (int)number : 0;
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        internal object Get(string name) => properties.TryGetValue(name, out object value) ? value : null;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;

        /// <summary>
        /// Format, mip chain and linear flag are ignored here, while Unity uses them to lay out the
        /// texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { }

        internal Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        /// <summary>Host side: what the texture holds; blank until something is written.</summary>
        public Color32[] GetPixels32() => pixels == null ? new Color32[width * height] : (Color32[])pixels.Clone();

        /// <summary>
        /// Apply does nothing here, while Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Rect, pivot and pixelsPerUnit are ignored and the sprite keeps only the texture's name,
        /// whereas Unity builds the sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { name = texture.name };
    }

    public sealed class AudioClip : Object
    {
        int samples, channels;
        float[] data;

        /// <summary>Host side: the sample rate the clip was made at.</summary>
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Host side: every sound started, so a run can show what sounded.</summary>
        public static readonly List<(string clip, float volume, Vector3 position)> played = new List<(string, float, Vector3)>();

        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float dopplerLevel { get; set; }
        public float pitch { get; set; }
        public float volume { get; set; } = 1;
        public int priority { get; set; }
        public float spatialBlend { get; set; }
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float spread { get; set; }
        public AudioClip clip { get; set; }
        public float time { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add((clip.name, volume * volumeScale, transform.position));
        /// <summary>
        /// The delay is ignored and the sound is recorded at once, while Unity starts it after
        /// delay seconds.
        /// </summary>
        public void PlayDelayed(float delay) => Play();
        public void Play() => played.Add((clip.name, volume, transform.position));

        // Nothing sounds on after a play here, so there is nothing to stop.
        public void Stop() { }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, while Unity reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        /// <summary>Host side: the textures drawn this frame.</summary>
        public static readonly List<Texture> drawn = new List<Texture>();

        public static Color color { get; set; } = Color.white;

        public static void DrawTexture(Rect position, Texture image) => drawn.Add(image);
    }

    public sealed class Event
    {
        internal Event(EventType type)
        {
            this.type = type;
        }

        public static Event current { get; internal set; } = new Event(EventType.Layout);
        public EventType type { get; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, int> integers = new Dictionary<string, int>();

        public void SetInteger(string name, int value) => integers[name] = value;

        /// <summary>Host side: the value the HUD set, as the screen would show it.</summary>
        public int GetInteger(string name) => integers.TryGetValue(name, out int value) ? value : 0;
    }
}
