shader_type spatial;

uniform float island_base;
uniform float light_level;
uniform float wind;
uniform float rain;

void fragment() {
	ALBEDO = vec3(0.1, 0.4, 0.55);
}
