shader_type spatial;

// Paint mask from MeshSurfacePainter: red = how much paint covers the texel.
uniform sampler2D paint_map;
uniform vec3 base_color = vec3(0.55, 0.58, 0.62);
uniform vec3 paint_color = vec3(0.9, 0.3, 0.12);

void fragment() {
	ALBEDO = mix(base_color, paint_color, clamp(texture(paint_map, UV).r, 0.0, 1.0));
}
