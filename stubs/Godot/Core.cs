// Stand-in for the Godot 4.7 engine API: objects, Variant, Geometry3D, GD and the script attributes.
using System;
using System.IO;

namespace Godot;

/// <summary>Base of every engine object.</summary>
public class GodotObject
{
    private static ulong _lastId;
    private readonly ulong _id = ++_lastId;

    public ulong GetInstanceId() => _id;

    /// <summary>Calls a method by its engine name; only the ones a class overrides this for exist.</summary>
    public virtual Variant Call(string method, params Variant[] args) =>
        throw new MissingMethodException(GetType().Name, method);
}

/// <summary>Base of data objects (meshes, textures, materials).</summary>
public class Resource : GodotObject { }

/// <summary>Any engine value; Nil when empty.</summary>
public readonly struct Variant
{
    public enum Type { Nil, Int, Float, Vector2, Rect2I, Vector3, Color, Object, Array, PackedInt32Array, PackedVector2Array, PackedVector3Array }

    private Variant(object value) => Obj = value;

    /// <summary>The held value, boxed.</summary>
    public object? Obj { get; }

    public Type VariantType => Obj switch
    {
        null => Type.Nil,
        int => Type.Int,
        float => Type.Float,
        Vector2 => Type.Vector2,
        Rect2I => Type.Rect2I,
        Vector3 => Type.Vector3,
        Color => Type.Color,
        GodotObject => Type.Object,
        int[] => Type.PackedInt32Array,
        Vector2[] => Type.PackedVector2Array,
        Vector3[] => Type.PackedVector3Array,
        _ => Type.Array,
    };

    public Vector3 AsVector3() => Obj is Vector3 v ? v : default;
    public int[] AsInt32Array() => Obj as int[] ?? [];
    public Vector2[] AsVector2Array() => Obj as Vector2[] ?? [];
    public Vector3[] AsVector3Array() => Obj as Vector3[] ?? [];

    public static implicit operator Variant(int v) => new(v);
    public static implicit operator Variant(float v) => new(v);
    public static implicit operator Variant(Vector2 v) => new(v);
    public static implicit operator Variant(Rect2I v) => new(v);
    public static implicit operator Variant(Vector3 v) => new(v);
    public static implicit operator Variant(Color v) => new(v);
    public static implicit operator Variant(GodotObject v) => new(v);
    public static implicit operator Variant(Collections.Array v) => new(v);
    public static implicit operator Variant(int[] v) => new(v);
    public static implicit operator Variant(Vector2[] v) => new(v);
    public static implicit operator Variant(Vector3[] v) => new(v);
}

/// <summary>3D geometry queries.</summary>
public static class Geometry3D
{
    /// <summary>Where the ray meets the triangle (either face), or Nil on a miss.</summary>
    public static Variant RayIntersectsTriangle(Vector3 from, Vector3 dir, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 e1 = b - a, e2 = c - a, p = dir.Cross(e2), s = from - a, q = s.Cross(e1);
        float det = e1.Dot(p);
        if (MathF.Abs(det) < 1e-12f) return default;
        float u = s.Dot(p) / det, v = dir.Dot(q) / det, t = e2.Dot(q) / det;
        if (u < 0 || v < 0 || u + v > 1 || t < 0) return default;
        return from + dir * t;
    }

    /// <summary>Barycentric weights of a point in the triangle's plane, for a, b and c.</summary>
    public static Vector3 GetTriangleBarycentricCoords(Vector3 point, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 n = (b - a).Cross(c - a);
        float wa = (b - point).Cross(c - point).Dot(n) / n.Dot(n);
        float wb = (c - point).Cross(a - point).Dot(n) / n.Dot(n);
        return new Vector3(wa, wb, 1 - wa - wb);
    }
}

/// <summary>Global engine functions.</summary>
public static class GD
{
    /// <summary>Loads a shader from res://, the application's base directory. Shaders are the only resource it loads.</summary>
    public static T Load<T>(string path) where T : class =>
        (new Shader { Code = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, path["res://".Length..])) } as T)!;

    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
}

/// <summary>How an exported property is edited.</summary>
public enum PropertyHint { None, Range }

/// <summary>Registers a script class by name.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

/// <summary>Shows a property in the editor.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}
