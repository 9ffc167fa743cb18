// Stand-in for the Godot 4.7 engine API: meshes and the primitives that the demo builds.
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>Geometry made of surfaces; the base has none.</summary>
public class Mesh : Resource
{
    public enum ArrayType { Vertex, Normal, Tangent, Color, TexUV, TexUV2, Custom0, Custom1, Custom2, Custom3, Bones, Weights, Index, Max }
    public enum PrimitiveType { Points, Lines, LineStrip, Triangles, TriangleStrip }

    public virtual int GetSurfaceCount() => 0;
    public virtual Collections.Array SurfaceGetArrays(int surfIdx) => new();
    public virtual Aabb GetAabb() => default;
}

/// <summary>A mesh built from arrays; nothing here adds surfaces to one.</summary>
public class ArrayMesh : Mesh
{
    /// <summary>
    /// In this stub every surface reports Triangles whatever its index, unlike Godot, which returns
    /// the primitive type the surface was created with.
    /// </summary>
    public PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => PrimitiveType.Triangles;
}

/// <summary>
/// A mesh generated from its properties on first use: one indexed triangle surface
/// with unit normals and UV0. Triangles wind clockwise seen from outside, as Godot's front faces do.
/// </summary>
public abstract class PrimitiveMesh : Mesh
{
    private readonly List<Vector3> _verts = new(), _normals = new();
    private readonly List<Vector2> _uvs = new();
    private readonly List<int> _indices = new();
    private Collections.Array? _arrays;

    protected abstract void Generate();

    public override int GetSurfaceCount() => 1;

    public override Collections.Array SurfaceGetArrays(int surfIdx)
    {
        if (_arrays == null)
        {
            Generate();
            _arrays = new();
            for (int i = 0; i < (int)ArrayType.Max; i++)
                _arrays.Add(default);
            _arrays[(int)ArrayType.Vertex] = _verts.ToArray();
            _arrays[(int)ArrayType.Normal] = _normals.ToArray();
            _arrays[(int)ArrayType.TexUV] = _uvs.ToArray();
            _arrays[(int)ArrayType.Index] = _indices.ToArray();
        }
        return _arrays;
    }

    public override Aabb GetAabb()
    {
        Vector3[] verts = SurfaceGetArrays(0)[(int)ArrayType.Vertex].AsVector3Array();
        var box = new Aabb(verts[0], Vector3.Zero);
        foreach (Vector3 v in verts)
            box = box.Expand(v);
        return box;
    }

    /// <summary>A grid of cols x rows quads: point maps (s, t) in 0..1 to a position and normal; UV0 spans uvRect.</summary>
    protected void AddGrid(int cols, int rows, Rect2 uvRect, Func<float, float, (Vector3 Pos, Vector3 Normal)> point)
    {
        int start = _verts.Count;
        for (int r = 0; r <= rows; r++)
        {
            for (int c = 0; c <= cols; c++)
            {
                var st = new Vector2((float)c / cols, (float)r / rows);
                var (pos, normal) = point(st.X, st.Y);
                _verts.Add(pos);
                _normals.Add(normal.Normalized());
                _uvs.Add(uvRect.Position + uvRect.Size * st);
            }
        }
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int i = start + r * (cols + 1) + c;
                AddTriangle(i, i + 1, i + cols + 1);
                AddTriangle(i + 1, i + cols + 2, i + cols + 1);
            }
        }
    }

    /// <summary>A surface of revolution about Y, u going round: profile maps t to radius, height and the normal's radial and Y parts.</summary>
    protected void AddLathe(int segments, int rows, Func<float, (float R, float Y, float NR, float NY)> profile) =>
        AddGrid(segments, rows, new Rect2(Vector2.Zero, new Vector2(1, 1)), (s, t) =>
        {
            var (r, y, nr, ny) = profile(t);
            float sin = MathF.Sin(s * MathF.Tau), cos = MathF.Cos(s * MathF.Tau);
            return (new Vector3(r * sin, y, r * cos), new Vector3(nr * sin, ny, nr * cos));
        });

    private void AddTriangle(int a, int b, int c)
    {
        Vector3 face = (_verts[b] - _verts[a]).Cross(_verts[c] - _verts[a]);
        bool counterClockwise = face.Dot(_normals[a] + _normals[b] + _normals[c]) > 0;
        _indices.AddRange(counterClockwise ? [a, c, b] : [a, b, c]);
    }
}

/// <summary>Torus around Y; u wraps around the axis, v around the tube.</summary>
public class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;

    protected override void Generate()
    {
        float ring = (InnerRadius + OuterRadius) / 2, tube = (OuterRadius - InnerRadius) / 2;
        AddLathe(64, 32, t =>
        {
            float cos = MathF.Cos(t * MathF.Tau), sin = MathF.Sin(t * MathF.Tau);
            return (ring + tube * cos, tube * sin, cos, sin);
        });
    }
}

/// <summary>Sphere; u wraps around Y, v runs from the top pole to the bottom one.</summary>
public class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;

    protected override void Generate() => AddLathe(64, 32, t =>
    {
        float sin = MathF.Sin(t * MathF.PI), cos = MathF.Cos(t * MathF.PI);
        return (Radius * sin, Height / 2 * cos, sin, cos);
    });
}

/// <summary>Capsule along Y, Height end to end; v: top cap, cylinder and bottom cap a third each.</summary>
public class CapsuleMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;

    protected override void Generate()
    {
        float half = Height / 2 - Radius;
        AddLathe(64, 24, t => (t * 3) switch
        {
            < 1 => Cap(t * 3, half, 1),
            > 2 => Cap(3 - t * 3, half, -1),
            _ => (Radius, half * (3 - 2 * t * 3), 1, 0),
        });
    }

    private (float, float, float, float) Cap(float k, float half, float side)
    {
        float sin = MathF.Sin(k * MathF.PI / 2), cos = MathF.Cos(k * MathF.PI / 2);
        return (Radius * sin, side * (half + Radius * cos), sin, side * cos);
    }
}

/// <summary>Box; its six faces sit in a 3x2 UV atlas.</summary>
public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new(1, 1, 1);

    protected override void Generate()
    {
        Vector3[] axes = [new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)];
        for (int f = 0; f < 6; f++)
        {
            Vector3 n = axes[f % 3] * (f < 3 ? 1 : -1), u = axes[(f + 1) % 3], v = axes[(f + 2) % 3];
            var cell = new Rect2(new Vector2(f % 3 / 3f, f / 3 / 2f), new Vector2(1 / 3f, 0.5f));
            AddGrid(1, 1, cell, (s, t) => ((n + u * (2 * s - 1) + v * (2 * t - 1)) * Size * 0.5f, n));
        }
    }
}
