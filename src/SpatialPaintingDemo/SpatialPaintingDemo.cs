using Godot;

namespace SpatialPainting;

/// <summary>
/// Live demo: MeshSurfacePainter on procedural, UV-seamed meshes. Compare
/// the two brush modes on the "Capsule" — UV-space stamps bleed across the
/// cylinder seam and pole caps, object-space stamps don't.
/// </summary>
public partial class SpatialPaintingDemo : Node3D
{
    /// <summary>
    /// This array is indexed by _modelIndex, so its order must match MakeModel. Keys 1-4 pick 0..3,
    /// and MakeModel gives the capsule for 3 or any other index.
    /// </summary>
    private static readonly string[] ModelNames = { "Torus", "Sphere", "Box", "Capsule" };

    // Host-shell nodes under /root: they are set to ProcessMode DISABLED
    // and the CanvasLayers inside them visible=false, so only this scene
    // renders.
    private static readonly string[] HostShells =
    {
        "DebugConsoleService", "PauseMenu", "ImGuiDebugService",
        "DamageMaskInspector", "MeshUvRaycastProbe", "PlayerUIService",
        "OverlayService", "InteractionPromptService", "NoteService",
    };

    private Camera3D? _cam;
    private MeshInstance3D? _mesh;
    private MeshSurfacePainter? _painter;
    private Label? _hud;

    private float _yaw = 0.7f;
    private float _pitch = 0.45f;
    private float _dist = 2.7f;
    private bool _orbiting;
    private bool _painting;
    private Vector2 _lastPaint;

    private int _modelIndex;
    private BrushMode _brush;

    /// <summary>Builds the procedural mesh for the given model index.</summary>
    private static Mesh MakeModel(int i) => i switch
    {
        0 => new TorusMesh { InnerRadius = 0.28f, OuterRadius = 0.62f },
        1 => new SphereMesh { Radius = 0.62f, Height = 1.24f },
        2 => new BoxMesh { Size = Vector3.One },
        _ => new CapsuleMesh { Radius = 0.36f, Height = 1.45f },
    };

