using System.Numerics;
using Raylib_cs;
using TwistedCube.BlueTooth;
using Color = Raylib_cs.Color;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

/*tab = 4 * space*/
namespace TwistedCube.Cube;
public record struct PieceFly(Vector3 Offset, Quaternion Spin, Single Scale = 1.0f);
