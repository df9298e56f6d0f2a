// Stand-in for the Unity engine (UnityEngine namespace): assets (textures, fonts, materials, asset bundles), written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Bilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = Enumerable.Repeat(Color.white, width * height).ToArray();
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        /// <summary>
        /// Apply does nothing in this stub, while in Unity it uploads the changed pixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Font : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Always true here, while in Unity it depends on whether the graphics hardware can run the
        /// shader.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// An unknown name gives a new shader with that name in this stub, unlike Unity, where
        /// Shader.Find returns null.
        /// </summary>
        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class ParticleSystemRenderer : Renderer { }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    // Reads the plain text bundle format: one asset a line, the asset path, then the names of the prefab's components.
    public class AssetBundle : Object
    {
        readonly List<(string path, string[] components)> _assets = new();
        readonly Dictionary<string, GameObject> _loaded = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The bytes are read as UTF-8 text, one asset a line, while Unity loads its own binary
        /// bundle format.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var bundle = new AssetBundle { name = "bundle" };
            foreach (var raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                var parts = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#")) continue;
                bundle._assets.Add((parts[0], parts.Skip(1).ToArray()));
            }
            return bundle;
        }

        public string[] GetAllAssetNames() => _assets.Select(a => a.path.ToLowerInvariant()).ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            var asset = _assets.FirstOrDefault(a => string.Equals(a.path, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(a.path), name, StringComparison.OrdinalIgnoreCase));
            if (asset.path == null) return null;
            if (!_loaded.TryGetValue(asset.path, out var prefab) || prefab == null)
            {
                prefab = EngineLoop.NewPrefab(Path.GetFileNameWithoutExtension(asset.path));
                foreach (var typeName in asset.components)
                {
                    var type = ComponentType(typeName);
                    if (type == null) Debug.LogError($"Asset bundle: no component type named {typeName} for {asset.path}");
                    else prefab.AddComponent(type);
                }
                _loaded[asset.path] = prefab;
            }
            return prefab as T ?? (typeof(Component).IsAssignableFrom(typeof(T)) ? prefab.GetComponent<T>() : null);
        }

        static Type ComponentType(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var t = types.FirstOrDefault(x => (x.Name == name || x.FullName == name) && typeof(Component).IsAssignableFrom(x) && !x.IsAbstract);
                if (t != null) return t;
            }
            return null;
        }
    }
}