    public override void _Ready()
    {
        // This node only has its CanvasLayers hidden. It is not in HostShells, so its processing
        // is left on.
        HideCanvasLayers(GetNodeOrNull("/root/PostProcessorManager"));

        // Seal the inherited host shell before building the scene.
        SealHostShell();

        // Dark backdrop.
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.05f, 0.07f, 0.08f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.22f, 0.24f, 0.27f),
            AmbientLightEnergy = 0.7f,
        };
        AddChild(new WorldEnvironment { Environment = env });
        var sun = new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-45.0f, -40.0f, 0.0f),
            LightEnergy = 1.1f,
        };
        AddChild(sun);

        _cam = new Camera3D { Current = true };
        AddChild(_cam);

        BuildModel();
        BuildHud();
        UpdateCamera();

        // Paint a few strokes on a one-shot timer so the scene shows
        // paint without mouse input.
        GetTree().CreateTimer(0.35f).Timeout += PaintScriptedStrokes;
    }

    /// <summary>One-shot scripted first stroke, fired by the _Ready timer.</summary>
    private void PaintScriptedStrokes()
    {
        Vector2 size = GetViewport().GetVisibleRect().Size;
        // The points are fractions of the visible rect, so the strokes land in the same screen
        // spot at any window size. At 1280x720 the first point is (640, 360).
        Paint(size * 0.5f);
        Paint(size * new Vector2(0.44f, 0.46f));
        Paint(size * new Vector2(0.57f, 0.55f));
    }

    private void BuildModel()
    {
        // The painter is a child of the mesh, so freeing the mesh would take it too. QueueFree is
        // deferred, so the old nodes stay alive until the end of the frame.
        _painter?.QueueFree();
        _mesh?.QueueFree();

        _mesh = new MeshInstance3D { Mesh = MakeModel(_modelIndex) };
        _mesh.MaterialOverride = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://SpatialPaintingDemo/paint_reveal.gdshader"),
        };
        AddChild(_mesh);

        // The painter takes the current _brush, so a B toggle survives switching models.
        _painter = new MeshSurfacePainter
        {
            ClickToPaint = false, // driven by the drag loop below
            Brush = _brush,
            BrushRadius = 0.26f,
            UvBrushPixels = 46,
            MaskResolution = 512,
        };
        _mesh.AddChild(_painter);
    }

    private void BuildHud()
    {
        var layer = new CanvasLayer();
        AddChild(layer);
        _hud = new Label { Position = new Vector2(18.0f, 14.0f) };
        _hud.AddThemeFontSizeOverride("font_size", 16);
        _hud.AddThemeColorOverride("font_color", new Color(0.62f, 0.85f, 0.5f));
        _hud.AddThemeColorOverride("font_outline_color", new Color(0.0f, 0.0f, 0.0f, 0.7f));
        _hud.AddThemeConstantOverride("outline_size", 4);
        layer.AddChild(_hud);
        RefreshHud();
    }

    private void RefreshHud()
    {
        _hud!.Text =
            $"model: {ModelNames[_modelIndex]}   (1-4)\n" +
            $"brush: {(_brush == BrushMode.UvSquare ? "UV-space  (bleeds at seams)" : "object-space  (seam-proof)")}   (B)\n" +
            "hold left to paint · right-drag orbit · wheel zoom · C clear · ESC quit";
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.WheelUp && mb.Pressed)
            {
                // Each wheel step zooms by 0.2, and the distance stays within 1.3..6.0.
                _dist = Mathf.Max(1.3f, _dist - 0.2f);
                UpdateCamera();
            }
            else if (mb.ButtonIndex == MouseButton.WheelDown && mb.Pressed)
            {
                _dist = Mathf.Min(6.0f, _dist + 0.2f);
                UpdateCamera();
            }
            else if (mb.ButtonIndex == MouseButton.Right)
            {
                _orbiting = mb.Pressed;
            }
            else if (mb.ButtonIndex == MouseButton.Left)
            {
                _painting = mb.Pressed;
                if (mb.Pressed)
                {
                    Paint(mb.Position);
                    _lastPaint = mb.Position;
                }
            }
        }
        else if (e is InputEventMouseMotion mm)
        {
            // Orbiting takes priority over painting when both buttons are held.
            if (_orbiting)
            {
                _yaw -= mm.Relative.X * 0.01f;
                // Pitch stays within ±1.4 rad, short of ±π/2, so the camera never looks straight
                // up or down. At those angles LookAt with Up as the up vector has no defined roll.
                _pitch = Mathf.Clamp(_pitch - mm.Relative.Y * 0.01f, -1.4f, 1.4f);
                UpdateCamera();
            }
            else if (_painting && (mm.Position - _lastPaint).Length() >= 6.0f)
            {
                // Stamps are at least 6 px apart, measured from the last stamp rather than the
                // last motion event.
                Paint(mm.Position);
                _lastPaint = mm.Position;
            }
        }
        else if (e is InputEventKey { Pressed: true } k)
        {
            if (k.Keycode >= Key.Key1 && k.Keycode <= Key.Key4)
            {
                // Key1..Key4 are consecutive, so Key1 gives 0 and Key4 gives 3.
                _modelIndex = (int)(k.Keycode - Key.Key1);
                BuildModel();
                RefreshHud();
            }
            else if (k.Keycode == Key.B)
            {
                // Both the field and the live painter change, so the next BuildModel keeps the
                // mode.
                _brush = _brush == BrushMode.UvSquare ? BrushMode.ObjectSphere : BrushMode.UvSquare;
                if (_painter != null)
                {
                    _painter.Brush = _brush;
                }
                RefreshHud();
            }
            else if (k.Keycode == Key.C)
            {
                _painter?.Clear();
            }
            else if (k.Keycode == Key.Escape)
            {
                GetTree().Quit();
            }
        }
    }

    private void Paint(Vector2 screenPos)
    {
        if (_painter == null || _cam == null)
        {
            return;
        }
        _painter.PaintAlongRay(
            _cam.ProjectRayOrigin(screenPos),
            _cam.ProjectRayNormal(screenPos));
    }

    private void UpdateCamera()
    {
        // Orbit the camera around the origin from yaw/pitch/distance.
        Basis basis = Basis.FromEuler(new Vector3(_pitch, _yaw, 0.0f), EulerOrder.Yxz);
        // Yaw 0 and pitch 0 put the camera at (0, 0, _dist) on +Z. LookAt then aims it at the
        // origin.
        _cam!.Position = basis * new Vector3(0.0f, 0.0f, _dist);
        _cam.LookAt(Vector3.Zero, Vector3.Up);
    }

    /// <summary>
    /// Seal the demo as its own world. Autoloaded host-shell nodes sit
    /// under /root before any scene runs and would otherwise render over
    /// this scene, so each one found has its CanvasLayers hidden and its
    /// processing disabled. Sealed, not freed.
    /// </summary>
    private void SealHostShell()
    {
        foreach (string name in HostShells)
        {
            Node? shell = GetNodeOrNull("/root/" + name);
            if (shell == null)
            {
                continue;
            }
            // Hide every CanvasLayer the shell subtree owns.
            HideCanvasLayers(shell);
            // Disabled stops this node's processing and input callbacks, and those of any
            // descendants that inherit their mode.
            shell.ProcessMode = ProcessModeEnum.Disabled;
        }
    }

    /// <summary>
    /// Recursively set visible=false on every CanvasLayer in the subtree
    /// rooted at the given node.
    /// </summary>
    private static void HideCanvasLayers(Node? node)
    {
        if (node == null)
        {
            return;
        }
        if (node is CanvasLayer layer)
        {
            layer.Visible = false;
        }
        foreach (Node child in node.GetChildren())
        {
            HideCanvasLayers(child);
        }
    }
}
