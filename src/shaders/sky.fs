#version 330
// Horizon to zenith, the sun, and clouds on the yard's axes.
in vec3 fragPos;
uniform vec3 u_viewPos, u_up, u_fx, u_fz, u_sunDir, u_sunColor, u_zenith, u_horizon;
uniform float u_cloudCover, u_time;
out vec4 finalColor;

float noise(vec2 p) { return sin(p.x * 1.7 + sin(p.y * 1.3)) * sin(p.y * 2.1 + sin(p.x * 0.9)) * 0.5 + 0.5; }

void main() {
    vec3 dir = normalize(fragPos - u_viewPos);
    float h = dot(dir, u_up), s = max(dot(dir, u_sunDir), 0.0);
    vec3 col = mix(u_horizon, u_zenith, sqrt(max(h, 0.0))) * (h < 0.0 ? 0.7 : 1.0) + u_sunColor * (pow(s, 900.0) * 4.0 + pow(s, 12.0) * 0.25);
    vec2 uv = vec2(dot(dir, u_fx), dot(dir, u_fz)) / (abs(h) + 0.15) * 2.0 + u_time * 0.02;
    float cover = smoothstep(1.0 - u_cloudCover, 1.3 - u_cloudCover, noise(uv) * 0.7 + noise(uv * 2.7) * 0.3) * smoothstep(0.0, 0.15, h);
    finalColor = vec4(mix(col, mix(u_horizon, vec3(1.0), 0.6) * (0.5 + 0.5 * u_sunColor), cover * 0.85), 1.0);
}
