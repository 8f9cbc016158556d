/*
 * Draws the menu's look with Unity immediate-mode GUI. It provides a fixed palette, a borderless
 * search field style, and helpers for fills, tiled paper dots, rounded panels, stitched buttons
 * and checkboxes. The dot, stitch and three checkbox textures are generated pixel by pixel once,
 * when the theme is built, and every draw reuses them until Dispose destroys them along with the
 * font. Most helpers draw only on Repaint events, but Button runs on every event so its invisible
 * GUI.Button can report clicks.
 */
using System;
using BepInEx;
using UnityEngine;

namespace QuietBadges;

internal sealed class MenuTheme : IDisposable
{
    public static readonly Color Ink = C(39, 74, 94);
    public static readonly Color Paper = C(246, 239, 215);
    public static readonly Color Muted = C(112, 119, 113);
    public static readonly Color Blue = C(103, 165, 205);
    public static readonly Color Orange = C(219, 132, 78);
    public static readonly Color Green = C(76, 142, 122);
    public static readonly Color Gold = C(232, 187, 87);

    private readonly Texture2D _dots = MakeDots();
    private readonly Texture2D _stitch = MakeStitch();
    private readonly Texture2D _unchecked = MakeCheckbox(false, true);
    private readonly Texture2D _checked = MakeCheckbox(true, true);
    private readonly Texture2D _checkedDisabled = MakeCheckbox(true, false);
    public readonly AtlasFont Font = new();
    public readonly GUIStyle Search;

    public MenuTheme()
    {
        // Starts from the current skin's text field, so the theme has to be built while GUI.skin
        // is available. Every state's background is then cleared so only the Ink text is drawn,
        // and the right padding of 32 keeps typed text out of the field's last 32 pixels.
        Search = new GUIStyle(GUI.skin.textField)
        {
            fontSize = 20,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(15, 32, 3, 3),
            border = new RectOffset(),
            margin = new RectOffset()
        };
        Search.normal.background = null;
        Search.hover.background = null;
        Search.active.background = null;
        Search.focused.background = null;
        Search.normal.textColor = Ink;
        Search.hover.textColor = Ink;
        Search.active.textColor = Ink;
        Search.focused.textColor = Ink;
    }

    /// <summary>
    /// Scales each byte by 1/255 into Unity's 0–1 range, so 255 becomes 1.0 and an alpha of 130 is
    /// about 0.51; alpha defaults to opaque.
    /// </summary>
    public static Color C(byte r, byte g, byte b, byte a = 255)
    {
        return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
    }

