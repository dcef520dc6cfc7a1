#version 330
// The shadow pass writes depth only.
void main() {}
