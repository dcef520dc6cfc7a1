#version 330
// Tilt-shift, the sun's glow, vignette and grain.
in vec2 fragTexCoord;
uniform sampler2D texture0;
uniform vec2 u_res, u_screen, u_sunUv;
uniform float u_focusY, u_tilt, u_blur, u_grain, u_vignette, u_glow, u_time;
out vec4 finalColor;

void main() {
    vec2 uv = fragTexCoord, screen = vec2(uv.x, 1.0 - uv.y), v = screen - 0.5;
    float blur = u_tilt * u_blur * smoothstep(0.15, 0.5, abs(screen.y - u_focusY)) * 4.0;
    vec3 col = texture(texture0, uv).rgb;
    for (int i = 0; i < 8; i++) col += texture(texture0, uv + vec2(cos(i * 0.785), sin(i * 0.785)) * blur * (1 + i % 2) / u_res).rgb;
    col = col / 9.0 + u_glow * vec3(0.5, 0.42, 0.3) * exp(-length((screen - u_sunUv) * vec2(u_screen.x / u_screen.y, 1.0)) * 6.0);
    col *= 1.0 - dot(v, v) * 1.2 * u_vignette;
    finalColor = vec4(col + u_grain * (fract(sin(dot(gl_FragCoord.xy + u_time, vec2(12.9898, 78.233))) * 43758.5453) - 0.5) * 0.08, 1.0);
}
