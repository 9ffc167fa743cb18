using Godot;

namespace SpatialPainting;

/// <summary>
/// Attaches to (or discovers) an existing MeshInstance3D and lets you paint
/// its surface into an additive paint mask that the mesh's ShaderMaterial
/// reads back through a uniform.
///
/// Brush (BrushMode, swapped at runtime):
///   ObjectSphere - object-space sphere stamp. Every mask texel is tested
///     against baked position and normal maps: the distance from its surface
///     point to the hit point, and how its normal faces the hit normal
///     (see NormalReject).
///   UvSquare - flat comparison brush: a soft square stamped directly in
///     texture space around the hit UV, UvBrushPixels in half-size.
/// </summary>
[GlobalClass]
public partial class MeshSurfacePainter : Node
{
    [Export] public MeshInstance3D TargetMesh { get; set; }
    [Export] public int MaskResolution { get; set; } = 512;
    [Export] public BrushMode Brush { get; set; } = BrushMode.ObjectSphere;

    [Export(PropertyHint.Range, "0.01,2.0,0.01")]
    public float BrushRadius { get; set; } = 0.15f;

    [Export(PropertyHint.Range, "2,256,1")]
    public int UvBrushPixels { get; set; } = 48;

    [Export(PropertyHint.Range, "0.0,1.0,0.01")]
    public float Strength { get; set; } = 0.6f;

    /// <summary>
    /// ObjectSphere only: minimum facing between texel normal and hit normal.
    /// -1 = never reject, 0 = front half only, -0.25 = forgiving default that
    /// still covers cube side edges.
    /// </summary>
    [Export(PropertyHint.Range, "-1.1,1.0,0.01")]
    public float NormalReject { get; set; } = -0.25f;

    /// <summary>Uniform name the material reads the paint mask from.</summary>
    [Export] public string PaintMapParam { get; set; } = "paint_map";

    [Export] public Shader BrushShader { get; set; }

    [Export] public bool ClickToPaint { get; set; } = true;

    [Export] public MouseButton PaintButton { get; set; } = MouseButton.Left;

    /// <summary>The shared paint mask - for inspection or reuse elsewhere.</summary>
    public Texture2D Mask => _mask;

    private DrawableTexture2D _mask;
    private ShaderMaterial _sphereBrush;
    private ImageTexture _uvBrush;
    private BlitMaterial _uvBlit;
    private int _uvBrushSize;

    private SurfaceMapBaker.Maps _maps;
    private Image _nrmImage;

    private bool _ready;

    private const string BrushCode = """

        shader_type texture_blit;
        render_mode blend_add;

        uniform sampler2D position_map : hint_blit_source0;
        uniform sampler2D normal_map   : hint_blit_source1;

        uniform vec3  hit_pos;
        uniform vec3  hit_normal;
        uniform float radius = 0.15;
        uniform float strength = 0.5;
        uniform float normal_reject = -0.25;

        void blit() {
            vec4 surf = texture(position_map, UV);
            vec3 nrm  = texture(normal_map, UV).xyz;

            float dist   = distance(surf.xyz, hit_pos);
            float facing = dot(normalize(nrm), hit_normal);

            float amount = strength
                * (1.0 - smoothstep(0.0, radius, dist))
                * step(0.5, surf.a)
                * step(normal_reject, facing);

            COLOR0 = vec4(amount, 0.0, 0.0, 0.0);
        }

        """;

