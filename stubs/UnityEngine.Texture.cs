// Stand-in for Unity's textures, sprites and renderer (UnityEngine): a Texture2D keeps a real pixel array;
// renderer calls (GL, Shader, Material, RenderTexture drawing) do nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, RFloat = 18 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        /// <summary>False for a texture whose pixels the engine keeps on the GPU only: reads and writes then throw.</summary>
        public bool isReadable { get; set; } = true;

        private void CheckReadable()
        {
            if (!isReadable) throw new UnityException($"Texture '{name}' is not readable.");
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Math.Max(0, Math.Min(width - 1, x));
                y = Math.Max(0, Math.Min(height - 1, y));
            }
            return y * width + x;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return m_pixels[Index(x, y)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != m_pixels.Length) throw new UnityException("SetPixels: array size does not match the texture.");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        /// <summary>Uploads the pixels to the GPU: nothing to do without one.</summary>
        public void Apply() { }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool autoGenerateMips { get; set; } = true;
        public static RenderTexture active { get; set; }
        public bool IsCreated() => true;
        public bool Create() => true;
        public void Release() { }
    }

    public partial class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        /// <summary>The engine's built-in shaders by name; each name gives one shader object.</summary>
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        public Material(Shader shader) { }

        /// <summary>Readies the GPU to draw with this material: nothing to do without one.</summary>
        public bool SetPass(int pass) => true;
        public void SetInt(string name, int value) { }
    }

    /// <summary>Immediate-mode drawing: the stand-in has no GPU, so every call does nothing.</summary>
    public static partial class GL
    {
        public const int QUADS = 7;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static partial class Resources
    {
        /// <summary>Every live object of the type, active or not, that the scene holds.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineHost.FindAll<T>(true).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off }
}
