/*
 * Exercises MeshSurfacePainter through its public members. Each test builds a small scene of a
 * unit box with the painter as its child, then fires rays or mouse presses at it. Results are read
 * back from the painter's mask texture or, for the ObjectSphere brush, from the shader blits
 * listed on the DrawableTexture2D. AssertNear comes from SurfaceTests through the static import.
 */
using System;
using Godot;
using Xunit;
using static SpatialPainting.Tests.SurfaceTests;

namespace SpatialPainting.Tests;

public class PainterTests
{
    /// <summary>
    /// From starts in front of the box, and cast along Ahead (-Z) it meets the front face at world
    /// (1.2, 0.1, 0.5). That is local (0.2, 0.1, 0.5), because the box sits at x = 1. Past is at x
    /// = 3, outside the box's x range of 0.5 to 1.5, so the same ray misses.
    /// </summary>
    private static readonly Vector3 From = new(1.2f, 0.1f, 5), Past = new(3, 0, 5), Ahead = new(0, 0, -1);

    /// <summary>A box at x = 1 with a painter under it, in a tree.</summary>
    private static (SceneTree Tree, MeshInstance3D Mesh, MeshSurfacePainter Painter) Scene(Material? material, BrushMode brush)
    {
        var tree = new SceneTree();
        var mesh = new MeshInstance3D { Mesh = new BoxMesh(), MaterialOverride = material, Position = new Vector3(1, 0, 0) };
        // A mask resolution of 64 matches the 64 that MaskAt scales by and the resolution the
        // sphere test bakes at.
        var painter = new MeshSurfacePainter { MaskResolution = 64, UvBrushPixels = 4, Brush = brush };
        // The painter is attached before the mesh joins the tree, so it is already under its mesh
        // when it enters the tree. The first test relies on that setup having run by the time
        // Scene returns.
        mesh.AddChild(painter);
        tree.Root.AddChild(mesh);
        return (tree, mesh, painter);
    }

    private static (SceneTree Tree, MeshInstance3D Mesh, MeshSurfacePainter Painter) Scene(BrushMode brush) =>
        Scene(new ShaderMaterial { Shader = new Shader() }, brush);

    /// <summary>
    /// Turns a UV into a texel by scaling by the 64-texel mask size and truncating, so uv 0.5 maps
    /// to texel 32.
    /// </summary>
    private static Color MaskAt(MeshSurfacePainter painter, Vector2 uv) =>
        painter.Mask.GetImage().GetPixel((int)(uv.X * 64), (int)(uv.Y * 64));

    [Fact]
    public void ReadyBindsTheMaskToACopyOfTheMaterialOrStaysDisabled()
    {
        var original = new ShaderMaterial { Shader = new Shader() };
        original.SetShaderParameter("tint", 0.5f);
        var (_, mesh, painter) = Scene(original, BrushMode.ObjectSphere);
        // The override must be a new ShaderMaterial that carries the mask as paint_map and keeps
        // tint, while the original never gains paint_map.
        var copy = Assert.IsType<ShaderMaterial>(mesh.MaterialOverride);
        Assert.NotSame(original, copy);
        Assert.Same(painter.Mask, copy.GetShaderParameter("paint_map").Obj);
        Assert.Equal(0.5f, copy.GetShaderParameter("tint").Obj);
        Assert.Equal(Variant.Type.Nil, original.GetShaderParameter("paint_map").VariantType);

        // With a BlitMaterial override, or with no mesh parent at all, painting reports no hit.
        var (_, _, noShader) = Scene(new BlitMaterial(), BrushMode.ObjectSphere);
        var noMesh = new MeshSurfacePainter();
        new SceneTree().Root.AddChild(noMesh);
        Assert.False(noShader.PaintAlongRay(From, Ahead));
        Assert.False(noMesh.PaintAlongRay(From, Ahead));
    }

