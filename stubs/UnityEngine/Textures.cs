// Stand-in for Unity's textures and sprites: they keep their size and pixels and draw nothing.
using System;
using System.Buffers.Binary;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D and Texture2DArray hold their pixels in plain arrays that Apply never uploads.
    /// Size changes go through Resize, which also blanks the pixels.
    /// </summary>
    public enum TextureFormat { R8 = 63, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Trilinear = 2 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public abstract class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Format, mip chain and linear are ignored, so every texture stores Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Resize(width, height);

        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, _pixels.Length);
        public void SetPixels(Color[] colors) { for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i]; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // Nothing is rendered, so what is read is blank.
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public sealed class Texture2DArray : Texture
    {
        readonly Color[][] _layers;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; _layers = new Color[depth][];
        }

        public void SetPixels(Color[] colors, int arrayElement) => _layers[arrayElement] = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        // A flat grey 8x8 baseline JPEG (one DC-only block): there is no renderer here to take a picture with.
        static readonly byte[] Blank = Convert.FromHexString("FFD8FFDB004300" + new string('1', 128) + "FFC0000B080008000801011100"
            + "FFC400140001" + new string('0', 32) + "FFC400141001" + new string('0', 32) + "FFDA0008010100003F003FFFD9");

        // Nothing is decoded: a PNG or JPEG gives its size (and blank pixels); anything else fails, as in Unity.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            int w = 0, h = 0;
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                w = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)); h = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            }
            else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
                for (int i = 2; i + 9 < data.Length && data[i] == 0xFF; i += 2 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2)))
                    if (data[i + 1] is 0xC0 or 0xC1 or 0xC2)
                    {
                        h = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 5)); w = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 7));
                        break;
                    }
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }

        /// <summary>
        /// Ignores the texture and quality and gives the same blank image each time, whereas Unity
        /// encodes the texture's pixels.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => (byte[])Blank.Clone();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) => new Sprite { texture = texture, rect = rect };
    }
}
