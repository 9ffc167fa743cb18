using System.Collections.Generic;
using Godot;

namespace SpatialPainting;

/// <summary>
/// Rasterises a mesh's UV0 layout into a mesh-space position texture and a
/// mesh-space normal texture — the data a surface-space brush (and any other
/// "project onto the surface" logic) needs, instead of relying on camera
/// rays alone.
///
/// For each triangle, find every texel whose centre lands inside the
/// triangle's UV triangle, then barycentric-interpolate the 3D position /
/// normal there. The result is a per-surface-texel "what surface point sits
/// here, and which way does it face" map.
///
/// Pure CPU raster, done once per (mesh, resolution) pair and cached.
/// </summary>
public static class SurfaceMapBaker
{
    /// <summary>Position-map + normal-map textures for one surface, UV0 -> mesh space.</summary>
    public sealed class Maps
    {
        public ImageTexture Position { get; init; } = null!;
        public ImageTexture Normal { get; init; } = null!;
        /// <summary>Mesh-space bounds enclosing every baked position texel.</summary>
        public Aabb Bounds { get; init; }
        /// <summary>Fraction of texels that landed on some surface (0..1).</summary>
        public float Coverage { get; init; }
    }

    /// <summary>
    /// Entries are never removed here, so a mesh's geometry is read only on its first bake at a
    /// given resolution.
    /// </summary>
    private static readonly Dictionary<(ulong id, int res), Maps> _cache = new();

    /// <summary>Memoised bake — first call for a (mesh, resolution) pair does the work.</summary>
    public static Maps? GetOrBake(Mesh mesh, int resolution)
    {
        if (mesh == null || resolution <= 0) return null;
        var key = (mesh.GetInstanceId(), resolution);
        if (_cache.TryGetValue(key, out var hit)) return hit;
        Maps? baked = Bake(mesh, resolution);
        // A null bake is not cached, so a mesh that covers no texel is baked again on every call.
        if (baked != null) _cache[key] = baked;
        return baked;
    }

    public static Maps? Bake(Mesh mesh, int resolution)
    {
        if (mesh == null || resolution <= 0) return null;
        var pos = Image.CreateEmpty(resolution, resolution, false, Image.Format.Rgbah); // half-float: positions are world units, not 0..1
        var nrm = Image.CreateEmpty(resolution, resolution, false, Image.Format.Rgbah);
        // Alpha 0 marks a texel that no triangle has written. RasterTri reads this to count each
        // texel only once.
        pos.Fill(new Color(0, 0, 0, 0));
        nrm.Fill(new Color(0, 0, 0, 0));
        Aabb bounds = default;
        bool boundsInit = false;
        int covered = 0;

        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            // Skip anything that isn't a triangle-list surface (lines/points have no
            // surface area to rasterise; PrimitiveType is only queried on ArrayMesh).
            if (mesh is ArrayMesh arrayMesh && arrayMesh.SurfaceGetPrimitiveType(s) != Mesh.PrimitiveType.Triangles)
                continue;

            Godot.Collections.Array arrays = mesh.SurfaceGetArrays(s);
            Vector3[] verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            Vector2[] uvs = arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            if (verts.Length == 0 || uvs.Length == 0) continue;
            Vector3[] norms = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            int[] idx = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            int triCount = (idx.Length != 0 ? idx.Length : verts.Length) / 3;

            for (int t = 0; t < triCount; t++)
            {
                int i0 = idx.Length != 0 ? idx[t * 3] : t * 3;
                int i1 = idx.Length != 0 ? idx[t * 3 + 1] : t * 3 + 1;
                int i2 = idx.Length != 0 ? idx[t * 3 + 2] : t * 3 + 2;
                covered += RasterTri(pos, nrm, resolution,
                    uvs[i0], uvs[i1], uvs[i2],
                    verts[i0], verts[i1], verts[i2],
                    Nrm(norms, i0), Nrm(norms, i1), Nrm(norms, i2),
                    ref bounds, ref boundsInit);
            }
        }
        // The result is null when no texel centre fell inside any UV triangle, which includes a
        // mesh with no triangle surfaces.
        if (!boundsInit) return null;

