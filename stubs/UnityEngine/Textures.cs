// Stand-in for Unity's textures (Texture, Texture2D, Sprite, ImageConversion). Nothing is uploaded
// to a GPU: a texture keeps its size and, while readable, its pixels.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = _readable ? new Color[width * height] : Array.Empty<Color>();
        }

        public void SetPixels(Color[] colors)
        {
            if (!_readable) throw new UnityException("Texture '" + name + "' is not readable.");
            if (colors.Length != _pixels.Length) throw new UnityException("SetPixels: the array size does not match the texture.");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!makeNoLongerReadable) return;
            _readable = false;
            _pixels = Array.Empty<Color>();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from a PNG's header; the pixels themselves are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            if (markNonReadable) tex.Apply(false, true);
            // Width and height are read big-endian from bytes 16 and 20, and nothing after them is
            // checked, whereas Unity decodes the whole image and returns false on data it cannot
            // decode.
            tex.Resize(ReadInt(data, 16), ReadInt(data, 20));
            return true;
        }

        private static int ReadInt(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }
}
