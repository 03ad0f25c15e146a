shader_type sky;

uniform vec4 top_color : source_color;
uniform vec4 horizon_color : source_color;
uniform vec3 sun_dir;
uniform vec3 moon_dir;
uniform vec4 sun_color : source_color;
uniform float sun_vis;
uniform float night;
uniform float cloud_cover;
uniform float cloud_dark;
uniform float flash;
uniform float wind;

void sky() {
	COLOR = top_color.rgb;
}
