// Stand-in for Unity's assets and scene parts that draw, collide or sound: AssetBundle (reads no
// bundle format, so LoadFromMemory answers null), Texture/Texture2D (holds its pixels), Sprite, Shader,
// Material, Renderer, Collider, PhysicsMaterial, ParticleSystem, AudioSource and LayerMask. They hold
// their settings and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        /// <summary>No bundle format is readable here, so every byte array is refused.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public string[] GetAllAssetNames() => Array.Empty<string>();
        public T LoadAsset<T>(string name) where T : Object => null;
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => Array.Empty<T>();
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24, RGBA32 }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        private readonly TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color[width * height];
        }
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; return true; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// When the array and the texture differ in size, this stub copies only as far as the
        /// shorter one reaches and reports nothing, while Unity reports an error for an array
        /// shorter than the texture.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Empty here, as no GPU copy exists to upload to, so the pixels set before are already
        /// what GetPixels returns.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Unity returns null when no shader has the given name, while this stub always hands back
        /// a new Shader.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    /// <summary>Holds the shader and named properties it is given.</summary>
    public class Material : Object
    {
        private Dictionary<string, object> properties = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            mainTextureOffset = source.mainTextureOffset; mainTextureScale = source.mainTextureScale;
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        /// <summary>
        /// Unity answers whether the material's shader declares the property, while this stub
        /// answers true only for names already set through SetColor, SetFloat or SetTexture.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        private Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
        /// <summary>No shader keyword is ever switched on here, so there is nothing to switch off.</summary>
        public void DisableKeyword(string keyword) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }
    public class MeshRenderer : Renderer { }

    public enum PhysicsMaterialCombine { Average, Multiply }

    public sealed class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public PhysicsMaterial material { get; set; } = new();
    }
    public class BoxCollider : Collider { }
    public class CapsuleCollider : Collider
    {
        public float height { get; set; }
    }

    public sealed class AudioSource : Behaviour { }

    public sealed class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem system;
            public bool loop { get => system.looping; set => system.looping = value; }
        }
        internal bool looping = true, playing;
        public MainModule main => new() { system = this };
        public void Play(bool withChildren) => playing = true;
    }

    public struct LayerMask
    {
        private static readonly List<string> Names = new() { "Default" };

        /// <summary>Every layer name gets its own number (0 to 31) in order of first use; -1 for none.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (Names)
            {
                int layer = Names.IndexOf(layerName);
                // Unity returns -1 for a name not defined in the project's layer settings, while
                // this stub gives each new name the next free number and returns -1 only once all
                // 32 are taken.
                if (layer < 0 && Names.Count < 32) { Names.Add(layerName); layer = Names.Count - 1; }
                return layer;
            }
        }
    }
}
