/*
 * Loads a shader pair from the shaders folder with a default material, and sets uniforms by name.
 * Uniform locations are looked up once and then cached. Set chooses the uniform type from the
 * value's runtime type.
 */
using System.Numerics;
using Raylib_cs;

namespace TwistedCube.Scene;

/// <summary>The post pass's focus band, effects and sun on screen.</summary>
public readonly record struct PostSettings(float FocusY, bool TiltShift, float Blur, bool Grain, float Glow, Vector2 SunUv);

/// <summary>A shader from shaders/ and its material, locations cached; not loaded, Ok is false and Set does nothing.</summary>
public struct ShaderBox
{
    Dictionary<string, int> _locs;
    public Shader Shader { get; private set; }
    public Material Material { get; private set; }
    public bool Ok { get; private set; }

    public static unsafe ShaderBox Load(string? vs, string fs, bool instanced = false)
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "shaders");
        // A null vertex path is passed through so raylib uses its default vertex shader.
        var shader = Raylib.LoadShader(vs == null ? null! : Path.Combine(dir, vs), Path.Combine(dir, fs));
        // raylib falls back to its default shader when loading fails, so a matching id means the
        // load failed.
        bool ok = shader.Id != Rlgl.GetShaderIdDefault();
        // For instanced drawing, the model-matrix slot is pointed at the per-instance transform
        // attribute.
        if (ok && instanced) shader.Locs[(int)ShaderLocationIndex.MatrixModel] = Raylib.GetShaderLocationAttrib(shader, "instanceTransform");
        var material = Raylib.LoadMaterialDefault();
        material.Shader = shader;
        return new ShaderBox { _locs = new(), Shader = shader, Material = material, Ok = ok };
    }

    /// <summary>
    /// When nothing is loaded this returns −1 without touching the cache, which also covers a
    /// default box that has no dictionary.
    /// </summary>
    int Loc(string name) => !Ok ? -1 : _locs.TryGetValue(name, out int loc) ? loc : _locs[name] = Raylib.GetShaderLocation(Shader, name);

    public void Set<T>(string name, T v) where T : unmanaged
    {
        if (v is Matrix4x4 m) Raylib.SetShaderValueMatrix(Shader, Loc(name), m);
        else Raylib.SetShaderValue(Shader, Loc(name), v, v switch { int => ShaderUniformDataType.Int, Vector2 => ShaderUniformDataType.Vec2,
            Vector3 => ShaderUniformDataType.Vec3, Vector4 => ShaderUniformDataType.Vec4, _ => ShaderUniformDataType.Float });
    }

    public void Set(string name, Vector3[] v) => Raylib.SetShaderValueV(Shader, Loc(name), v, ShaderUniformDataType.Vec3, v.Length);

    public void Unload()
    {
        if (Ok) Raylib.UnloadShader(Shader);
        // Ok is cleared only on this copy of the struct.
        Ok = false;
    }
}
