// Stand-in for the Unity engine (headless): textures with a size and RGBA pixels, image files through
// StbImageSharp/StbImageWriteSharp, render textures (blank) and sprites.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public class Texture : Object
    {
        internal int w, h;

        internal Texture() { }

        public int width => w;
        public int height => h;
        public FilterMode filterMode { internal get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { internal get; set; }
        public int anisoLevel { internal get; set; } = 1;
        public float mipMapBias { internal get; set; }

        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { }
    }

    public sealed class Texture2D : Texture
    {
        internal byte[] px;                 // RGBA, rows bottom-up as in Unity
        internal TextureFormat format;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored here, so no mip levels exist, whereas Unity builds a mip
        /// chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        internal void Resize(int width, int height) { w = width; h = height; px = new byte[width * height * 4]; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(white.px, (byte)255); }
                return white;
            }
        }

        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, n - 1) : (i % n + n) % n;

        void Put(int x, int y, Color32 c)
        {
            int i = (Wrap(y, h) * w + Wrap(x, w)) * 4;
            px[i] = c.r; px[i + 1] = c.g; px[i + 2] = c.b; px[i + 3] = format == TextureFormat.RGB24 ? (byte)255 : c.a;
        }

        Color At(int x, int y)
        {
            int i = (Wrap(y, h) * w + Wrap(x, w)) * 4;
            return new Color(px[i] / 255f, px[i + 1] / 255f, px[i + 2] / 255f, px[i + 3] / 255f);
        }

        public void SetPixel(int x, int y, Color color) => Put(x, y, color);

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != w * h) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data in the texture");
            for (int i = 0; i < colors.Length; i++) Put(i % w, i / w, colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != w * h) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data in the texture");
            for (int i = 0; i < colors.Length; i++) Put(i % w, i / w, colors[i]);
        }

        // u, v in 0..1 from the bottom-left; texel centres at (i + 0.5) / size; wraps per wrapMode.
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(At(x0, y0), At(x0 + 1, y0), fx), Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx), fy);
        }

        /// <summary>
        /// Empty here because every read goes straight to px; in Unity, Apply uploads the pixels to
        /// the GPU, and makeNoLongerReadable true makes later CPU reads fail, which this stub never
        /// does.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Nothing is rendered here: the region takes the active render texture's clear colour (opaque black by default).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            Color32 c = rt != null ? rt.fill : new Color32(0, 0, 0, 255);
            int x0 = Math.Max(destX, 0), x1 = Math.Min(destX + (int)source.width, w), y0 = Math.Max(destY, 0), y1 = Math.Min(destY + (int)source.height, h);
            if (x0 >= x1 || y0 >= y1) return;
            // One row pixel by pixel, the others copied from it: the clip jobs read a full-HD frame per video frame.
            for (int x = x0; x < x1; x++) Put(x, y0, c);
            var row = px.AsSpan((y0 * w + x0) * 4, (x1 - x0) * 4);
            for (int y = y0 + 1; y < y1; y++) row.CopyTo(px.AsSpan((y * w + x0) * 4));
        }

        /// <summary>
        /// Gives a copy with 4 bytes per pixel and no mip levels, whatever the format; Unity
        /// returns the data in the texture's own format, so 3 bytes per pixel for RGB24, with any
        /// mip levels after the top level.
        /// </summary>
        public byte[] GetRawTextureData() => (byte[])px.Clone();

        internal override Object Clone()
        {
            var t = (Texture2D)MemberwiseClone();
            t.px = (byte[])px.Clone();
            return t;
        }

        // Row order flip between Unity's bottom-up pixels and image files' top-down rows.
        internal static byte[] Flip(byte[] src, int w, int h)
        {
            var dst = new byte[w * h * 4];
            for (int y = 0; y < h; y++) Buffer.BlockCopy(src, y * w * 4, dst, (h - 1 - y) * w * 4, w * 4);
            return dst;
        }
    }

    public class RenderTexture : Texture
    {
        internal Color32 fill = new Color32(0, 0, 0, 255);

        /// <summary>
        /// depth and format are dropped, and only the size and the fill colour that ReadPixels
        /// copies are kept; Unity stores both.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; }

        public static RenderTexture active { get; set; }
        public int antiAliasing { internal get; set; } = 1;
        public bool autoGenerateMips { internal get; set; } = true;
        public bool useMipMap { internal get; set; }

        /// <summary>
        /// Always true and allocates nothing, while Unity creates the GPU resource and can report
        /// failure.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG (and the other formats stb reads); the texture takes the image's size.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            tex.Resize(img.Width, img.Height);
            tex.px = Texture2D.Flip(img.Data, img.Width, img.Height);
            tex.format = img.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha || img.SourceComp == StbImageSharp.ColorComponents.GreyAlpha
                ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(Texture2D.Flip(tex.px, tex.w, tex.h), tex.w, tex.h,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        Bounds box;

        Sprite() { }

        public Bounds bounds => box;

        // Bounds in world units: rect size / pixelsPerUnit, centred by the pivot (0..1), 0.2 deep.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite { texture = texture, box = new Bounds(center, size) };
        }
    }
}
