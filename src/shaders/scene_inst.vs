#version 330
// Instances sway in the wind; u_frame turns them into world coordinates.
in vec3 vertexPosition;
in vec3 vertexNormal;
in mat4 instanceTransform;
uniform mat4 mvp, u_frame;
uniform float u_time, u_wind;
uniform int u_kind;
out vec3 fragPos, fragNormal, localPos;
flat out int inst;

void main() {
    vec4 local = instanceTransform * vec4(vertexPosition, 1.0);
    float phase = u_time * 1.7 + local.x * 0.3 + local.z * 0.2;
    local.x += sin(phase) * u_wind * (u_kind == 6 ? vertexPosition.z + 0.7 : max(vertexPosition.y, 0.0));
    localPos = local.xyz;
    fragPos = mat3(u_frame) * local.xyz;
    fragNormal = mat3(u_frame) * mat3(instanceTransform) * vertexNormal;
    inst = gl_InstanceID;
    gl_Position = mvp * local;
}
