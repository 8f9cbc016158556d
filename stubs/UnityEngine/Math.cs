// Stand-in for Unity's value types and math (Vector2, Vector3, Quaternion, Matrix4x4, Rect, Color,
// Mathf). Matrix4x4 keeps only translation and scale, all that the menu sets.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    /// <summary>Rotation is not modelled: the menu only passes identity.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// identity here is the all-zero default, unlike Unity's (0, 0, 0, 1); this has no effect
        /// because TRS never reads the rotation.
        /// </summary>
        public static Quaternion identity => default;
    }

    public struct Matrix4x4
    {
        internal Vector3 Translation, Scale;
        public static Matrix4x4 identity => new() { Scale = new Vector3(1, 1, 1) };
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new() { Translation = pos, Scale = s };
        /// <summary>Maps a screen point back into the space this matrix draws in.</summary>
        internal Vector2 InverseMap(Vector2 p) => new((p.x - Translation.x) / Scale.x, (p.y - Translation.y) / Scale.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }
}
