// Stand-in for the Unity API (UnityEngine): textures that keep their pixels (RGBA8, rows from the bottom), with real PNG and JPEG files, and sprites.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal byte[] m_pixels;

        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        // Four bytes a pixel, RGBA, the bottom row first; blank (all zero) until written.
        internal byte[] Pixels => m_pixels ??= new byte[m_width * m_height * 4];

        internal void Fill(Color color)
        {
            var pixels = Pixels;
            byte r = To8(color.r), g = To8(color.g), b = To8(color.b), a = To8(color.a);
            for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = r; pixels[i + 1] = g; pixels[i + 2] = b; pixels[i + 3] = a; }
        }

        internal static byte To8(float value) => (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
    }

    public class Texture2D : Texture
    {
        TextureFormat m_format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be greater than zero.");
            m_width = width;
            m_height = height;
            m_format = textureFormat;
            if (textureFormat != TextureFormat.RGBA32) Fill(new Color(0f, 0f, 0f, 1f));
        }

        // What the format keeps of a colour: R8 only red, RGB24 no alpha.
        void Put(int index, byte r, byte g, byte b, byte a)
        {
            var pixels = Pixels;
            pixels[index] = r;
            pixels[index + 1] = m_format == TextureFormat.R8 ? (byte)0 : g;
            pixels[index + 2] = m_format == TextureFormat.R8 ? (byte)0 : b;
            pixels[index + 3] = m_format == TextureFormat.RGBA32 ? a : (byte)255;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_width * m_height)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++)
                Put(i * 4, To8(colors[i].r), To8(colors[i].g), To8(colors[i].b), To8(colors[i].a));
        }

        // The raw bytes in the texture's own format: one a pixel for R8, three for RGB24, four for RGBA32.
        public void SetPixelData<T>(T[] data, int mipLevel) where T : struct
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan());
            int size = m_format == TextureFormat.R8 ? 1 : m_format == TextureFormat.RGB24 ? 3 : 4;
            if (mipLevel != 0 || bytes.Length < m_width * m_height * size)
                throw new ArgumentException("SetPixelData: the data is too small for the texture, or the mip level is not 0.");
            for (int i = 0; i < m_width * m_height; i++)
            {
                int s = i * size;
                if (size == 1) Put(i * 4, bytes[s], 0, 0, 255);
                else Put(i * 4, bytes[s], bytes[s + 1], bytes[s + 2], size == 4 ? bytes[s + 3] : (byte)255);
            }
        }

        // Copies from the active render texture's kept pixels; the screen keeps none, so it reads as blank.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int dx = destX + x, dy = destY + y, fx = sx + x, fy = sy + y;
                    if (dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    int d = (dy * m_width + dx) * 4;
                    if (from != null && fx >= 0 && fy >= 0 && fx < from.width && fy < from.height)
                    {
                        var p = from.Pixels;
                        int f = (fy * from.width + fx) * 4;
                        Put(d, p[f], p[f + 1], p[f + 2], p[f + 3]);
                    }
                    else Put(d, 0, 0, 0, 0);
                }
        }

        /// <summary>
        /// Both arguments are ignored here: the pixels stay readable even with makeNoLongerReadable
        /// set, while Unity then frees its CPU copy and later reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public byte[] EncodeToPNG() => ImageFiles.EncodePng(m_width, m_height, Pixels);

        public byte[] EncodeToJPG(int quality) => ImageFiles.EncodeJpg(m_width, m_height, Pixels, quality);

        // PNG or baseline JPEG; the texture takes the picture's size, and RGBA32 (PNG) or RGB24 (JPEG).
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (!ImageFiles.Decode(data, out int w, out int h, out byte[] pixels, out bool png)) return false;
            m_width = w;
            m_height = h;
            m_pixels = pixels;
            m_format = png ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture()
        {
            Engine.Resetting += () => active = null;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            m_width = width;
            m_height = height;
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always makes a new texture here, where Unity may return one from its pool that was
        /// released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();

        // Lets go of the kept pixels: the texture reads as blank again.
        public void Release() => m_pixels = null;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Only texture and rect are kept: the pivot, pixels per unit, extrude, mesh type and
        /// border that Unity's sprite keeps are dropped.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