    public override void _Ready()
    {
        // The search is depth-first from the parent and takes the first MeshInstance3D found,
        // which may be this node's sibling.
        if (TargetMesh == null)
            TargetMesh = FindFirstMesh(GetParent());

        if (TargetMesh?.Mesh == null)
        {
            GD.PushWarning("[MeshSurfacePainter] No target mesh; disabled.");
            return;
        }

        var material = ResolvePerInstanceMaterial(TargetMesh);
        if (material == null)
        {
            GD.PushWarning("[MeshSurfacePainter] Target mesh has no " +
                "ShaderMaterial for the paint map; disabled.");
            return;
        }

        // The maps are baked at MaskResolution so SampleBakedNormal can index the normal image
        // with the same pixel maths as the mask.
        _maps = SurfaceMapBaker.GetOrBake(TargetMesh.Mesh, MaskResolution);
        if (_maps == null)
        {
            GD.PushWarning("[MeshSurfacePainter] Surface-map bake failed " +
                "(mesh has no UV0 triangles?); disabled.");
            return;
        }
        // The normal map is read into an Image once, so sampling it on each click needs no further
        // readback.
        _nrmImage = _maps.Normal.GetImage();

        _mask = new DrawableTexture2D();
        // The Rgba8 mask starts black, and accumulated paint saturates at 1.0 per channel.
        _mask.Setup(MaskResolution, MaskResolution,
            DrawableTexture2D.DrawableFormat.Rgba8, Colors.Black, false);
        material.SetShaderParameter(PaintMapParam, _mask);

        // A custom BrushShader must declare the same uniform names that StampSphere sets.
        var shader = BrushShader ?? new Shader { Code = BrushCode };
        _sphereBrush = new ShaderMaterial { Shader = shader };

        // UvBrushPixels is a half-size, so the default 48 gives a 96-pixel texture.
        _uvBrushSize = UvBrushPixels * 2;
        _uvBrush = MakeBrush(_uvBrushSize);
        _uvBlit = new BlitMaterial { BlendMode = BlitMaterial.BlendModeEnum.Add };

        _ready = true;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!_ready || !ClickToPaint) return;
        // Paint fires on press only, so a release does not stamp a second time.
        if (@event is not InputEventMouseButton mb
            || !mb.Pressed || mb.ButtonIndex != PaintButton)
            return;

        var cam = GetViewport()?.GetCamera3D();
        if (cam == null) return;

