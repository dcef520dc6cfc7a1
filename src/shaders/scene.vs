#version 330
// matModel turns the yard's parts into world coordinates.
in vec3 vertexPosition;
in vec3 vertexNormal;
uniform mat4 mvp, matModel;
out vec3 fragPos, fragNormal, localPos;
flat out int inst;

void main() {
    fragPos = (matModel * vec4(vertexPosition, 1.0)).xyz;
    fragNormal = mat3(matModel) * vertexNormal;
    localPos = vertexPosition;
    inst = 0;
    gl_Position = mvp * vec4(vertexPosition, 1.0);
}
