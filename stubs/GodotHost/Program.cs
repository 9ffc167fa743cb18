// Stands in for the Godot runtime: makes the SceneTree, adds SpatialPaintingDemo under /root,
// and turns each line of standard input into an input event or a pause, then prints what changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;
using SpatialPainting;

// Reads standard input one line at a time, turns each line into one input event plus one frame or
// into a single jump of the clock, and prints only the report lines that changed; unlike Godot,
// which runs frames on its own, no frame runs here between lines.
var host = new GodotHost.DemoHost();
Console.Write(host.Report());
string? line;
while (!host.Quit && (line = Console.ReadLine()) != null)
{
    if (!host.Feed(line)) Console.WriteLine(GodotHost.DemoHost.Usage);
    Console.Write(host.Report());
}
return 0;

namespace GodotHost
{
    /// <summary>The engine's part of running the demo: its tree, input events and frames.</summary>
    public sealed class DemoHost
    {
        public const string Usage = "usage: press|release left|right X Y | move X Y | wheel up|down | key 1|2|3|4|B|C|Escape | wait SECONDS";

        private static readonly Dictionary<string, Key> Keys = new()
        {
            ["1"] = Key.Key1, ["2"] = Key.Key2, ["3"] = Key.Key3, ["4"] = Key.Key4,
            ["B"] = Key.B, ["C"] = Key.C, ["Escape"] = Key.Escape,
        };

        private readonly string[] _shown = new string[3];
        private Vector2 _mouse;

        /// <summary>Adds the autoloads under /root, as Godot does before the main scene, then the demo.</summary>
        public DemoHost(params Node[] autoloads)
        {
            foreach (Node node in autoloads)
                Tree.Root.AddChild(node);
            Tree.Root.AddChild(new SpatialPaintingDemo());
        }

        public SceneTree Tree { get; } = new();
        public bool Quit { get; private set; }
        public IEnumerable<Node> Nodes => Tree.Root.Subtree();
        public MeshSurfacePainter? Painter => Nodes.OfType<MeshSurfacePainter>().FirstOrDefault();

        /// <summary>Pushes the line's event through the root viewport and runs a frame, or waits; false if unreadable.</summary>
        public bool Feed(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w is ["wait", var s] && float.TryParse(s, CultureInfo.InvariantCulture, out float wait) && wait >= 0)
            {
                // The whole wait is one Process call, so every timer due within it fires in this
                // one step, where Godot would spread that time over many frames.
                Quit = Tree.Process(wait);
                return true;
            }
            InputEvent? e = w switch
            {
                ["press" or "release", "left" or "right", var x, var y] when MoveTo(x, y, out _) => new InputEventMouseButton
                {
                    ButtonIndex = w[1] == "left" ? MouseButton.Left : MouseButton.Right, Pressed = w[0] == "press", Position = _mouse,
                },
                ["move", var x, var y] when MoveTo(x, y, out Vector2 relative) =>
                    new InputEventMouseMotion { Position = _mouse, Relative = relative },
                ["wheel", "up" or "down"] => new InputEventMouseButton
                {
                    ButtonIndex = w[1] == "up" ? MouseButton.WheelUp : MouseButton.WheelDown, Pressed = true, Position = _mouse,
                },
                ["key", var k] when Keys.TryGetValue(k, out Key key) => new InputEventKey { Keycode = key, Pressed = true },
                _ => null,
            };
            if (e == null) return false;
            Tree.Root.PushInput(e);
            Quit = Tree.Process(1.0 / 60);
            return true;
        }

        /// <summary>What changed on the screen since the last report: HUD text, camera position, paint mask.</summary>
        public string Report()
        {
            Label hud = Nodes.OfType<Label>().First();
            Vector3 cam = Tree.Root.GetCamera3D()!.Position;
            MeshSurfacePainter? painter = Painter;
            var mask = (DrawableTexture2D?)painter?.Mask;
            string[] now =
            {
                "hud: " + hud.Text.Replace("\n", " | "),
                FormattableString.Invariant($"camera: ({cam.X:F2}, {cam.Y:F2}, {cam.Z:F2})"),
                mask == null ? "mask: none" : $"mask: {PaintedTexels(mask, painter!.MaskResolution)} texels with paint, {mask.ShaderBlits.Count} stamps handed to the renderer",
            };
            var changed = new StringBuilder();
            for (int i = 0; i < now.Length; i++)
            {
                if (now[i] != _shown[i]) changed.AppendLine(now[i]);
                _shown[i] = now[i];
            }
            return changed.ToString();
        }

        private static int PaintedTexels(DrawableTexture2D mask, int size)
        {
            Image image = mask.GetImage();
            int painted = 0;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    if (image.GetPixel(x, y).R > 0) painted++;
                }
            }
            return painted;
        }

        private bool MoveTo(string x, string y, out Vector2 relative)
        {
            relative = default;
            if (!float.TryParse(x, CultureInfo.InvariantCulture, out float px) || !float.TryParse(y, CultureInfo.InvariantCulture, out float py))
                return false;
            relative = new Vector2(px, py) - _mouse;
            _mouse = new Vector2(px, py);
            return true;
        }
    }
}