        int texels = resolution * resolution;
        return new Maps
        {
            Position = ImageTexture.CreateFromImage(pos),
            Normal = ImageTexture.CreateFromImage(nrm),
            Bounds = bounds,
            Coverage = (float)covered / texels,
        };
    }

    private static Vector3 Nrm(Vector3[] norms, int i) => i < norms.Length ? norms[i] : Vector3.Up;

    /// <summary>Barycentric-rasterise one UV triangle into the position/normal images.</summary>
    private static int RasterTri(Image pos, Image nrm, int res,
        Vector2 uv0, Vector2 uv1, Vector2 uv2,
        Vector3 p0, Vector3 p1, Vector3 p2,
        Vector3 n0, Vector3 n1, Vector3 n2,
        ref Aabb bounds, ref bool boundsInit)
    {
        // UVs are scaled to texel units, and texel (x, y) has its centre at (x + 0.5, y + 0.5). At
        // resolution 512, UV (0.5, 0.25) maps to (256, 128).
        Vector2 a = uv0 * res, b = uv1 * res, c = uv2 * res;
        float area = Edge(a, b, c);
        if (Mathf.Abs(area) < 1e-6f) return 0;
        float invArea = 1f / area;
        // The box is clamped to the image, so the parts of a triangle outside UV 0..1 are not
        // drawn.
        int minX = Mathf.Clamp((int)Mathf.Floor(Mathf.Min(a.X, Mathf.Min(b.X, c.X))), 0, res - 1);
        int maxX = Mathf.Clamp((int)Mathf.Ceil(Mathf.Max(a.X, Mathf.Max(b.X, c.X))), 0, res - 1);
        int minY = Mathf.Clamp((int)Mathf.Floor(Mathf.Min(a.Y, Mathf.Min(b.Y, c.Y))), 0, res - 1);
        int maxY = Mathf.Clamp((int)Mathf.Ceil(Mathf.Max(a.Y, Mathf.Max(b.Y, c.Y))), 0, res - 1);
        int hit = 0;

        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // Dividing by the signed area makes the weights positive inside the triangle for
                // either UV winding.
                float wa = Edge(b, c, p) * invArea;
                float wb = Edge(c, a, p) * invArea;
                float wc = Edge(a, b, p) * invArea;
                const float eps = -0.0001f; // small tolerance so texels on shared edges are not dropped
                if (wa < eps || wb < eps || wc < eps) continue;

                Vector3 wpos = p0 * wa + p1 * wb + p2 * wc;
                Vector3 wnrm = n0 * wa + n1 * wb + n2 * wc;
                wnrm = wnrm.LengthSquared() > 1e-12f ? wnrm.Normalized() : Vector3.Up;

                // Where UV triangles overlap, the later one overwrites the texel but it is counted
                // only once, which keeps Coverage at most 1.
                bool alreadyCovered = pos.GetPixel(x, y).A > 0f;
                pos.SetPixel(x, y, new Color(wpos.X, wpos.Y, wpos.Z, 1));
                nrm.SetPixel(x, y, new Color(wnrm.X, wnrm.Y, wnrm.Z, 1));
                // The first point starts a zero-size box, so the bounds include the origin only if
                // a texel lies there.
                bounds = boundsInit ? bounds.Expand(wpos) : new Aabb(wpos, Vector3.Zero);
                boundsInit = true;
                if (!alreadyCovered) hit++;
            }
        return hit;
    }

    /// <summary>Signed 2x area of triangle (p,q,r) — positive when counter-clockwise.</summary>
    private static float Edge(Vector2 p, Vector2 q, Vector2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
}