    [Fact]
    public void UvSquareAddsASoftSquareAroundTheHitUv()
    {
        var (_, mesh, painter) = Scene(BrushMode.UvSquare);
        MeshUvRaycaster.TryGetUv(From, Ahead, mesh, out Vector2 uv, out _, out _);
        Assert.True(painter.PaintAlongRay(From, Ahead));
        float once = MaskAt(painter, uv).R;
        Assert.True(once > 0.3f);
        // 0.2 in UV is about 12.8 texels on a 64-texel mask, well outside a 4-pixel brush, so that
        // texel stays black.
        Assert.Equal(Colors.Black, MaskAt(painter, uv + new Vector2(0.2f, 0)));

        painter.PaintAlongRay(From, Ahead);
        Color twice = MaskAt(painter, uv);
        // A second stroke adds to the first rather than overwriting it. A miss returns false and
        // leaves the mask as it was.
        Assert.True(twice.R > once);
        Assert.False(painter.PaintAlongRay(Past, Ahead));
        Assert.Equal(twice, MaskAt(painter, uv));
    }

    [Fact]
    public void ObjectSphereHandsTheRendererOneBlitWithTheBrushParameters()
    {
        var (_, mesh, painter) = Scene(BrushMode.ObjectSphere);
        painter.Strength = 0.6f;
        Assert.True(painter.PaintAlongRay(From, Ahead, 2f));

        // The sphere brush yields exactly one blit over the whole 64×64 mask, with the hit given
        // in the mesh's local space. Its sources must equal the position and normal maps that
        // GetOrBake returns for the same mesh at 64.
        var (rect, brush, sources) = Assert.Single(((DrawableTexture2D)painter.Mask).ShaderBlits);
        Assert.Equal(new Rect2I(0, 0, 64, 64), rect);
        AssertNear(new Vector3(0.2f, 0.1f, 0.5f), (Vector3)brush.GetShaderParameter("hit_pos").Obj!, 1e-4f);
        AssertNear(new Vector3(0, 0, 1), (Vector3)brush.GetShaderParameter("hit_normal").Obj!, 1e-4f);
        Assert.Equal(painter.BrushRadius, brush.GetShaderParameter("radius").Obj);
        Assert.Equal(1f, brush.GetShaderParameter("strength").Obj);
        Assert.Equal(painter.NormalReject, brush.GetShaderParameter("normal_reject").Obj);
        SurfaceMapBaker.Maps maps = SurfaceMapBaker.GetOrBake(mesh.Mesh!, 64)!;
        Assert.Equal(new Texture2D[] { maps.Position, maps.Normal }, sources);
    }

    [Fact]
    public void APressOfThePaintButtonPaintsAlongTheCameraRay()
    {
        var (tree, _, painter) = Scene(BrushMode.ObjectSphere);
        tree.Root.AddChild(new Camera3D { Current = true, Position = new Vector3(1, 0, 3) });
        var blits = ((DrawableTexture2D)painter.Mask).ShaderBlits;
        // The press is 50 pixels right of the centre (576, 324). At the face 2.5 units from the
        // camera, the default 75° vertical field of view spans 2.5·tan(37.5°) over 324 half-height
        // pixels, so the hit moves 50/324 of that along x.
        tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(626, 324) });
        var hitPos = (Vector3)Assert.Single(blits).Material.GetShaderParameter("hit_pos").Obj!;
        AssertNear(new Vector3(50 * 2.5f * MathF.Tan(37.5f * MathF.PI / 180) / 324, 0, 0.5f), hitPos, 1e-3f);

        // A right press, a left release, and a left press with ClickToPaint off must each leave
        // the single blit alone.
        tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true, Position = new Vector2(576, 324) });
        tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = new Vector2(576, 324) });
        painter.ClickToPaint = false;
        tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(576, 324) });
        Assert.Single(blits);
    }

    [Fact]
    public void ClearMakesTheMaskBlackAgain()
    {
        var (_, mesh, painter) = Scene(BrushMode.UvSquare);
        MeshUvRaycaster.TryGetUv(From, Ahead, mesh, out Vector2 uv, out _, out _);
        painter.PaintAlongRay(From, Ahead);
        // Clearing after a stroke returns the painted texel to black.
        painter.Clear();
        Assert.Equal(Colors.Black, MaskAt(painter, uv));
    }
}
