/*
 * Value record grouping a Vector3 offset, a quaternion spin and a float scale that defaults to 1.
 */
using System.Numerics;

namespace TwistedCube.Cube;
public record struct PieceFly(Vector3 Offset, Quaternion Spin, float Scale = 1.0f);