    public static void Fill(Rect rect, Color color)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        // GUI.color tints the white texture and is restored afterwards so later controls are not
        // tinted.
        var previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = previous;
    }

    public void PaperDots(Rect rect)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        var previous = GUI.color;
        GUI.color = C(222, 215, 189, 130);
        // One texture repeat per 24 pixels matches the dot tile's size, so a 240 by 96 rect shows
        // 10 by 4 dots whatever its size.
        GUI.DrawTextureWithTexCoords(rect, _dots,
            new Rect(0f, 0f, rect.width / 24f, rect.height / 24f));
        GUI.color = previous;
    }

    // Draws a filled rounded rectangle using GUI.DrawTexture's corner radius.
    public void Panel(Rect r, Color color, float radius = 10f)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        if (r.width <= 0f || r.height <= 0f)
        {
            return;
        }
        // Caps the radius at half the shorter side and floors it at 0, so a 40 by 16 rect asked
        // for radius 10 gets 8; border width 0 draws a filled shape.
        float cornerRadius = Mathf.Max(0f, Mathf.Min(radius, Mathf.Min(r.width, r.height) / 2f));
        GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, cornerRadius);
    }
    /// <summary>
    /// Draws a translucent shadow 4 pixels lower, an optional Ink ring 3 pixels wider on each side,
    /// the body (12% toward white on hover, grey when disabled), two dashed stitch lines and the
    /// label, then overlays an invisible GUI.Button. GUI.enabled is set for the call and restored,
    /// so a disabled button reports no click.
    /// </summary>
    public bool Button(Rect rect, string text, Color color, bool enabled = true, float size = 26f, bool active = false)
    {
        var previous = GUI.enabled;
        GUI.enabled = enabled;
        var hover = enabled && rect.Contains(Event.current.mousePosition);
        Panel(new Rect(rect.x, rect.y + 4f, rect.width, rect.height), C(38, 66, 78, 65), 10f);
        if (active)
        {
            Panel(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), Ink, 12f);
        }
        Panel(rect, enabled ? (hover ? Color.Lerp(color, Color.white, 0.12f) : color) : C(199, 199, 180), 10f);
        var stitchColor = enabled ? C(255, 250, 230, 145) : C(231, 230, 213);
        if (Event.current.type == EventType.Repaint)
        {
            var prior = GUI.color;
            GUI.color = stitchColor;
            // Stitches start 13 pixels in and span the width less 28, with one repeat per 14
            // pixels: a 120-pixel button gets a 92-pixel line of about six and a half dashes.
            var stitchWidth = Mathf.Max(0f, rect.width - 28f);
            var stitchUv = new Rect(0f, 0f, stitchWidth / 14f, 1f);
            GUI.DrawTextureWithTexCoords(new Rect(rect.x + 13f, rect.y + 6f, stitchWidth, 1f), _stitch, stitchUv);
            GUI.DrawTextureWithTexCoords(new Rect(rect.x + 13f, rect.yMax - 7f, stitchWidth, 1f), _stitch, stitchUv);
            GUI.color = prior;
        }
        Font.Draw(new Rect(rect.x + 10, rect.y, rect.width - 20, rect.height), text, size, enabled ? Paper : C(124, 130, 119), TextAnchor.MiddleCenter);
        var clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
        GUI.enabled = previous;
        return clicked;
    }

    public void Check(Rect rect, bool selected, bool enabled = true)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        var previous = GUI.color;
        GUI.color = Color.white;
        GUI.DrawTexture(rect, selected ? (enabled ? _checked : _checkedDisabled) : _unchecked);
        GUI.color = previous;
    }

    /// <summary>
    /// Coverage of the outer rounded square becomes alpha. An inner square 0.1 units smaller per
    /// side, about 6 pixels, splits border from fill. Selected boxes get a Paper tick blended on
    /// top, and only a checked, enabled box has a green border.
    /// </summary>
    private static Texture2D MakeCheckbox(bool selected, bool enabled)
    {
        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "QuietBadges checkbox " + (selected ? (enabled ? "checked" : "disabled") : "empty"),
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color[size * size];
        var border = selected && enabled ? Green : C(150, 148, 125);
        var fill = selected ? Green : Paper;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var u = (x + 0.5f) / size;
                // Measures v from the top, since Texture2D row 0 is the bottom row; the tick's
                // lowest point is therefore at (0.43, 0.71).
                var v = 1f - (y + 0.5f) / size;
                var outer = RoundedMask(u, v, 0.5f, 0.20f, size);
                var borderMix = RoundedMask(u, v, 0.40f, 0.10f, size);
                var color = Color.Lerp(border, fill, borderMix);
                if (selected)
                {
                    var d1 = SegmentDistance(u, v, 0.23f, 0.51f, 0.43f, 0.71f);
                    var d2 = SegmentDistance(u, v, 0.43f, 0.71f, 0.79f, 0.28f);
                    // Pixels within 0.06 units of either tick segment are fully covered, fading to
                    // zero over one pixel beyond that.
                    var stroke = Mathf.Clamp01(0.5f - ((Mathf.Min(d1, d2) - 0.06f) * size));
                    color = Color.Lerp(color, Paper, stroke);
                }
                color.a = outer;
                pixels[y * size + x] = color;
            }
        }
        texture.SetPixels(pixels);
        // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read or changed
        // later.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Turns the signed distance to a rounded square centred at 0.5, scaled to pixels by
    /// resolution, into coverage with a one-pixel ramp. At the centre with half size 0.5 and radius
    /// 0.2 the distance is -0.5 units, -32 pixels at 64, so the result is 1.
    /// </summary>
    private static float RoundedMask(float x, float y, float halfSize, float radius, int resolution)
    {
        var dx = Math.Abs(x - 0.5f) - (halfSize - radius);
        var dy = Math.Abs(y - 0.5f) - (halfSize - radius);
        var ox = Mathf.Max(dx, 0f);
        var oy = Mathf.Max(dy, 0f);
        var signed = Mathf.Sqrt((ox * ox) + (oy * oy)) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
        return Mathf.Clamp01(0.5f - (signed * resolution));
    }

    private static float SegmentDistance(float x, float y, float ax, float ay, float bx, float by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var t = Mathf.Clamp01((((x - ax) * dx) + ((y - ay) * dy)) / ((dx * dx) + (dy * dy)));
        var px = x - (ax + (t * dx));
        var py = y - (ay + (t * dy));
        return Mathf.Sqrt((px * px) + (py * py));
    }

    private static Texture2D MakeDots()
    {
        const int size = 24;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "QuietBadges paper dots",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Repeat
        };
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = x - 11.5f;
                var dy = y - 11.5f;
                var distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                // Alpha is 1.5 minus the distance from the tile centre, so the four central pixels
                // get about 0.79 and pixels 1.5 or more away are transparent.
                pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(1.5f - distance));
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(false, true);
        return texture;
    }

    private static Texture2D MakeStitch()
    {
        var texture = new Texture2D(14, 1, TextureFormat.RGBA32, false)
        {
            name = "QuietBadges button stitch",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Repeat
        };
        var pixels = new Color[14];
        for (var i = 0; i < pixels.Length; i++)
        {
            // Seven opaque pixels then seven transparent ones give the stitch its 7-pixel dashes
            // and gaps.
            pixels[i] = new Color(1f, 1f, 1f, i < 7 ? 1f : 0f);
        }
        texture.SetPixels(pixels);
        texture.Apply(false, true);
        return texture;
    }

    public void Dispose()
    {
        Font.Dispose();
        UnityEngine.Object.Destroy(_dots);
        UnityEngine.Object.Destroy(_stitch);
        UnityEngine.Object.Destroy(_unchecked);
        UnityEngine.Object.Destroy(_checked);
        UnityEngine.Object.Destroy(_checkedDisabled);
    }
}
