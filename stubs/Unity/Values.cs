// Stand-in for the Unity engine (UnityEngine.dll): the value types and the maths that TalentTree
// Tweaks and the other stand-ins call, with Unity's meaning (a Color compares nearly equal, Lerp
// clamps its t).
using System;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 zero => new Vector2(0f, 0f);
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

public struct Color : IEquatable<Color>
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f, 1f);

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    // As in Unity: equal when the four channels are within a tiny distance of each other.
    public static bool operator ==(Color l, Color r)
    {
        float dr = l.r - r.r, dg = l.g - r.g, db = l.b - r.b, da = l.a - r.a;
        return dr * dr + dg * dg + db * db + da * da < 9.99999944E-11f;
    }

    public static bool operator !=(Color l, Color r) => !(l == r);
    public bool Equals(Color other) => this == other;
    public override bool Equals(object other) => other is Color c && this == c;
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public static class Mathf
{
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Exp(float power) => MathF.Exp(power);
    public static float Sin(float f) => MathF.Sin(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
}
