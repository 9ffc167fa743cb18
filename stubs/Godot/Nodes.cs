// Stand-in for the Godot 4.7 engine API: the scene tree, its nodes and input events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>A scene-tree node.</summary>
public class Node : GodotObject
{
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

    private readonly List<Node> _children = new();
    private Node? _parent;
    private SceneTree? _tree;
    private bool _readied;

    public string Name { get; set; } = "";
    public ProcessModeEnum ProcessMode { get; set; }

    public virtual void _Ready() { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    public Node? GetParent() => _parent;
    public SceneTree GetTree() => _tree!;
    public Viewport GetViewport() => _tree?.Root!;
    public bool IsInsideTree() => _tree != null;

    public Collections.Array<Node> GetChildren()
    {
        var children = new Collections.Array<Node>();
        children.AddRange(_children);
        return children;
    }

    /// <summary>False when this node or the ancestor it inherits from is Disabled.</summary>
    public bool CanProcess() => ProcessMode != ProcessModeEnum.Disabled
        && (ProcessMode != ProcessModeEnum.Inherit || _parent?.CanProcess() != false);

    /// <summary>Adds the child; inside a tree its subtree enters it and gets _Ready, children first.</summary>
    public void AddChild(Node node)
    {
        node._parent = this;
        _children.Add(node);
        if (_tree != null) node.Enter(_tree);
    }

    /// <summary>Takes the node out of the tree at once (Godot waits for the frame's end).</summary>
    public void QueueFree()
    {
        _parent?._children.Remove(this);
        _parent = null;
        foreach (Node n in Subtree())
            n._tree = null;
    }

    /// <summary>The node at an absolute path such as /root/Name, else null.</summary>
    public Node? GetNodeOrNull(string path)
    {
        Node? node = _tree?.Root;
        foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1))
            node = node?._children.Find(c => c.Name == part);
        return node;
    }

    internal void Enter(SceneTree tree)
    {
        _tree = tree;
        foreach (Node child in _children.ToArray())
            child.Enter(tree);
        if (_readied) return;
        _readied = true;
        _Ready();
    }

    internal IEnumerable<Node> Subtree() => _children.SelectMany(c => c.Subtree()).Prepend(this);
}

/// <summary>A node with a 3D transform.</summary>
public class Node3D : Node
{
    public Transform3D Transform { get; set; } = Transform3D.Identity;

    public Vector3 Position
    {
        get => Transform.Origin;
        set => Transform = Transform with { Origin = value };
    }

    public Vector3 RotationDegrees
    {
        get;
        set
        {
            field = value;
            Transform = Transform with { Basis = Basis.FromEuler(value * (MathF.PI / 180), EulerOrder.Yxz) };
        }
    }

    /// <summary>The transform through the Node3D parents.</summary>
    public Transform3D GlobalTransform => GetParent() is Node3D parent ? parent.GlobalTransform * Transform : Transform;

    /// <summary>Turns -Z toward target, in the parent's space.</summary>
    public void LookAt(Vector3 target, Vector3 up)
    {
        Vector3 z = (Position - target).Normalized(), x = up.Cross(z).Normalized();
        Transform = new Transform3D(new Basis(x, z.Cross(x), z), Position);
    }
}

/// <summary>A 3D node drawn with a material.</summary>
public class GeometryInstance3D : Node3D
{
    public Material? MaterialOverride { get; set; }
}

/// <summary>Shows a mesh.</summary>
public class MeshInstance3D : GeometryInstance3D
{
    public Mesh? Mesh { get; set; }

    /// <summary>The override; the stand-in's meshes carry no materials of their own.</summary>
    public Material? GetActiveMaterial(int surface) => MaterialOverride;
}

/// <summary>Perspective camera, 75 degree vertical field of view.</summary>
public class Camera3D : Node3D
{
    public bool Current { get; set; }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalTransform.Origin;

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        Vector2 size = GetViewport().GetVisibleRect().Size;
        float perPixel = MathF.Tan(75f / 2 * MathF.PI / 180) * 2 / size.Y;
        var dir = new Vector3((screenPoint.X - size.X / 2) * perPixel, (size.Y / 2 - screenPoint.Y) * perPixel, -1);
        return (GlobalTransform.Basis * dir).Normalized();
    }
}

/// <summary>A light; only a renderer reads it.</summary>
public class DirectionalLight3D : Node3D
{
    public float LightEnergy { get; set; } = 1f;
}

/// <summary>Holds the scene's Environment.</summary>
public class WorldEnvironment : Node
{
    public Environment? Environment { get; set; }
}

/// <summary>A 2D layer drawn over the 3D view.</summary>
public class CanvasLayer : Node
{
    public bool Visible { get; set; } = true;
}

/// <summary>A text label; the theme overrides style drawing, which is not rebuilt.</summary>
public class Label : Node
{
    public string Text { get; set; } = "";
    public Vector2 Position { get; set; }

    public void AddThemeFontSizeOverride(string name, int fontSize) { }
    public void AddThemeColorOverride(string name, Color color) { }
    public void AddThemeConstantOverride(string name, int constant) { }
}

/// <summary>A view onto the tree: its camera, size and input.</summary>
public class Viewport : Node
{
    internal Vector2 Size { get; init; }

    public Rect2 GetVisibleRect() => new(Vector2.Zero, Size);

    /// <summary>The Current camera in this viewport's subtree.</summary>
    public Camera3D? GetCamera3D() => Subtree().OfType<Camera3D>().FirstOrDefault(c => c.Current);

    /// <summary>Hands the event to _UnhandledInput of each processing node, last in tree order first.</summary>
    public void PushInput(InputEvent @event)
    {
        foreach (Node node in Subtree().Reverse().ToList())
        {
            if (node.IsInsideTree() && node.CanProcess()) node._UnhandledInput(@event);
        }
    }
}

/// <summary>The root window.</summary>
public class Window : Viewport { }

/// <summary>The tree of nodes under Root, with its clock.</summary>
public class SceneTree : GodotObject
{
    private readonly List<(double At, SceneTreeTimer Timer)> _timers = new();
    private double _time;
    private bool _quit;

    public SceneTree()
    {
        Root = new Window { Name = "root", Size = new Vector2(1152, 648) };
        Root.Enter(this);
    }

    public Window Root { get; }

    public SceneTreeTimer CreateTimer(double timeSec)
    {
        var timer = new SceneTreeTimer();
        _timers.Add((_time + timeSec, timer));
        return timer;
    }

    public void Quit(int exitCode = 0) => _quit = true;

    /// <summary>The engine's frame: advances the clock by delta and fires the timers it passes. True once Quit was called.</summary>
    public bool Process(double delta)
    {
        _time += delta;
        foreach (var due in _timers.Where(t => t.At <= _time).ToList())
        {
            _timers.Remove(due);
            due.Timer.EmitTimeout();
        }
        return _quit;
    }
}

/// <summary>A one-shot timer of the tree.</summary>
public class SceneTreeTimer : GodotObject
{
    public event Action? Timeout;

    internal void EmitTimeout() => Timeout?.Invoke();
}

/// <summary>Base of input events.</summary>
public class InputEvent : Resource { }

/// <summary>A mouse event at a viewport position.</summary>
public class InputEventMouse : InputEvent
{
    public Vector2 Position { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public class InputEventKey : InputEvent
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
}

public enum MouseButton { None, Left, Right, Middle, WheelUp, WheelDown }

public enum Key { Escape = 4194305, Key1 = 49, Key2, Key3, Key4, B = 66, C }
