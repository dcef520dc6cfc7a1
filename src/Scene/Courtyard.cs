/*
 * Builds the scenery around the cube. Build generates raylib meshes, moves each one-off mesh into
 * place with At and files it as a Part, while trees and petals become Batches of one mesh with
 * per-instance transforms from Place. Positions derive from a few anchors: the castle path
 * direction, the tavern and two poles. Seasons masks hold one bit per Season value, read by Shows.
 */
using System.Numerics;
using Raylib_cs;

namespace TwistedCube.Scene;

/// <summary>The kinds scene.fs colours apart; the number is its u_kind.</summary>
public enum SceneMaterial { Ground, Brick, Roof, Wood, Leaf, Petal, Linen }

/// <summary>The yard below the cube (y up): built from raylib's generated meshes, so after the window opens.</summary>
public sealed class Courtyard : IDisposable
{
    public const float GroundY = -5.6f;

    /// <summary>
    /// Seasons holds one bit per Season number, so 15 shows the part all year.
    /// </summary>
    public sealed record Part(SceneMaterial Kind, Vector3 Tint, Mesh[] Meshes, bool Caster = true, bool CutBelow = false, bool DoubleSided = false, int Seasons = 15);

    /// <summary>One mesh drawn many times; Transforms in raylib's (transposed) order.</summary>
    public sealed record Batch(SceneMaterial Kind, Mesh Mesh, Matrix4x4[] Transforms, Vector3[] Tints, float Wind = 0, bool Vary = false,
        bool DoubleSided = false, bool Caster = true, bool CasterHigh = false, int Seasons = 15)
    {
        /// <summary>
        /// Tints cycle by season number: one tint serves every season, and with three tints winter
        /// (3) wraps to the first.
        /// </summary>
        public Vector3 TintFor(Season season) => Tints[(int)season % Tints.Length];
    }

    /// <summary>
    /// Side is horizontal, perpendicular to the path and 16 long, so the towers stand that far
    /// either side of the castle.
    /// </summary>
    static readonly Vector3 PathDir = new(MathF.Cos(-1.8907964f), 0, MathF.Sin(-1.8907964f)), Side = Vector3.Cross(PathDir, Vector3.UnitY) * 16;
    public static readonly Vector3 CastleAt = PathDir * 65 + new Vector3(0, GroundY, 0);
    static readonly Vector3 TavernAt = new(MathF.Cos(-0.7907964f) * 30, GroundY, MathF.Sin(-0.7907964f) * 30), PoleA = new(9, GroundY, 10), PoleB = new(16, GroundY, 10);
    /// <summary>The road the ground shader paints: x0, z0, x1, z1.</summary>
    public static readonly Vector4 Road = new(-120, 34, 120, 52);
    public static readonly Vector3[] BrickColours = [new(0.62f, 0.56f, 0.5f), new(0.55f, 0.5f, 0.46f), new(0.7f, 0.64f, 0.56f)];
    public static readonly Vector3[] PetalColours = [new(0.95f, 0.4f, 0.55f), new(1, 0.85f, 0.3f), new(0.6f, 0.45f, 0.95f), new(1, 1, 0.95f)];
    public static readonly Vector3[] ClothColours = [new(0.9f, 0.9f, 0.85f), new(0.4f, 0.6f, 0.9f), new(0.9f, 0.5f, 0.4f), new(0.95f, 0.85f, 0.5f)];

    public List<Part> Parts { get; } = new();
    public List<Batch> Batches { get; } = new();
    public List<Vector3> Chimneys { get; } = [TavernAt + new Vector3(2.5f, 10, 1.5f), TavernAt + new Vector3(-2.5f, 10, -1.5f)];
    /// <summary>
    /// Radius is 22 + (i*37 mod 50), so i = 1 gives 59 and i = 2 gives 46; points within about 18
    /// degrees of the path (dot 0.95 or more) are dropped.
    /// </summary>
    public Vector3[] Landmarks { get; } = Enumerable.Range(0, 28).Select(i => new Vector3(MathF.Cos(i * 2.4f), 0, MathF.Sin(i * 2.4f)) * (22 + i * 37 % 50))
        .Where(p => Vector3.Dot(Vector3.Normalize(p), PathDir) < 0.95f).Select(p => p + new Vector3(0, GroundY + 5, 0)).ToArray();   // the tree tops, off the castle path
    /// <summary>
    /// Cloths hang at 1/5 to 4/5 of the way between the poles (x 10.4 to 14.6), raised 2.8, turned
    /// upright about x and transposed like Place.
    /// </summary>
    public Matrix4x4[] Clothes { get; } = Enumerable.Range(1, 4).Select(i => Matrix4x4.Transpose(Matrix4x4.CreateRotationX(MathF.PI / 2)
        * Matrix4x4.CreateTranslation(Vector3.Lerp(PoleA, PoleB, i / 5f) + new Vector3(0, 2.8f, 0)))).ToArray();
    public Mesh ClothMesh { get; private set; }
    public Mesh SkyBall { get; private set; }

