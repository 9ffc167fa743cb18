// Stand-in for the Godot 4.7 engine API: the math types that SpatialPainting calls.
using System;

namespace Godot;

/// <summary>2D vector.</summary>
public record struct Vector2(float X, float Y)
{
    public static Vector2 Zero => default;
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
}

/// <summary>3D vector.</summary>
public record struct Vector3(float X, float Y, float Z)
{
    public static Vector3 Zero => default;
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 One => new(1, 1, 1);
    /// <summary>
    /// Any index other than 0 or 1 gives Z here, while Godot's Vector3 indexer throws
    /// ArgumentOutOfRangeException for indices outside 0 to 2.
    /// </summary>
    public readonly float this[int axis] => axis == 0 ? X : axis == 1 ? Y : Z;
    public readonly float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public readonly Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public readonly float LengthSquared() => Dot(this);
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly Vector3 Normalized() => LengthSquared() == 0 ? this : this * (1 / Length());
    public readonly float DistanceTo(Vector3 b) => (b - this).Length();
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
}

/// <summary>RGBA colour, components as floats.</summary>
public record struct Color(float R, float G, float B, float A = 1f)
{
    public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
    public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
}

/// <summary>Named colours.</summary>
public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color White => new(1, 1, 1);
}

/// <summary>2D rectangle.</summary>
public record struct Rect2(Vector2 Position, Vector2 Size);

/// <summary>Integer 2D rectangle.</summary>
public record struct Rect2I(int X, int Y, int Width, int Height);

/// <summary>Axis-aligned box.</summary>
public record struct Aabb(Vector3 Position, Vector3 Size)
{
    /// <summary>The box grown to hold the point.</summary>
    public readonly Aabb Expand(Vector3 p)
    {
        Vector3 end = Position + Size;
        var min = new Vector3(MathF.Min(Position.X, p.X), MathF.Min(Position.Y, p.Y), MathF.Min(Position.Z, p.Z));
        var max = new Vector3(MathF.Max(end.X, p.X), MathF.Max(end.Y, p.Y), MathF.Max(end.Z, p.Z));
        return new Aabb(min, max - min);
    }
}

/// <summary>Order in which Euler angles are applied, left to right.</summary>
public enum EulerOrder { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

/// <summary>3x3 matrix held as its columns X, Y, Z.</summary>
public record struct Basis(Vector3 X, Vector3 Y, Vector3 Z)
{
    public static Basis Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
    public readonly Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));

    public readonly Basis Inverse()
    {
        float inv = 1 / X.Dot(Y.Cross(Z));
        return new Basis(Y.Cross(Z) * inv, Z.Cross(X) * inv, X.Cross(Y) * inv).Transposed();
    }

    /// <summary>Rotation from Euler angles in radians, one axis rotation per letter of the order.</summary>
    public static Basis FromEuler(Vector3 euler, EulerOrder order)
    {
        Basis b = Identity;
        foreach (char axis in order.ToString().ToUpperInvariant())
        {
            float a = axis == 'X' ? euler.X : axis == 'Y' ? euler.Y : euler.Z, c = MathF.Cos(a), s = MathF.Sin(a);
            b *= axis switch
            {
                'X' => new Basis(new(1, 0, 0), new(0, c, s), new(0, -s, c)),
                'Y' => new Basis(new(c, 0, -s), new(0, 1, 0), new(s, 0, c)),
                _ => new Basis(new(c, s, 0), new(-s, c, 0), new(0, 0, 1)),
            };
        }
        return b;
    }

    public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
}

/// <summary>Affine 3D transform.</summary>
public record struct Transform3D(Basis Basis, Vector3 Origin)
{
    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
}

/// <summary>Float math helpers.</summary>
public static class Mathf
{
    public static float Abs(float s) => MathF.Abs(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
    public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
}
