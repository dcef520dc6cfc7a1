/*
 * Draws the world around the dice with raylib: a sky dome, the courtyard's parts and instanced
 * batches, a sun shadow map, ambient effects and a post-processing pass to the screen. A frame
 * runs in this order. Update advances lighting, ambient effects and time. SetupFrame stores the
 * cube rotation and uploads the shared uniforms. RenderShadows fills the shadow map. BeginScene
 * picks the render target. DrawWorld and DrawAmbient draw. EndScene runs the post shader. Fields
 * such as _frame, _sunWorld, _cut and _shadowMode carry values from the setup calls into the draw
 * calls. RenderShadows, DrawWorld and DrawAmbient do nothing until Init has set _ready.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Raylib_cs;
using TwistedCube.Core;

namespace TwistedCube.Scene;

/// <summary>
/// The world around the dice: the yard's parts and instanced batches, the sky dome, a shadow map from
/// the sun, the ambient effects, and a post-processing pass over an offscreen render texture.
///
/// Everything draws in frame-local coordinates (the cube's own rotation already applied).
/// </summary>
public sealed class SceneRenderer : IDisposable
{
    /// <summary>
    /// Radius the unit sky mesh is scaled to, centred on the camera so the dome moves with the
    /// viewer.
    /// </summary>
    const int SkyRadius = 500;

    readonly Lighting _light = new();
    readonly Courtyard _yard = new();
    readonly Ambient _ambient = new();
    /// <summary>
    /// Starts at Spring, so the setter skips the ambient update until a different season is first
    /// set.
    /// </summary>
    Season _season = Season.Spring;
    /// <summary>The current season. Changing it also changes the ambient effects.</summary>
    public Season Season { get => _season; set { if (value != _season) { _season = value; _ambient.SetSeason(value); } } }
    /// <summary>
    /// The lighting's current daylight with the season's adjustment applied; a fresh value is
    /// computed on every read.
    /// </summary>
    public Daylight Now { get { var d = _light.Now; return Seasons.Apply(in d, _season); } }
    public Lighting Light => _light;

    ShaderBox _scene, _inst, _sky, _depth, _depthInst, _post;
    RenderTexture2D _shadowRt, _rt;
    int _shadowSize;
    bool _ready, _rtActive, _msaa;
    float _time;

    /// <summary>
    /// Cube-to-frame rotation stored by SetupFrame and reused by PushFrame, RenderShadows and Puff
    /// until the next SetupFrame.
    /// </summary>
    Quaternion _frame = Quaternion.Identity;
    Vector3 _up = Vector3.UnitY;
    Vector3 _sunWorld = Vector3.UnitY, _camRight = Vector3.UnitX, _camUp = Vector3.UnitY, _camFrame;
    float _cut;
    int _shadowMode;
    /// <summary>
    /// A reused one-element array for single-instance draws, so the cloth loop allocates nothing
    /// per frame.
    /// </summary>
    readonly Matrix4x4[] _one = new Matrix4x4[1];

    public void Init()
    {
        // The yard is built before the ambient effects, because Init hands them the yard's
        // landmarks and chimneys.
        _yard.Build();
        _ambient.Init(_yard.Landmarks, _yard.Chimneys.ToArray());
        _scene = ShaderBox.Load("scene.vs", "scene.fs");
        _inst = ShaderBox.Load("scene_inst.vs", "scene.fs", instanced: true);
        _sky = ShaderBox.Load("scene.vs", "sky.fs");
        _depth = ShaderBox.Load("scene.vs", "depth.fs");
        _depthInst = ShaderBox.Load("scene_inst.vs", "depth.fs", instanced: true);
        _post = ShaderBox.Load(null, "post.fs");

        // Both scene shaders get these fixed uniforms once here; SetupFrame only refreshes the
        // per-frame ones.
        foreach (var s in new[] { _scene, _inst })
        {
            s.Set("u_brick", Courtyard.BrickColours);
            s.Set("u_petal", Courtyard.PetalColours);
            s.Set("u_pathDir", new Vector2(MathF.Cos(-1.8907964f), MathF.Sin(-1.8907964f)));
            s.Set("u_cutY", -1.55f);
            s.Set("u_groundY", Courtyard.GroundY);
            s.Set("u_tavernDir", new Vector2(MathF.Cos(-0.7907964f), MathF.Sin(-0.7907964f)));
            s.Set("u_castle", Courtyard.CastleAt);
            s.Set("u_road", Courtyard.Road);
            // Texture slot 10, the same slot DrawWorld binds the shadow depth texture to.
            s.Set("u_shadowMap", 10);
            s.Set("u_fogNear", 40f);
            s.Set("u_fogFar", 210f);
        }
        _ready = true;
        Diagnostics.Log($"Scene ready: scene {_scene.Ok}, instanced {_inst.Ok}, sky {_sky.Ok}, post {_post.Ok}");
    }

    public void Update(float dt, int timeOfDay, bool living, bool animate, Season season)
    {
        // The season is applied before the light and ambient updates, so Now already reflects it
        // when SetupFrame reads it.
        Season = season; // the world and its shader agree the same frame
        _light.Update(dt, timeOfDay, living);
        _ambient.Update(dt, animate);
        // Shader time only advances while animating, so a paused scene keeps wind and effects
        // frozen.
        if (animate) _time += dt;
    }

    public void SnapLight(int timeOfDay, bool living) => _light.Snap(timeOfDay, living);

    /// <summary>The sun's direction in frame coordinates, as set by SetupFrame.</summary>
    public Vector3 SunWorld => _sunWorld;

    /// <summary>
    /// Lighting and frame info shared by everything drawn this frame: the rotation that carries cube
    /// coordinates to frame coordinates, the sun in frame coordinates, and the shader uniforms.
    /// Call before anything draws. The shadow map itself is filled separately, by RenderShadows.
    /// </summary>
    public void SetupFrame(Camera3D cam, Quaternion frame)
    {
        _frame = frame;
        // The cube's up axis expressed in frame coordinates, used for the sky, the light camera
        // and the cut height.
        _up = Vector3.Transform(Vector3.UnitY, frame);
        var d = Now;
        _sunWorld = Vector3.Normalize(Vector3.Transform(d.SunDir, frame));
        // Camera vectors are carried back through the inverse rotation into the space the ambient
        // effects draw in under PushFrame.
        var inv = Quaternion.Inverse(frame);
        var f = Vector3.Normalize(cam.Target - cam.Position);
        _camRight = Vector3.Transform(Vector3.Normalize(Vector3.Cross(f, cam.Up)), inv);
        _camUp = Vector3.Transform(Vector3.Normalize(cam.Up), inv);
        _camFrame = Vector3.Transform(cam.Position, inv);

        float h = Vector3.Dot(cam.Position, _up);
        // The camera's height along up maps linearly to a cut factor. At h = -1.95 or lower it is
        // 1. At h = -1.15 it is 1 - 0.8/1.6 = 0.5. At h = -0.35 or higher it is 0.
        _cut = 1f - Math.Clamp((h - -1.9499999f) / 1.6f, 0f, 1f);

        // The transpose of a rotation matrix is its inverse, so this carries frame directions back
        // into cube coordinates for the instanced shaders.
        var wToL = Matrix4x4.Transpose(Matrix4x4.CreateFromQuaternion(frame));   // rows = frame axes, to upload
        foreach (var s in new[] { _scene, _inst })
        {
            s.Set("u_viewPos", cam.Position);
            s.Set("u_target", Vector3.Zero);
            s.Set("u_up", _up);
            s.Set("u_sunDir", _sunWorld);
            s.Set("u_sunColor", d.Sun);
            s.Set("u_skyColor", d.SkyAmbient);
            s.Set("u_groundColor", d.GroundBounce);
            s.Set("u_fogColor", d.Horizon);
            s.Set("u_time", _time);
            s.Set("u_season", (int)_season);
            // Reset here; DrawWorld raises u_vary per instanced batch and zeroes it again
            // afterwards.
            s.Set("u_vary", 0f);
        }
        // Only the instanced shaders take the rotation as a uniform; the others get it from the
        // matrix stack through PushFrame.
        _inst.Set("u_frame", wToL);
        _depthInst.Set("u_frame", wToL);
        _depthInst.Set("u_time", _time);

        _sky.Set("u_viewPos", cam.Position);
        _sky.Set("u_up", _up);
        _sky.Set("u_fx", Vector3.Transform(Vector3.UnitX, frame));
        _sky.Set("u_fz", Vector3.Transform(Vector3.UnitZ, frame));
        _sky.Set("u_sunDir", _sunWorld);
        _sky.Set("u_sunColor", d.Sun);
        _sky.Set("u_zenith", d.Zenith);
        _sky.Set("u_horizon", d.Horizon);
        _sky.Set("u_cloudCover", d.CloudCover);
        _sky.Set("u_time", _time);
    }

    /// <summary>Pushes the matrix stack and applies the cube's own rotation, so what draws next
    /// lands in the yard's model space.</summary>
    public void PushFrame()
    {
        Rlgl.PushMatrix();
        // Converts the unit quaternion to an axis and angle for Rlgl.Rotatef. W is clamped so
        // rounding past 1 can't make Acos return NaN. For 90 degrees about Y, W ≈ 0.7071, so angle
        // = π/2, s ≈ 0.7071 and the axis is (0, 1, 0).
        float q = Math.Clamp(_frame.W, -1f, 1f);
        float angle = 2f * MathF.Acos(q);
        float s = MathF.Sqrt(Math.Max(0f, 1f - q * q));
        // Near identity s is about 0 and the axis is undefined, so no rotation is applied; the
        // matrix is still pushed so the caller's PopMatrix stays balanced.
        if (s > 1e-5f) Rlgl.Rotatef(angle * 180f / MathF.PI, _frame.X / s, _frame.Y / s, _frame.Z / s);
    }

    // ---- shadows: one shadow map from the sun ----

    /// <summary>Quality: 0 off, 1 a 1024 map, 2 a 2048 map covering a wider area.</summary>
    public void RenderShadows(int quality, Action drawCube)
    {
        // Cleared first, so every early return below uploads shadows as off.
        _shadowMode = 0;
        if (!_ready || quality <= 0 || !_scene.Ok || !_depth.Ok) { SetShadowUniforms(); return; }
        int size = quality >= 2 ? 2048 : 1024;
        // A changed quality rebuilds the target. A failed build leaves _shadowSize at 0, so the
        // next call tries again.
        if (size != _shadowSize) CreateShadowTarget(size);
        if (_shadowRt.Id == 0) { SetShadowUniforms(); return; }

        var lightCam = new Camera3D
        {
            Position = _sunWorld * 60f, Target = Vector3.Zero,
            Up = MathF.Abs(Vector3.Dot(_sunWorld, _up)) > 0.95f ? Vector3.Transform(Vector3.UnitZ, _frame) : _up,
            FovY = quality >= 2 ? 40f : 26f, Projection = CameraProjection.Orthographic,
        };
        Raylib.BeginTextureMode(_shadowRt);
        Raylib.ClearBackground(Color.White);
        Raylib.BeginMode3D(lightCam);
        // Captured before PushFrame, so it holds only the light camera's view and projection,
        // without the cube rotation.
        var mvp = Raymath.MatrixMultiply(Rlgl.GetMatrixModelview(), Rlgl.GetMatrixProjection());
        PushFrame();
        foreach (var p in _yard.Parts)
        {
            if (!p.Caster || !Courtyard.Shows(p.Seasons, _season)) continue;
            foreach (var m in p.Meshes) Raylib.DrawMesh(m, _depth.Material, Matrix4x4.Identity);
        }
        if (_depthInst.Ok)
        {
            foreach (var b in _yard.Batches)
            {
                // Batches flagged CasterHigh cast shadows only at quality 2.
                if (!b.Caster || (b.CasterHigh && quality < 2) || !Courtyard.Shows(b.Seasons, _season)) continue;
                _depthInst.Set("u_wind", b.Wind);
                Raylib.DrawMeshInstanced(b.Mesh, _depthInst.Material, b.Transforms, b.Transforms.Length);
            }
        }
        Rlgl.PopMatrix();
        // Called after PopMatrix, so the callback draws without the rotation PushFrame applied.
        drawCube();   // the dice
        Raylib.EndMode3D();
        Raylib.EndTextureMode();

        _shadowMode = quality >= 2 ? 2 : 1;
        _scene.Set("u_lightVP", mvp);
        _inst.Set("u_lightVP", mvp);
        SetShadowUniforms();
    }

    void SetShadowUniforms()
    {
        foreach (var s in new[] { _scene, _inst })
        {
            s.Set("u_shadowMode", _shadowMode);
            s.Set("u_shadowStrength", Now.ShadowStrength);
            // Shadow-map texel size, for example 1/1024 ≈ 0.00098; 0 when no target exists.
            s.Set("u_texel", _shadowSize > 0 ? 1f / _shadowSize : 0f);
        }
    }

    void CreateShadowTarget(int size)
    {
        // Any previous target is freed first, so a failed build leaves no target and _shadowSize
        // at 0.
        DestroyShadowTarget();
        // A manual FBO with a depth *texture* (the comparison sampler reads it directly). Raylib.LoadRenderTexture
        // allocates a renderbuffer instead, which can be sampled but not compared.
        var rt = new RenderTexture2D { Id = Rlgl.LoadFramebuffer() };
        if (rt.Id == 0) return;
        Rlgl.EnableFramebuffer(rt.Id);
        rt.Texture.Width = size; rt.Texture.Height = size;
        rt.Depth = new Texture2D { Id = Rlgl.LoadTextureDepth(size, size, false), Width = size, Height = size, Format = PixelFormat.CompressedEtc2Rgb, Mipmaps = 1 };
        Rlgl.FramebufferAttach(rt.Id, rt.Depth.Id, FramebufferAttachType.Depth, FramebufferAttachTextureType.Texture2D, 0);
        bool ok = Rlgl.FramebufferComplete(rt.Id);
        Rlgl.DisableFramebuffer();   // leave the backbuffer bound, each target below binds its own
        if (!ok)
        {
            Diagnostics.Log("Shadow map framebuffer incomplete: shadows off");
            Rlgl.UnloadFramebuffer(rt.Id);
            return;
        }
        // Stored only once the framebuffer is complete; until then _shadowRt.Id stays 0 and
        // RenderShadows treats shadows as off.
        _shadowRt = rt; _shadowSize = size;
    }

    void DestroyShadowTarget()
    {
        // Nothing to free when no target exists. Resetting to default lets later Id checks see
        // that.
        if (_shadowRt.Id == 0) return;
        Rlgl.UnloadFramebuffer(_shadowRt.Id);
        Rlgl.UnloadTexture(_shadowRt.Depth.Id);
        _shadowRt = default; _shadowSize = 0;
    }

    // ---- the render texture: everything, then the post chain ----

    public void BeginScene(float renderScale, bool windowMsaa = false)
    {
        // The scale is capped so the larger side stays within 8192 pixels. For a 3840-wide window
        // at scale 4, it becomes 8192/3840 ≈ 2.13.
        renderScale = Math.Min(renderScale, 8192f / Math.Max(1, Math.Max(Raylib.GetRenderWidth(), Raylib.GetRenderHeight())));
        // Each side is at least 16 pixels, even at tiny scales or minimised sizes.
        int w = Math.Max(16, (int)(Raylib.GetRenderWidth() * renderScale)), h = Math.Max(16, (int)(Raylib.GetRenderHeight() * renderScale));
        // Without a working post shader there is no offscreen pass, and everything draws straight
        // to the window.
        _rtActive = _post.Ok;
        _msaa = _rtActive && windowMsaa;
        if (_rtActive)
        {
            // The render texture is only reallocated when the scaled size changes.
            if (_rt.Texture.Width != w || _rt.Texture.Height != h)
            {
                if (_rt.Id != 0) Raylib.UnloadRenderTexture(_rt);
                _rt = Raylib.LoadRenderTexture(w, h);
                Raylib.SetTextureFilter(_rt.Texture, TextureFilter.Bilinear);
                Raylib.SetTextureWrap(_rt.Texture, TextureWrap.Clamp);
            }
            if (!_msaa) Raylib.BeginTextureMode(_rt);   // the MSAA path renders to the backbuffer instead
        }
        var c = Now.Horizon;
        // Cleared to the horizon colour, so any gap the sky leaves matches the fog.
        Raylib.ClearBackground(new Color((byte)(c.X * 255), (byte)(c.Y * 255), (byte)(c.Z * 255), (byte)255));
        if (_msaa) Rlgl.Viewport(0, 0, w, h);   // the same scaled viewport the render texture would get
    }

    /// <summary>The whole world: the sky first, then the yard, with the ground drawn last.</summary>
    public void DrawWorld(Camera3D cam)
    {
        if (!_ready) return;
        if (_sky.Ok)
        {
            // Queued geometry is flushed before GL state changes, so it isn't drawn with depth
            // writes or culling off.
            Rlgl.DrawRenderBatchActive();
            // With depth writes off, the sky never hides what is drawn after it. Culling is off
            // because the camera is inside the sphere.
            Rlgl.DisableDepthMask();
            Rlgl.DisableBackfaceCulling();
            Raylib.DrawMesh(_yard.SkyBall, _sky.Material,
                Raymath.MatrixTranspose(Matrix4x4.CreateScale(SkyRadius) * Matrix4x4.CreateTranslation(cam.Position)));
            Rlgl.EnableBackfaceCulling();
            Rlgl.EnableDepthMask();
        }
        if (!_scene.Ok) return;
        // Binds the depth texture to slot 10 only while shadows are active; it is unbound again at
        // the end.
        if (_shadowMode > 0)
        {
            Rlgl.ActiveTextureSlot(10);
            Rlgl.EnableTexture(_shadowRt.Depth.Id);
            Rlgl.ActiveTextureSlot(0);
        }
        PushFrame();
        // Non-ground parts draw first; ground parts wait until after the instanced batches and
        // cloths.
        foreach (var p in _yard.Parts) if (p.Kind != SceneMaterial.Ground) DrawPart(p);
        if (_inst.Ok)
        {
            _inst.Set("u_cut", _cut);
            foreach (var b in _yard.Batches)
            {
                if (!Courtyard.Shows(b.Seasons, _season)) continue;
                _inst.Set("u_kind", (int)b.Kind);
                _inst.Set("u_tint", b.TintFor(_season));
                _inst.Set("u_wind", b.Wind);
                _inst.Set("u_vary", b.Vary ? 1f : 0f);
                if (b.DoubleSided) Rlgl.DisableBackfaceCulling();
                Raylib.DrawMeshInstanced(b.Mesh, _inst.Material, b.Transforms, b.Transforms.Length);
                if (b.DoubleSided) Rlgl.EnableBackfaceCulling();
            }
            // Reset so the cloths below draw without per-instance variation.
            _inst.Set("u_vary", 0f);
            Rlgl.DisableBackfaceCulling();   // thin and double-sided
            _inst.Set("u_kind", (int)SceneMaterial.Linen);
            _inst.Set("u_wind", 0.12f);
            // Each cloth is a separate one-instance draw because each gets its own tint. The
            // colours cycle: with three colours, cloth index 3 takes colour 0.
            for (int i = 0; i < _yard.Clothes.Length; i++)
            {
                _inst.Set("u_tint", Courtyard.ClothColours[i % Courtyard.ClothColours.Length]);
                _one[0] = _yard.Clothes[i];
                Raylib.DrawMeshInstanced(_yard.ClothMesh, _inst.Material, _one, 1);
            }
            Rlgl.EnableBackfaceCulling();
        }
        foreach (var p in _yard.Parts) if (p.Kind == SceneMaterial.Ground) DrawPart(p);
        Rlgl.PopMatrix();
        if (_shadowMode > 0)
        {
            Rlgl.ActiveTextureSlot(10);
            Rlgl.DisableTexture();
            Rlgl.ActiveTextureSlot(0);
        }
    }

    void DrawPart(Courtyard.Part p)
    {
        if (!Courtyard.Shows(p.Seasons, _season)) return;
        _scene.Set("u_kind", (int)p.Kind);
        _scene.Set("u_tint", p.Tint);
        // Only parts flagged CutBelow use the camera-dependent cut; the rest get 0.
        _scene.Set("u_cut", p.CutBelow ? _cut : 0f);
        // The batch is flushed before culling is turned off, so earlier geometry keeps its
        // culling.
        if (p.DoubleSided) { Rlgl.DrawRenderBatchActive(); Rlgl.DisableBackfaceCulling(); }
        foreach (var m in p.Meshes) Raylib.DrawMesh(m, _scene.Material, Matrix4x4.Identity);
        if (p.DoubleSided) Rlgl.EnableBackfaceCulling();
    }

    /// <summary>The ambient effects, drawn in frame coordinates and facing the camera.</summary>
    public void DrawAmbient(float alpha)
    {
        if (!_ready) return;
        PushFrame();
        // Camera right, up and position in frame coordinates, from the last SetupFrame, let the
        // effects face the camera under this rotation.
        _ambient.Draw(_camRight, _camUp, _camFrame, alpha);
        Rlgl.PopMatrix();
    }

    // The scene's particle callers work in frame coordinates, like everything else the frame draws.
    public void Puff(Vector3 world, Vector3 outward)
    {
        // Uses the rotation from the last SetupFrame to turn the position and direction into frame
        // coordinates.
        var inv = Quaternion.Inverse(_frame);
        _ambient.Puff(Vector3.Transform(world, inv), Vector3.Transform(outward, inv));
    }

    public void Burst() => _ambient.Burst();

    public void EndScene(in PostSettings p)
    {
        // Nothing was rendered offscreen, so there is nothing to post-process.
        if (!_rtActive) return;
        if (_msaa)
        {
            // The multisampled backbuffer is resolved into the render texture, then the window
            // framebuffer is rebound.
            Rlgl.DrawRenderBatchActive();
            Rlgl.BindFramebuffer(0x8CA8, 0);
            Rlgl.BindFramebuffer(0x8CA9, _rt.Id);
            // Copies a rectangle the size of the render texture from the origin. BeginScene set
            // the viewport to that size, so the scaled picture fills it. Afterwards the viewport
            // returns to the full render size.
            BlitFramebuffer(0, 0, _rt.Texture.Width, _rt.Texture.Height, 0, 0, _rt.Texture.Width, _rt.Texture.Height, 0x4000);
            Rlgl.BindFramebuffer(0x8CA9, 0);
            Rlgl.Viewport(0, 0, Raylib.GetRenderWidth(), Raylib.GetRenderHeight());
        }
        else Raylib.EndTextureMode();
        int sw = Raylib.GetScreenWidth(), sh = Raylib.GetScreenHeight();
        // The shader gets both the render texture size and the screen size, since the texture can
        // be scaled up or down to the window.
        _post.Set("u_res", new Vector2(_rt.Texture.Width, _rt.Texture.Height));
        _post.Set("u_screen", new Vector2(sw, sh));
        _post.Set("u_focusY", p.FocusY);
        _post.Set("u_tilt", p.TiltShift ? 1f : 0f);
        _post.Set("u_blur", p.Blur);
        _post.Set("u_grain", p.Grain ? 1f : 0f);
        _post.Set("u_vignette", 1f);
        _post.Set("u_glow", p.Glow);
        _post.Set("u_sunUv", p.SunUv);
        _post.Set("u_aa", 1f);
        _post.Set("u_time", _time);
        Raylib.BeginShaderMode(_post.Shader);
        Raylib.DrawTexturePro(_rt.Texture,
            new Rectangle(0, 0, _rt.Texture.Width, -_rt.Texture.Height),   // GL render textures are upside down
            new Rectangle(0, 0, sw, sh), Vector2.Zero, 0, Color.White);
        Raylib.EndShaderMode();
    }

    [DllImport("raylib", EntryPoint = "rlBlitFramebuffer", CallingConvention = CallingConvention.Cdecl)]
    static extern void BlitFramebuffer(int srcX, int srcY, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH, int mask);

    public void Dispose()
    {
        // Does nothing unless Init ran. Clearing _ready afterwards makes a second Dispose a no-op.
        if (!_ready) return;
        _yard.Dispose();
        DestroyShadowTarget();
        if (_rt.Id != 0) Raylib.UnloadRenderTexture(_rt);
        foreach (var s in new[] { _scene, _inst, _sky, _depth, _depthInst, _post }) s.Unload();
        _ready = false;
    }
}
