// Stand-in for the Unity engine (UnityEngine.dll): textures that hold their pixels, sprites cut
// from them, PNG loading (decoded by StbImageSharp) and fonts. Nothing is drawn.
using System;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum SpriteMeshType { FullRect, Tight }

public sealed class Texture2D : Object
{
    private Color32[] _pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        Resize(width, height);
    }

    public int width { get; private set; }
    public int height { get; private set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }

    internal void Resize(int w, int h)
    {
        width = w;
        height = h;
        _pixels = new Color32[w * h];
    }

    public void SetPixels32(Color32[] colors)
    {
        if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32 called with an array of the wrong size.");
        colors.CopyTo(_pixels, 0);
    }

    /// <summary>Unity uploads the pixels to the graphics card here; there is none.</summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
        Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
        new Sprite { texture = texture };
}

public static class ImageConversion
{
    /// <summary>Decodes a PNG or JPG into the texture, which takes its size; false for other bytes.</summary>
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }

        var pixels = new Color32[image.Width * image.Height];
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                var i = ((image.Height - 1 - y) * image.Width + x) * 4; // the file's rows go top down
                pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
        }
        tex.Resize(image.Width, image.Height);
        tex.SetPixels32(pixels);
        return true;
    }
}

/// <summary>A font, named by its family or by the path of the file it is read from.</summary>
public sealed class Font : Object
{
    public Font(string name)
    {
        this.name = name;
    }
}
