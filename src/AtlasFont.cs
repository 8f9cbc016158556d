/*
 * Draws text from a glyph atlas image embedded in the assembly, using the metrics in
 * FontMetrics.Glyphs, which are given in 64-unit space and scaled by size/64 at every use. The
 * constructor decodes the image once, and Width measures with the same scaling Draw uses, so
 * truncation and alignment match what is drawn. Draw uses the GUI skin's label for any text
 * containing a character without a glyph, and Dispose destroys the texture.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace QuietBadges
{
    internal readonly struct Glyph
    {
        /// <summary>
        /// X, Y, W and H locate the glyph in atlas pixels, with Y counted from the top. Left and
        /// Top offset the quad from the pen position and the baseline, and Advance moves the pen.
        /// </summary>
        public readonly int X, Y, W, H, Left, Top; public readonly float Advance;
        public Glyph(int x, int y, int w, int h, int left, int top, float advance) { X = x; Y = y; W = w; H = h; Left = left; Top = top; Advance = advance; }
    }

    internal sealed class AtlasFont : IDisposable
    {
        private readonly Texture2D _texture;
        private GUIStyle _fallback;

        public AtlasFont()
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuietBadges.MenuFont.png") ?? throw new InvalidOperationException("The menu font is missing.");
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            _texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "QuietBadges UI font", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image. The last argument drops the CPU-side copy after upload.
            if (!ImageConversion.LoadImage(_texture, buffer.ToArray(), true)) throw new InvalidOperationException("The menu font could not be loaded.");
        }

        public static float Width(string text, float size)
        {
            // A character without a glyph counts as 36 units, so a width is still returned for
            // text that Draw would pass to the fallback label.
            float w = 0; foreach (char c in text) w += FontMetrics.Glyphs.TryGetValue(c, out Glyph g) ? g.Advance : 36f;
            return w * size / 64f;
        }

        public void Draw(Rect rect, string text, float size, Color color, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            // Layout and input events draw nothing.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            foreach (char character in text) if (!FontMetrics.Glyphs.ContainsKey(character))
            {
                if (_fallback == null) _fallback = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Clip };
                _fallback.fontSize = (int)(size * 0.8f); _fallback.alignment = alignment; _fallback.normal.textColor = color; GUI.Label(rect, text, _fallback); return;
            }
            // Text that does not fit is cut at a glyph boundary and ends with an ellipsis.
            if (Width(text, size) > rect.width)
            {
                // Keeps as many whole glyphs as fit beside the ellipsis. The earlier check ensures
                // every character has a glyph. For example, at size 32 (scale 0.5) with a
                // 100-pixel rect, a 60-pixel ellipsis and 20-pixel glyphs, 40 pixels remain and
                // two characters are kept.
                float available = rect.width - Width("...", size), consumed = 0; int count = 0;
                while (count < text.Length && consumed + FontMetrics.Glyphs[text[count]].Advance * size / 64f <= available) consumed += FontMetrics.Glyphs[text[count++]].Advance * size / 64f;
                text = text.Substring(0, count) + "...";
            }
            float width = Width(text, size), x = rect.x;
            if (alignment == TextAnchor.MiddleCenter) x += (rect.width - width) / 2; else if (alignment == TextAnchor.MiddleRight) x += rect.width - width;
            float scale = size / 64f, baseline = rect.y + rect.height / 2 + size * 0.23f;
            // DrawTextureWithTexCoords tints by GUI.color, so it is set for the loop and restored
            // afterwards.
            Color old = GUI.color; GUI.color = color;
            foreach (char character in text)
            {
                Glyph g = FontMetrics.Glyphs[character];
                Rect target = new Rect(x + g.Left * scale, baseline + g.Top * scale, g.W * scale, g.H * scale);
                // Pixel coordinates are divided by 1024 to get UVs. The row is flipped because Y
                // counts from the atlas top, while UV v counts from the bottom.
                Rect uv = new Rect(g.X / 1024f, 1 - (g.Y + g.H) / 1024f, g.W / 1024f, g.H / 1024f);
                GUI.DrawTextureWithTexCoords(target, _texture, uv, true);
                x += g.Advance * scale;
            }
            GUI.color = old;
        }

        public void Dispose() => UnityEngine.Object.Destroy(_texture);
    }
}
