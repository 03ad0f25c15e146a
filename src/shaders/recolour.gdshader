shader_type spatial;

uniform sampler2D tex : source_color;
uniform vec4 main_color : source_color;
uniform vec4 light_color : source_color;
uniform vec4 dark_color : source_color;

void fragment() {
	ALBEDO = main_color.rgb;
}