        var mouse = mb.Position;
        PaintAlongRay(cam.ProjectRayOrigin(mouse), cam.ProjectRayNormal(mouse));
    }

    /// <summary>
    /// Paint one stamp along an arbitrary ray (alt entry point - for UI
    /// "paint here" buttons or automated tests). Returns false if the ray
    /// missed the mesh. `amount` scales the stamp added to the mask.
    /// </summary>
    public bool PaintAlongRay(Vector3 rayOrigin, Vector3 rayDir, float amount = 1.0f)
    {
        if (!_ready) return false;

        if (!MeshUvRaycaster.TryGetUv(rayOrigin, rayDir, TargetMesh,
                out var uv, out var worldPos, out var worldNrm))
            return false;

        // UvSquare stamps straight into texture space around the hit UV.
        if (Brush == BrushMode.UvSquare)
        {
            StampUv(uv, amount);
            return true;
        }

        // ObjectSphere: prefer the baked normal at this UV; fall back to the
        // hit normal if the bake has nothing there.
        var n = SampleBakedNormal(uv);
        // A baked sample shorter than 0.5 counts as no data at this UV, and the hit normal is used
        // instead.
        if (n.LengthSquared() < 0.25f)
        {
            // Both the brush normal and the brush position go into the mesh's local space, the
            // space the position and normal maps are sampled in.
            n = TargetMesh.GlobalTransform.Basis.Inverse() * worldNrm;
        }

        // Because the hit point is made object-local, BrushRadius is measured in mesh units and
        // scales with the node's transform.
        StampSphere(TargetMesh.GlobalTransform.AffineInverse() * worldPos,
            n.Normalized(), amount);
        return true;
    }

    /// <summary>Wipe the paint mask back to blank immediately.</summary>
    public void Clear()
    {
        if (!_ready) return;
        // Clearing re-runs Setup with black, the same state as after _Ready.
        _mask.Setup(MaskResolution, MaskResolution,
            DrawableTexture2D.DrawableFormat.Rgba8, Colors.Black, false);
    }

    private void StampSphere(Vector3 localPos, Vector3 localNormal, float amount)
    {
        _sphereBrush.SetShaderParameter("hit_pos", localPos);
        _sphereBrush.SetShaderParameter("hit_normal", localNormal);
        _sphereBrush.SetShaderParameter("radius", BrushRadius);
        // Clamping caps one stamp at full strength. Repeated stamps still add up because the brush
        // blends additively.
        _sphereBrush.SetShaderParameter("strength",
            Mathf.Clamp(amount * Strength, 0f, 1f));
        _sphereBrush.SetShaderParameter("normal_reject", NormalReject);

        // Order matters: index 0 feeds position_map (hint_blit_source0), index 1 feeds normal_map
        // (hint_blit_source1).
        var src = new Godot.Collections.Array { _maps.Position, _maps.Normal };
        // The whole mask is blitted, because every texel's baked surface point must be tested
        // against the sphere.
        _mask.Call("blit_rect_multi",
            new Rect2I(0, 0, MaskResolution, MaskResolution),
            src,
            new Godot.Collections.Array(),
            Colors.White, 0, _sphereBrush);
    }

    private void StampUv(Vector2 uv, float amount)
    {
        // Offset by half the brush so the stamp is centred on the hit texel. With uv.X 0.5,
        // resolution 512 and size 96, px = 256 - 48 = 208.
        int px = Mathf.RoundToInt(uv.X * MaskResolution) - _uvBrushSize / 2;
        int py = Mathf.RoundToInt(uv.Y * MaskResolution) - _uvBrushSize / 2;
        float a = Mathf.Clamp(amount * Strength, 0f, 1f);

        _mask.BlitRect(new Rect2I(px, py, _uvBrushSize, _uvBrushSize),
            _uvBrush, new Color(a, a, a, 1f), 0, _uvBlit);
    }

    private Vector3 SampleBakedNormal(Vector2 uv)
    {
        if (_nrmImage == null) return Vector3.Zero;
        // Clamped because uv 1.0 rounds to MaskResolution, one past the last pixel. For example,
        // 1.0 * 512 = 512 becomes 511.
        int px = Mathf.Clamp(Mathf.RoundToInt(uv.X * MaskResolution),
            0, MaskResolution - 1);
        int py = Mathf.Clamp(Mathf.RoundToInt(uv.Y * MaskResolution),
            0, MaskResolution - 1);
        var c = _nrmImage.GetPixel(px, py);
        return new Vector3(c.R, c.G, c.B);
    }

    private static ImageTexture MakeBrush(int size)
    {
        var img = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        float c = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // d is the distance from the brush centre, normalised so 0 is the centre and 1 is
                // the edge midpoint. The corners exceed 1 and clamp to zero.
                var d = new Vector2(x + 0.5f - c, y + 0.5f - c).Length() / c;
                float t = Mathf.Clamp(1f - d, 0f, 1f);
                // Squaring gives a soft falloff: halfway out, t = 0.5² = 0.25.
                t *= t;
                // Only red carries paint, matching the brush shader's COLOR0.r.
                img.SetPixel(x, y, new Color(t, 0, 0, 1f));
            }
        }
        return ImageTexture.CreateFromImage(img);
    }

    private static MeshInstance3D FindFirstMesh(Node node)
    {
        if (node == null) return null;
        if (node is MeshInstance3D m) return m;
        foreach (var child in node.GetChildren())
        {
            var found = FindFirstMesh(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// The material the mesh actually renders with (material_override if
    /// set, else slot 0's active material). If that's a ShaderMaterial it
    /// gets duplicated and used as a material_override - the original
    /// material is never mutated, and several instances sharing one shader
    /// material are each painted independently. A non-shader slot 0 (e.g. a
    /// plain StandardMaterial3D) has no uniform to receive the mask, so the
    /// painter stays disabled rather than silently doing nothing.
    /// </summary>
    private static ShaderMaterial ResolvePerInstanceMaterial(MeshInstance3D mesh)
    {
        var src = (mesh.MaterialOverride ?? mesh.GetActiveMaterial(0)) as ShaderMaterial;
        if (src == null) return null;

        // This is a shallow duplicate: subresources such as textures stay shared, and only the
        // parameters become per-instance.
        var perInstance = (ShaderMaterial)src.Duplicate(false);
        mesh.MaterialOverride = perInstance;
        return perInstance;
    }
}
