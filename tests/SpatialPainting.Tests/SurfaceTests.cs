/*
 * Checks the surface-map baker and the UV raycaster that the painter builds on. It also supplies
 * AssertNear and Xyz, which PainterTests imports statically. Xyz reads a colour's RGB as a vector,
 * since the baked maps hold positions and normals in colour channels.
 */
using Godot;
using Xunit;

// The engine is single-threaded, and so are SurfaceMapBaker's cache and the node tree.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpatialPainting.Tests;

public class SurfaceTests
{
    internal static void AssertNear(Vector3 expected, Vector3 actual, float tolerance) =>
        Assert.True(expected.DistanceTo(actual) <= tolerance, $"expected {expected}, got {actual}");

    internal static Vector3 Xyz(Color c) => new(c.R, c.G, c.B);

    [Fact]
    public void BakeFillsEachCoveredTexelWithAPointOnTheBoxAndItsFaceNormal()
    {
        var half = new Vector3(0.5f, 1f, 0.5f);
        SurfaceMapBaker.Maps maps = SurfaceMapBaker.Bake(new BoxMesh { Size = half * 2 }, 48)!;
        Image pos = maps.Position.GetImage(), nrm = maps.Normal.GetImage();
        int covered = 0;
        for (int y = 0; y < 48; y++)
        {
            for (int x = 0; x < 48; x++)
            {
                // Alpha 0 marks texels that no triangle covers, so they are skipped and left out
                // of the count.
                if (pos.GetPixel(x, y).A == 0) continue;
                covered++;
                Vector3 p = Xyz(pos.GetPixel(x, y)), n = Xyz(nrm.GetPixel(x, y));
                // The normal must be axis-aligned like a box face, and the dot product must put
                // the point on that face. For example, normal (0, 1, 0) needs p.Y = 1, the top at
                // half height 1.
                Assert.Equal(1f, Mathf.Abs(n.X) + Mathf.Abs(n.Y) + Mathf.Abs(n.Z), 4);
                Assert.Equal((half * n).Length(), p.Dot(n), 4);
            }
        }
        Assert.True(covered > 0 && maps.Coverage > 0);
        // Bounds should span the box from -half to +half, within a tolerance.
        AssertNear(-half, maps.Bounds.Position, 0.1f);
        AssertNear(half * 2, maps.Bounds.Size, 0.2f);
    }

    [Fact]
    public void GetOrBakeCachesPerMeshAndResolutionAndRefusesNothingToBake()
    {
        var box = new BoxMesh();
        SurfaceMapBaker.Maps? maps = SurfaceMapBaker.GetOrBake(box, 16);
        // The same mesh and resolution return the same instance, and a different resolution bakes
        // anew. Resolution 0 and a mesh with no surfaces both yield null.
        Assert.Same(maps, SurfaceMapBaker.GetOrBake(box, 16));
        Assert.NotSame(maps, SurfaceMapBaker.GetOrBake(box, 8));
        Assert.Null(SurfaceMapBaker.GetOrBake(box, 0));
        Assert.Null(SurfaceMapBaker.GetOrBake(new ArrayMesh(), 16));
    }

    [Fact]
    public void TryGetUvFindsTheNearestFaceOfAMovedScaledMesh()
    {
        // Scaling x by 2 and z by 0.5, then moving to x = 3, places the box at x 2 to 4 and z
        // -0.25 to 0.25. The ray down -Z from (3.6, 0.2, 5) therefore hits the front at z = 0.25.
        var mesh = new MeshInstance3D
        {
            Mesh = new BoxMesh(),
            Transform = new Transform3D(new Basis(new(2, 0, 0), new(0, 1, 0), new(0, 0, 0.5f)), new Vector3(3, 0, 0)),
        };
        Assert.True(MeshUvRaycaster.TryGetUv(new Vector3(3.6f, 0.2f, 5), new Vector3(0, 0, -1), mesh,
            out Vector2 uv, out Vector3 hit, out Vector3 normal));
        AssertNear(new Vector3(3.6f, 0.2f, 0.25f), hit, 1e-4f);
        AssertNear(new Vector3(0, 0, 1), normal, 1e-4f);
        Image pos = SurfaceMapBaker.GetOrBake(mesh.Mesh!, 64)!.Position.GetImage();
        // In local space that hit is (0.6 / 2, 0.2, 0.25 / 0.5) = (0.3, 0.2, 0.5), which the baked
        // texel under the returned UV should hold.
        AssertNear(new Vector3(0.3f, 0.2f, 0.5f), Xyz(pos.GetPixel((int)(uv.X * 64), (int)(uv.Y * 64))), 0.05f);

        // At y = 2 the ray passes above the box, which spans y -0.5 to 0.5.
        Assert.False(MeshUvRaycaster.TryGetUv(new Vector3(3, 2, 5), new Vector3(0, 0, -1), mesh, out _, out _, out _));
    }
}
