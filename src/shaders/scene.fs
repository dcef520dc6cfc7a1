#version 330
// A colour per kind, lit by sun, sky and ground, shadowed and fogged.
in vec3 fragPos, fragNormal, localPos;
flat in int inst;
uniform vec3 u_viewPos, u_up, u_sunDir, u_sunColor, u_skyColor, u_groundColor, u_fogColor, u_tint, u_castle, u_brick[3], u_petal[4];
uniform vec2 u_pathDir, u_tavernDir;
uniform vec4 u_road;
uniform float u_cutY, u_groundY, u_fogNear, u_fogFar, u_vary, u_cut, u_shadowStrength, u_texel;
uniform int u_kind, u_season, u_shadowMode;
uniform mat4 u_lightVP;
uniform sampler2D u_shadowMap;
out vec4 finalColor;

float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float near(vec2 p, vec2 a, vec2 b, float w) { vec2 ab = b - a; return 1.0 - step(w, length(p - a - ab * clamp(dot(p - a, ab) / dot(ab, ab), 0.0, 1.0))); }

void main() {
    // Seen from below, what lies under the cut thins away.
    if (localPos.y < u_cutY && hash(gl_FragCoord.xy) < u_cut) discard;
    vec3 n = normalize(fragNormal) * (gl_FrontFacing ? 1.0 : -1.0), base = u_tint;
    vec2 xz = localPos.xz;
    if (u_kind == 0) {
        base = vec3[](vec3(0.42, 0.62, 0.3), vec3(0.5, 0.6, 0.26), vec3(0.55, 0.5, 0.3), vec3(0.9, 0.92, 0.96))[u_season] * (0.9 + 0.2 * hash(floor(xz * 2.0)));
        float stone = max(max(near(xz, vec2(0.0), u_pathDir * 60.0, 1.4), near(xz, vec2(0.0), u_tavernDir * 26.0, 1.4)),
            max(near(xz, u_road.xy, u_road.zw, 2.8), step(length(xz - u_castle.xz), 18.0)));
        base = mix(base, vec3(0.62, 0.58, 0.52), stone);
    }
    if (u_kind == 1) base = u_brick[int(hash(floor(vec2(localPos.x + localPos.z, localPos.y * 2.5))) * 2.99)];
    if (u_vary > 0.5) base = u_petal[inst % 4];
    float lit = 1.0;
    vec4 l = u_lightVP * vec4(fragPos, 1.0);
    vec3 p = l.xyz / l.w * 0.5 + 0.5;
    if (u_shadowMode > 0 && p.x > 0.0 && p.x < 1.0 && p.y > 0.0 && p.y < 1.0) {
        lit = 0.0;
        for (int i = 0; i < 9; i++) lit += p.z - 0.0004 > texture(u_shadowMap, p.xy + vec2(i % 3 - 1, i / 3 - 1) * u_texel).r ? 0.0 : 1.0 / 9.0;
        lit = mix(1.0, lit, u_shadowStrength);
    }
    vec3 col = base * (u_sunColor * max(dot(n, u_sunDir), 0.0) * lit + mix(u_groundColor, u_skyColor, dot(n, u_up) * 0.5 + 0.5)
        * min(1.0, localPos.y - u_groundY + 0.6 + float(u_kind == 0)));   // less sky reaches near the ground
    finalColor = vec4(mix(col, u_fogColor, smoothstep(u_fogNear, u_fogFar, length(fragPos - u_viewPos))), 1.0);
}
