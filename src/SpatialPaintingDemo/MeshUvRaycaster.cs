using Godot;

namespace SpatialPainting;

/// <summary>
/// Ray -> triangle intersection in a mesh's *UV space*, using the UV
/// channel and the optional index array of each triangle surface.
/// Pure static helpers.
/// </summary>
public static class MeshUvRaycaster
{
    /// <summary>
    /// Intersect a world-space ray with the mesh in mesh-local space and
    /// return the UV of the nearest triangle hit, its hit position, and
    /// that triangle's world-space unit normal. False on miss. The ray
    /// direction must be unit-length in world space.
    /// </summary>
    public static bool TryGetUv(Vector3 rayOrigin, Vector3 rayDir,
            MeshInstance3D mesh, out Vector2 uv, out Vector3 hitPos, out Vector3 normal)
    {
        // On a miss the outs keep these values: zero UV, zero position and an Up normal.
        uv = Vector2.Zero;
        hitPos = Vector3.Zero;
        normal = Vector3.Up;
        if (mesh?.Mesh == null)
        {
            return false;
        }
        Transform3D toLocal = mesh.GlobalTransform.AffineInverse();
        Vector3 localOrigin = toLocal * rayOrigin;
        // Transform the direction and renormalize: a scaled mesh transform
        // would otherwise leave the local direction non-unit.
        Vector3 localDir = (toLocal.Basis * rayDir).Normalized();
        // The AABB is in mesh-local space, so it is tested with the local ray. If the ray misses
        // the box it misses every triangle, and the loops below are skipped.
        if (!RayHitsAabb(mesh.Mesh.GetAabb(), localOrigin, localDir))
        {
            return false;
        }

        float best = float.MaxValue;
        bool found = false;
        // Normals get the inverse-transpose of the mesh transform's basis,
        // not the transform's own basis: under non-uniform scale the two
        // differ, and the plain basis would point the normal off-surface.
        Basis n2wBasis = mesh.GlobalTransform.Basis.Inverse().Transposed();
        ArrayMesh? arrayMesh = mesh.Mesh as ArrayMesh;

        for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
        {
            // Defensive: a non-triangle surface would make the index/3
            // triangle math and the RayIntersectsTriangle read nonsense.
            if (arrayMesh != null && arrayMesh.SurfaceGetPrimitiveType(surface) != Mesh.PrimitiveType.Triangles)
            {
                continue;
            }
            Godot.Collections.Array arrays = mesh.Mesh.SurfaceGetArrays(surface);
            Vector3[] verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            Vector2[] uvs = arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            // UVs are read with the vertex index, so a surface whose UV channel is absent or has a
            // different length would not line up and is skipped.
            if (verts.Length == 0 || uvs.Length != verts.Length)
            {
                continue;
            }
            int[] indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // Without indices, every three consecutive vertices form a triangle. Integer division
            // drops a trailing one or two, so 8 vertices give 2 triangles.
            int triCount = (indices.Length != 0 ? indices.Length : verts.Length) / 3;
            for (int t = 0; t < triCount; t++)
            {
                int ia;
                int ib;
                int ic;
                if (indices.Length != 0)
                {
                    ia = indices[t * 3];
                    ib = indices[t * 3 + 1];
                    ic = indices[t * 3 + 2];
                }
                else
                {
                    ia = t * 3;
                    ib = t * 3 + 1;
                    ic = t * 3 + 2;
                }

                Vector3 a = verts[ia];
                Vector3 b = verts[ib];
                Vector3 c = verts[ic];
                Variant hit = Geometry3D.RayIntersectsTriangle(localOrigin, localDir, a, b, c);
                if (hit.VariantType == Variant.Type.Nil)
                {
                    continue;
                }
                // Compare in world units so a non-uniformly scaled mesh
                // still picks the visually-nearest triangle to tap.
                Vector3 worldHit = mesh.GlobalTransform * hit.AsVector3();
                float d = worldHit.DistanceTo(rayOrigin);
                // Only a strictly nearer hit replaces the best one, so at equal distance the first
                // triangle found is kept.
                if (d >= best)
                {
                    continue;
                }
                // The hit point is enough for barycentric weights.
                Vector3 w = Geometry3D.GetTriangleBarycentricCoords(hit.AsVector3(), a, b, c);
                best = d;
                uv = uvs[ia] * w.X + uvs[ib] * w.Y + uvs[ic] * w.Z;
                hitPos = worldHit;
                // (c - a) x (b - a) points out of a face wound clockwise, as Godot's front faces
                // are. Swapping the operands flips the normal.
                Vector3 normalLocal = (c - a).Cross(b - a);
                normal = (n2wBasis * normalLocal).Normalized();
                found = true;
            }
        }
        return found;
    }

    /// <summary>Slab test: true if the ray (unit dir) passes through the box.</summary>
    private static bool RayHitsAabb(Aabb box, Vector3 from, Vector3 dir)
    {
        Vector3 min = box.Position;
        Vector3 max = box.Position + box.Size;
        float tNear = float.NegativeInfinity;
        float tFar = float.PositiveInfinity;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = from[axis];
            float d = dir[axis];
            // A ray parallel to this axis never crosses its slabs, so it hits only if its origin
            // lies between them. This check also avoids dividing by nearly zero.
            if (Mathf.Abs(d) < 0.00000001f)
            {
                if (o < min[axis] || o > max[axis])
                {
                    return false;
                }
                continue;
            }
            float inv = 1.0f / d;
            float t1 = (min[axis] - o) * inv;
            float t2 = (max[axis] - o) * inv;
            if (t1 > t2)
            {
                float swap = t1;
                t1 = t2;
                t2 = swap;
            }
            tNear = Mathf.Max(tNear, t1);
            tFar = Mathf.Min(tFar, t2);
            if (tNear > tFar)
            {
                return false;
            }
        }
        // An origin inside the box gives tNear < 0 but tFar >= 0, which still counts as a hit.
        // tFar < 0 means the whole box lies behind the ray.
        return tFar >= 0.0f;
    }
}
