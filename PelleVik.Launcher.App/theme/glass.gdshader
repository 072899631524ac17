shader_type canvas_item;

// The glass pane in its plainest form: its fill, and its edge along the rim. The other uniforms
// are the ones GlassPanel sets, kept so the pane's look has somewhere to go.
uniform vec4 fill : source_color;
uniform vec4 edge : source_color;
uniform vec4 holo_top : source_color;
uniform vec4 holo_mid : source_color;
uniform vec4 holo_bottom : source_color;
uniform vec4 holo_edge : source_color;
uniform vec4 holo_lines : source_color;
uniform vec4 holo_corner : source_color;
uniform vec4 flare_color : source_color;
uniform float flicker = 1.0;
uniform float tear = 0.0;
uniform float blur = 3.0;
uniform float see = 1.0;
uniform float holo = 1.0;
uniform vec2 size = vec2(1.0);

void fragment() {
	vec2 px = UV * size;
	float rim = min(min(px.x, px.y), min(size.x - px.x, size.y - px.y));
	COLOR = rim < 1.0 ? edge : fill;
}
