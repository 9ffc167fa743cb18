// Stand-in for the Godot 4.7 engine API: images, textures, shaders, materials and the environment.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>A pixel store; every format keeps float RGBA.</summary>
public class Image : Resource
{
    public enum Format { Rgba8, Rgbah }

    private Color[] _pixels = [];

    internal int Width { get; private init; }
    internal int Height { get; private init; }

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { Width = width, Height = height, _pixels = new Color[width * height] };

    public void Fill(Color color) => Array.Fill(_pixels, color);
    public Color GetPixel(int x, int y) => _pixels[y * Width + x];
    public void SetPixel(int x, int y, Color color) => _pixels[y * Width + x] = color;
}

/// <summary>A 2D texture whose pixels can be read back.</summary>
public abstract class Texture2D : Resource
{
    public abstract Image GetImage();
}

/// <summary>A texture made from an image.</summary>
public class ImageTexture : Texture2D
{
    private Image _image = new();

    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };
    public override Image GetImage() => _image;
}

/// <summary>
/// A texture drawn into by blits. BlitRect is computed on the CPU. A custom-shader
/// blit_rect_multi is the GPU renderer's work, which is not rebuilt: each such call is
/// kept in ShaderBlits for callers to read.
/// </summary>
public class DrawableTexture2D : Texture2D
{
    public enum DrawableFormat { Rgba8, Rgba8Srgb, Rgbah, Rgbaf }

    private Image _image = new();
    private DrawableFormat _format;

    /// <summary>Each blit_rect_multi since Setup, in order: its rect, a copy of its material and its sources.</summary>
    public List<(Rect2I Rect, ShaderMaterial Material, Texture2D[] Sources)> ShaderBlits { get; } = new();

    public void Setup(int width, int height, DrawableFormat format, Color color, bool useMipmaps)
    {
        _image = Image.CreateEmpty(width, height, useMipmaps, Image.Format.Rgba8);
        _image.Fill(color);
        _format = format;
        ShaderBlits.Clear();
    }

    public override Image GetImage() => _image;

    /// <summary>Each texel of rect (clipped) takes the source's nearest texel times modulate; Add blends onto what is there.</summary>
    public void BlitRect(Rect2I rect, Texture2D source, Color modulate, int mipmap, Material material)
    {
        Image src = source.GetImage();
        bool add = material is BlitMaterial { BlendMode: BlitMaterial.BlendModeEnum.Add };
        for (int y = Math.Max(rect.Y, 0); y < Math.Min(rect.Y + rect.Height, _image.Height); y++)
        {
            for (int x = Math.Max(rect.X, 0); x < Math.Min(rect.X + rect.Width, _image.Width); x++)
            {
                Color c = modulate * src.GetPixel((2 * (x - rect.X) + 1) * src.Width / (2 * rect.Width),
                    (2 * (y - rect.Y) + 1) * src.Height / (2 * rect.Height));
                if (add) c += _image.GetPixel(x, y);
                if (_format == DrawableFormat.Rgba8)
                    c = new Color(Math.Clamp(c.R, 0, 1), Math.Clamp(c.G, 0, 1), Math.Clamp(c.B, 0, 1), Math.Clamp(c.A, 0, 1));
                _image.SetPixel(x, y, c);
            }
        }
    }

    /// <summary>blit_rect_multi(rect, sources, extra_targets, modulate, mipmap, material): recorded, not rendered.</summary>
    public override Variant Call(string method, params Variant[] args)
    {
        if (method != "blit_rect_multi") return base.Call(method, args);
        var material = (ShaderMaterial)((ShaderMaterial)args[5].Obj!).Duplicate();
        var sources = ((Collections.Array)args[1].Obj!).Select(v => (Texture2D)v.Obj!).ToArray();
        ShaderBlits.Add(((Rect2I)args[0].Obj!, material, sources));
        return default;
    }
}

/// <summary>Shader source; only a renderer would compile it.</summary>
public class Shader : Resource
{
    public string Code { get; set; } = "";
}

/// <summary>Base of materials.</summary>
public class Material : Resource { }

/// <summary>A material that runs a Shader with named parameters.</summary>
public class ShaderMaterial : Material
{
    private Dictionary<string, Variant> _parameters = new();

    public Shader? Shader { get; set; }

    public void SetShaderParameter(string param, Variant value) => _parameters[param] = value;
    public Variant GetShaderParameter(string param) => _parameters.GetValueOrDefault(param);

    /// <summary>A new material with the same shader and a copy of the parameters.</summary>
    public Resource Duplicate(bool subresources = false) =>
        new ShaderMaterial { Shader = Shader, _parameters = new(_parameters) };
}

/// <summary>Blend settings for DrawableTexture2D blits.</summary>
public class BlitMaterial : Material
{
    public enum BlendModeEnum { Mix, Add, Sub, Mul, Disabled }

    public BlendModeEnum BlendMode { get; set; }
}

/// <summary>Background and ambient light settings; only a renderer reads them.</summary>
public class Environment : Resource
{
    public enum BGMode { ClearColor, Color, Sky, Canvas, Keep, CameraFeed }
    public enum AmbientSource { Bg, Disabled, Color, Sky }

    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; }
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; }
    public float AmbientLightEnergy { get; set; } = 1f;
}