    /// <summary>
    /// Shift binds tighter than &amp;, so the leaves' mask 7 in winter gives 7 &gt;&gt; 3 = 0 and
    /// hides them.
    /// </summary>
    public static bool Shows(int seasons, Season season) => (seasons >> (int)season & 1) != 0;

    public void Build()
    {
        (SkyBall, ClothMesh) = (Raylib.GenMeshSphere(1, 24, 24), Raylib.GenMeshPlane(1.1f, 1.4f, 2, 2));
        Parts.Add(new(SceneMaterial.Ground, default, [At(Raylib.GenMeshPlane(480, 480, 8, 8), new(0, GroundY, 0))], Caster: false, CutBelow: true));
        Parts.Add(new(SceneMaterial.Brick, default, [At(Raylib.GenMeshCube(30, 14, 6), CastleAt + new Vector3(0, 7, 0)),
            At(Raylib.GenMeshCylinder(4, 22, 12), CastleAt + Side), At(Raylib.GenMeshCylinder(4, 22, 12), CastleAt - Side), At(Raylib.GenMeshCube(10, 6, 8), TavernAt + new Vector3(0, 3, 0))]));
        Parts.Add(new(SceneMaterial.Roof, new(0.55f, 0.25f, 0.2f), [At(Raylib.GenMeshCone(7.5f, 4, 4), TavernAt + new Vector3(0, 6, 0))]));
        // Chimney cubes are 3 tall and centred 1.5 below each chimney point, so they top out at
        // it.
        Parts.Add(new(SceneMaterial.Wood, new(0.45f, 0.32f, 0.22f), [.. Chimneys.Select(c => At(Raylib.GenMeshCube(1, 3, 1), c - new Vector3(0, 1.5f, 0))),
            At(Raylib.GenMeshCylinder(0.12f, 3.6f, 6), PoleA), At(Raylib.GenMeshCylinder(0.12f, 3.6f, 6), PoleB)]));
        // Trunks go 5 below the landmarks, which puts them at ground level; crowns scale from 0.8
        // to 1.2 by i mod 5.
        Batches.Add(new(SceneMaterial.Wood, Raylib.GenMeshCylinder(0.35f, 3.5f, 8), Landmarks.Select(p => Place(p - new Vector3(0, 5, 0), 1)).ToArray(), [new(0.4f, 0.3f, 0.22f)]));
        Batches.Add(new(SceneMaterial.Leaf, Raylib.GenMeshSphere(2.4f, 10, 10), Landmarks.Select((p, i) => Place(p, 0.8f + i % 5 * 0.1f)).ToArray(),
            [new(0.45f, 0.7f, 0.3f), new(0.28f, 0.52f, 0.2f), new(0.85f, 0.45f, 0.15f)], Wind: 0.08f, Seasons: 7));   // bare in winter
        Batches.Add(new(SceneMaterial.Petal, Raylib.GenMeshSphere(0.22f, 6, 6), Enumerable.Range(0, 160).Select(i => Place(
            new Vector3(MathF.Cos(i * 2.4f), 0, MathF.Sin(i * 2.4f)) * (6 + i * 7 % 16) + new Vector3(0, GroundY + 0.3f, 0), 1)).ToArray(),
            [Vector3.One], Wind: 0.3f, Vary: true, CasterHigh: true, Seasons: 3));   // spring and summer
    }

    static Matrix4x4 Place(Vector3 at, float scale) => Matrix4x4.Transpose(Matrix4x4.CreateScale(scale) * Matrix4x4.CreateTranslation(at));

    /// <summary>Moves a generated mesh to its place, on the CPU and the GPU.</summary>
    static unsafe Mesh At(Mesh mesh, Vector3 at)
    {
        // Shifts positions in the CPU array, then rewrites GPU buffer 0 with VertexCount × 12
        // bytes (three floats each); the mesh must already be uploaded.
        var v = (Vector3*)mesh.Vertices;
        for (int i = 0; i < mesh.VertexCount; i++) v[i] += at;
        Raylib.UpdateMeshBuffer(mesh, 0, v, mesh.VertexCount * 12, 0);
        return mesh;
    }

    public void Dispose()
    {
        foreach (var m in Parts.SelectMany(p => p.Meshes).Concat(Batches.Select(b => b.Mesh)).Append(ClothMesh).Append(SkyBall)) Raylib.UnloadMesh(m);
    }
}
