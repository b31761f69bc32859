// Stand-in for the Unity engine: textures hold their size and pixels (no GPU); images are encoded to real PNG, decoding keeps the blank texture.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public virtual GraphicsFormat graphicsFormat { get; set; } = GraphicsFormat.R8G8B8A8_UNorm;
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // mipChain is ignored and a single level of pixels is kept. graphicsFormat keeps its
            // default R8G8B8A8_UNorm whatever textureFormat is, while in Unity both follow the
            // arguments.
            format = textureFormat;
            Reinitialize(width, height);
        }

        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
            : this(width, height, TextureFormat.RGBA32, mipCount > 1)
        {
            // format stays RGBA32 for any graphics format, so raw data uses four bytes per pixel.
            // Unity derives the texture format from the graphics format.
            graphicsFormat = format;
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy._pixels = (Color32[])_pixels.Clone();
            return copy;
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = Math.Max(width, 0);
            this.height = Math.Max(height, 0);
            _pixels = new Color32[this.width * this.height];
            return true;
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        /// <summary>
        /// Both overloads do nothing, and makeNoLongerReadable is ignored. There is no GPU copy, so
        /// pixels that are set can be read back at once. In Unity, Apply uploads them and can make
        /// the texture unreadable.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }


        public Color[] GetPixels()
        {
            var result = new Color[_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));

        int BytesPerPixel => format == TextureFormat.RGB24 ? 3 : format == TextureFormat.YUY2 ? 2 : format == TextureFormat.Alpha8 ? 1 : 4;

        public byte[] GetRawTextureData()
        {
            // Only the top level is written, even for a texture made with a mip chain, whereas
            // Unity's raw data holds every level.
            int bpp = BytesPerPixel;
            var data = new byte[_pixels.Length * bpp];
            for (int i = 0; i < _pixels.Length; i++)
            {
                Color32 c = _pixels[i];
                int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.ARGB32: data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b; break;
                    case TextureFormat.RGB24: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; break;
                    case TextureFormat.Alpha8: data[o] = c.a; break;
                    case TextureFormat.YUY2: data[o] = c.r; data[o + 1] = c.g; break;
                    default: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; break;
                }
            }
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel;
            if (data == null || data.Length < _pixels.Length * bpp)
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < _pixels.Length; i++)
            {
                int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.ARGB32: _pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
                    case TextureFormat.RGB24: _pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    case TextureFormat.Alpha8: _pixels[i] = new Color32(0, 0, 0, data[o]); break;
                    case TextureFormat.YUY2: _pixels[i] = new Color32(data[o], data[o], data[o], 255); break;
                    default: _pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
                }
            }
        }

        /// <summary>Copies from the active render texture (the screen, blank, when none is active).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    _pixels[ty * width + tx] = from != null ? from.GetPixel((int)source.x + x, (int)source.y + y) : new Color32(0, 0, 0, 255);
                }
        }

        /// <summary>The stand-in decodes no image: the texture keeps its size and blank pixels. True when the data is a PNG or JPEG.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);

        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
    }

    public sealed class RenderTexture : Texture
    {
        Color32[] _pixels;

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(RenderTexture source) : this(source.width, source.height, source.depth, source.format) { }

        internal override Object CloneAsset()
        {
            var copy = (RenderTexture)base.CloneAsset();
            copy._pixels = null;
            return copy;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public bool Create()
        {
            if (_pixels == null || _pixels.Length != width * height) _pixels = new Color32[Math.Max(width * height, 0)];
            return true;
        }

        public void Release() => _pixels = null;

        internal Color32 GetPixel(int x, int y)
        {
            if (_pixels == null || x < 0 || y < 0 || x >= width || y >= height) return new Color32(0, 0, 0, 255);
            return _pixels[y * width + x];
        }

        /// <summary>Nothing is rendered, so the equirectangular result is the blank target.</summary>
        public void ConvertToEquirect(RenderTexture equirect, Camera.MonoOrStereoscopicEye eye = Camera.MonoOrStereoscopicEye.Mono) => equirect?.Create();
    }

    public static class ImageConversion
    {
        static readonly uint[] s_crcTable = MakeCrcTable();

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            // As the engine does, the texture takes the image's size (read from the PNG header; pixels stay blank).
            if (png && data.Length >= 24)
                tex.Reinitialize((data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19], (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23]);
            // A JPEG keeps the texture's size and leaves its pixels blank, and markNonReadable is
            // ignored. Unity decodes either format and resizes the texture to the image.
            return png || jpg;
        }

        /// <summary>A real 8-bit RGBA PNG of the texture's pixels (the rows bottom-up as the engine stores them).</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] pixels = tex.GetPixels32();
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[y * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w); WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6;
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteBE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = s_crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = s_crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            WriteBE(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, B8G8R8A8_UNorm = 88, R16G16B16A16_SFloat = 48 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1, Crunch = 64 }
}
