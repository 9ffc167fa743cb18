/*
 * Drives a DemoHost with text lines such as "press left 506 298", "wait 0.3" or "key B", then
 * checks the resulting scene. The checks cover the torus and its painter, stamp counts on the
 * painter's mask, camera orbit and zoom, model and brush switching, clearing, quitting, and how
 * the host treats nodes passed to its constructor. Each test builds its own host.
 */
using System.Linq;
using Godot;
using GodotHost;
using Xunit;

namespace SpatialPainting.Tests;

public class DemoTests
{
    /// <summary>
    /// Counts blit_rect_multi calls, which the stub DrawableTexture2D records in ShaderBlits rather
    /// than drawing; the cast throws if the mask is any other texture type.
    /// </summary>
    private static int Stamps(DemoHost host) => ((DrawableTexture2D)host.Painter!.Mask).ShaderBlits.Count;

    private static string Hud(DemoHost host) => host.Nodes.OfType<Label>().Single().Text;

    /// <summary>
    /// Every line must be accepted by the host, and the line itself is the assertion message, so a
    /// failure names the rejected command.
    /// </summary>
    private static void Feed(DemoHost host, params string[] lines)
    {
        foreach (string line in lines)
            Assert.True(host.Feed(line), line);
    }

    [Fact]
    public void TheSceneBuildsWithTheTorusItsPainterAndTheHud()
    {
        var host = new DemoHost();
        Assert.Equal(Godot.Environment.BGMode.Color, host.Nodes.OfType<WorldEnvironment>().Single().Environment!.BackgroundMode);
        Assert.Single(host.Nodes.OfType<DirectionalLight3D>());
        Assert.Equal(2.7f, host.Tree.Root.GetCamera3D()!.Position.Length(), 4);
        var mesh = (MeshInstance3D)host.Painter!.GetParent()!;
        Assert.IsType<TorusMesh>(mesh.Mesh);
        var material = (ShaderMaterial)mesh.MaterialOverride!;
        Assert.Contains("uniform sampler2D paint_map", material.Shader!.Code);
        Assert.Same(host.Painter.Mask, material.GetShaderParameter("paint_map").Obj);
        Assert.StartsWith("model: Torus", Hud(host));
    }

    [Fact]
    public void TheScriptedStrokesPaintAfterThirtyFiveHundredths()
    {
        var host = new DemoHost();
        // The first stamp comes after 0.3 s but by 0.35 s of host time.
        Feed(host, "wait 0.3");
        Assert.Equal(0, Stamps(host));
        Feed(host, "wait 0.05");
        Assert.Equal(1, Stamps(host));
    }

    [Fact]
    public void ALeftPressPaintsAndADragPaintsAgainEverySixPixels()
    {
        var host = new DemoHost();
        // The drag first moves 3 px and then 6 px from the press at x 506. Only the second move
        // reaches the six-pixel spacing and adds a stamp, and after the release an 18 px move adds
        // none.
        Feed(host, "press left 506 298", "move 509 298");
        Assert.Equal(1, Stamps(host));
        Feed(host, "move 512 298");
        Assert.Equal(2, Stamps(host));
        Feed(host, "release left 512 298", "move 530 298");
        Assert.Equal(2, Stamps(host));
    }

    [Fact]
    public void ARightDragOrbitsAndTheWheelZoomsWithinItsRange()
    {
        var host = new DemoHost();
        Camera3D cam = host.Tree.Root.GetCamera3D()!;
        Vector3 start = cam.Position;
        Feed(host, "press right 500 300", "move 540 300", "release right 540 300");
        Vector3 orbited = cam.Position;
        Assert.NotEqual(start, orbited);
        // Orbiting changes the camera's direction but keeps its 2.7 distance, and motion after the
        // right button is released leaves the camera where it is.
        Assert.Equal(2.7f, orbited.Length(), 4);
        Feed(host, "move 600 300");
        Assert.Equal(orbited, cam.Position);

        // Ten notches in stop at 1.3 and thirty out stop at 6.0, the two ends of the zoom range
        // this test expects.
        Feed(host, Enumerable.Repeat("wheel up", 10).ToArray());
        Assert.Equal(1.3f, cam.Position.Length(), 4);
        Feed(host, Enumerable.Repeat("wheel down", 30).ToArray());
        Assert.Equal(6.0f, cam.Position.Length(), 4);
    }

