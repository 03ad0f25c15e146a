shader_type spatial;

uniform float wetness;
uniform float snow;

void fragment() {
	ALBEDO = vec3(0.9, 0.8, 0.6);
}