    [Fact]
    public void Keys1To4RebuildTheModelWithANewPainter()
    {
        var host = new DemoHost();
        // The loop ends on key 1, so the torus is rebuilt too and every key is tested against a
        // model other than its own.
        foreach (var (key, mesh, name) in new (string, System.Type, string)[]
            { ("2", typeof(SphereMesh), "Sphere"), ("3", typeof(BoxMesh), "Box"), ("4", typeof(CapsuleMesh), "Capsule"), ("1", typeof(TorusMesh), "Torus") })
        {
            MeshSurfacePainter old = host.Painter!;
            Feed(host, "key " + key);
            Assert.NotSame(old, host.Painter);
            Assert.False(old.IsInsideTree());
            Assert.IsType(mesh, Assert.Single(host.Nodes.OfType<MeshInstance3D>()).Mesh);
            Assert.StartsWith("model: " + name, Hud(host));
        }
    }

    [Fact]
    public void BTogglesTheBrushOnThePainterAndInTheHud()
    {
        var host = new DemoHost();
        Feed(host, "key B");
        Assert.Equal(BrushMode.UvSquare, host.Painter!.Brush);
        Assert.Contains("brush: UV-space", Hud(host));
        // Switching the model keeps the chosen brush on the new painter.
        Feed(host, "key 3");
        Assert.Equal(BrushMode.UvSquare, host.Painter!.Brush);
        Feed(host, "key B");
        Assert.Equal(BrushMode.ObjectSphere, host.Painter!.Brush);
        Assert.Contains("brush: object-space", Hud(host));
    }

    [Fact]
    public void CClearsTheMask()
    {
        var host = new DemoHost();
        Feed(host, "key B", "press left 506 298");
        Image mask = host.Painter!.Mask.GetImage();
        // The stub texture only records shader blits, so the red texels counted here come from
        // writes it computes on the CPU.
        Assert.Contains(Enumerable.Range(0, 512 * 512), i => mask.GetPixel(i % 512, i / 512).R > 0);
        Feed(host, "key C");
        mask = host.Painter!.Mask.GetImage();
        Assert.DoesNotContain(Enumerable.Range(0, 512 * 512), i => mask.GetPixel(i % 512, i / 512).R > 0);
    }

    [Fact]
    public void EscapeQuits()
    {
        var host = new DemoHost();
        Feed(host, "key C");
        Assert.False(host.Quit);
        Feed(host, "key Escape");
        Assert.True(host.Quit);
    }

    [Fact]
    public void HostShellsUnderRootAreSealed()
    {
        // Each shell holds a CanvasLayer two levels down, under an unnamed inner node.
        Node Shell(string name)
        {
            var shell = new Node { Name = name };
            var inner = new Node();
            inner.AddChild(new CanvasLayer());
            shell.AddChild(inner);
            return shell;
        }
        Node pause = Shell("PauseMenu"), post = Shell("PostProcessorManager"), other = Shell("Other");
        _ = new DemoHost(pause, post, other);
        // Only the PauseMenu shell is disabled, but both named shells get their nested layer
        // hidden, and the Other shell is left as built.
        Assert.Equal(Node.ProcessModeEnum.Disabled, pause.ProcessMode);
        Assert.Equal(Node.ProcessModeEnum.Inherit, post.ProcessMode);
        Assert.False(((CanvasLayer)pause.GetChildren()[0].GetChildren()[0]).Visible);
        Assert.False(((CanvasLayer)post.GetChildren()[0].GetChildren()[0]).Visible);
        Assert.True(((CanvasLayer)other.GetChildren()[0].GetChildren()[0]).Visible);
    }
}
