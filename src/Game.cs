/*
 * Runs the window loop: each frame first takes at most one scripted command, then updates audio,
 * light and input, draws the scene and cube, and draws the current screen on top. Scripted clicks,
 * fills and taps are placed into the UI for a single frame, which lets a script drive labelled
 * controls and save screenshots without a person. The screens move from Login to Play, and from
 * Play to Admin or back to Login through the account badge. Entering Play loads the settings for
 * the signed-in account or the guest, and changes to those settings are saved back to the same
 * file.
 */
using System.Numerics;
using Raylib_cs;
using TwistedCube.Audio;
using TwistedCube.BlueTooth;
using TwistedCube.Core;
using TwistedCube.Persistence;
using TwistedCube.Scene;
using TwistedCube.UI;

namespace TwistedCube;

/// <summary>The window and its frame; a script drives it by labels and saves shots, so it can run unattended.</summary>
public sealed class Game : IDisposable
{
    enum Screen { Login, Play, Admin }

    static readonly Color[] Stickers = [Color.RayWhite, Color.Gold, Color.Red, Color.Orange, Color.DarkGreen, Color.Blue];   // +Y -Y +X -X +Z -Z

    readonly AccountStore _store = new();
    readonly LoginScreen _login = new();
    readonly AudioManager _audio = new();
    readonly SceneRenderer _scene = new();
    readonly UIManager _ui;
    Queue<string>? _script;
    Screen _screen;
    Account? _account;   // null while a guest plays
    Settings _settings = new();
    SmartCube? _smartCube;
    Quaternion _frame = Quaternion.Identity;
    /// <summary>
    /// The camera's distance from the cube, kept between 8 and 30 by the mouse wheel.
    /// </summary>
    float _distance = 14;
    bool _settingsOpen, _keepProgress;
    string _shotsDir = "", _shot = "";
    /// <summary>
    /// The number of frames still to skip before the next script line is read.
    /// </summary>
    int _wait;
    /// <summary>
    /// A scripted tap, used for one frame in place of the mouse position and a press.
    /// </summary>
    Vector2? _tap;

    public Game(bool createAdmin) => (_login.CreatingAdmin, _ui) = (createAdmin, new UIManager(_audio));

    public bool HiddenWindow { get; set; }

    public void SimulateSmartCube() => _smartCube = new("GAN i3 (simulated)");

    /// <summary>
    /// Only lines whose trimmed text has at least one character and does not start with '#' are
    /// kept, so blank lines and '#' lines are skipped.
    /// </summary>
    public void LoadScript(string path, string shotsDir) => (_script, _shotsDir) = (new(File.ReadAllLines(path).Where(l => l.Trim() is [not '#', ..])), shotsDir);

    public void Run()
    {
        _login.Name = _store.Data.LastUser;
        // The store's language applies at the login screen; the account's own setting can replace
        // it on entry.
        if (_store.Data.Language != "") Loc.Current = _store.Data.Language;
        Raylib.SetConfigFlags(ConfigFlags.ResizableWindow | (HiddenWindow ? ConfigFlags.HiddenWindow : 0));
        Raylib.InitWindow(1280, 720, "TwistedCube");
        Raylib.SetTargetFPS(60);
        _audio.Init(Path.Combine(SaveManager.Folder, "audio"));
        _scene.Init();
        _scene.SnapLight(_settings.TimeOfDay, _settings.LivingSky);
        while (!Raylib.WindowShouldClose() && NextCommand()) Frame();
    }

    /// <summary>False when the run should end.</summary>
    bool NextCommand()
    {
        (_tap, _ui.PendingClick, _ui.PendingFill) = (null, null, null);
        // Without a script every frame runs. "wait 3" sets _wait to 3, so the next three frames
        // return here early and the fourth frame reads a new line.
        if (_script == null || _wait-- > 0) return true;
        // An empty script queue ends the run.
        if (!_script.TryDequeue(out string? line)) return false;
        // The line is split into at most three parts so the value in "fill Name Ann Lee" stays
        // "Ann Lee"; click instead takes everything after "click ", so its label can contain
        // spaces.
        string[] w = line.Trim().Split(' ', 3);
        Vector2 At() => new(float.Parse(w[1]), float.Parse(w[2]));
        switch (w[0])
        {
            case "wait": _wait = int.Parse(w[1]); break;
            case "click": _ui.PendingClick = line.Trim()[6..]; break;
            case "fill": _ui.PendingFill = (w[1], w.Length > 2 ? w[2] : ""); break;
            case "tap": _tap = At(); break;
            // Turns the cube at once by the given pixel amounts, as if the mouse had been dragged.
            case "drag": Turn(At()); break;
            // The screenshot is saved near the end of this frame, after the screen has been drawn.
            case "shot": _shot = w[1]; break;
            case "quit": return false;
            default:
                Diagnostics.Log("Script: unknown line: " + line);
                break;
        }
        return true;
    }

    void Frame()
    {
        float dt = Raylib.GetFrameTime();
        var s = _settings;
        _audio.Apply(s.Master, s.SfxVolume);
        _audio.UpdateMusic(s.MusicTrack, s.MusicVolume, dt);
        _audio.UpdateAmbience(s.AmbienceVolume, dt);
        _scene.Update(dt, s.TimeOfDay, s.LivingSky, true, s.Season);
        // The camera sits on +Z, 3 units up, and looks at the origin.
        Camera3D cam = new(new(0, 3, _distance), Vector3.Zero, Vector3.UnitY, 45, CameraProjection.Perspective);
        // A scripted tap replaces the pointer position and counts as a press.
        _ui.BeginFrame(_tap ?? Raylib.GetMousePosition(), _tap != null || Raylib.IsMouseButtonPressed(MouseButton.Left));
        // Steering runs before SetupFrame so that this frame already uses the new turn.
        if (_screen == Screen.Play) Steer(cam);
        _scene.SetupFrame(cam, _frame);
        Raylib.BeginDrawing();
        _scene.RenderShadows(s.Shadows, DrawCube);
        _scene.BeginScene(1);
        Raylib.BeginMode3D(cam);
        _scene.DrawWorld(cam);
        DrawCube();
        _scene.DrawAmbient(1);
        Raylib.EndMode3D();
        // A point 100 units along the sun's direction is projected to the screen and divided by
        // the window size, which gives 0..1 coordinates for the post pass.
        Vector2 sun = Raylib.GetWorldToScreen(cam.Position + _scene.SunWorld * 100, cam) / new Vector2(Raylib.GetScreenWidth(), Raylib.GetScreenHeight());
        // The glow is 0.5 only while the sun's Z is negative, and 0 otherwise.
        _scene.EndScene(new PostSettings(0.5f, s.TiltShift, 1, s.Grain, _scene.SunWorld.Z < 0 ? 0.5f : 0, sun));
        DrawScreen();
        if (_shot != "")
        {
            // Pending batched draws are flushed so the image read from the screen includes the UI
            // drawn just before.
            Rlgl.DrawRenderBatchActive();
            Directory.CreateDirectory(_shotsDir);
            var image = Raylib.LoadImageFromScreen();
            Raylib.ExportImage(image, Path.Combine(_shotsDir, _shot + ".png"));
            Raylib.UnloadImage(image);
            // Clearing the name makes each shot command save exactly one image.
            _shot = "";
        }
        Raylib.EndDrawing();
    }

    /// <summary>
    /// Each pixel turns the cube by 0.008 rad, so a drag of 100,0 yaws it by 0.8 rad. Normalizing
    /// stops rounding drift from building up over many products.
    /// </summary>
    void Turn(Vector2 by) => _frame = Quaternion.Normalize(Quaternion.CreateFromYawPitchRoll(by.X * 0.008f, by.Y * 0.008f, 0) * _frame);

    /// <summary>Dragging turns the yard, the wheel zooms, a tap on the dice raises dust.</summary>
    void Steer(Camera3D cam)
    {
        // Dragging over a UI element does not turn the cube.
        if (Raylib.IsMouseButtonDown(MouseButton.Left) && !_ui.Over) Turn(Raylib.GetMouseDelta());
        _distance = Math.Clamp(_distance - Raylib.GetMouseWheelMove(), 8, 30);
        // Only a fresh press that is not over the UI can hit the cube.
        if (!_ui.Pressed || _ui.Over) return;
        var ray = Raylib.GetScreenToWorldRay(_ui.Pointer, cam);
        var back = Quaternion.Inverse(_frame);
        // The ray is moved into the cube's own space with the inverse turn and tested against an
        // axis-aligned box of ±1.5, which covers the 2.96 body and its stickers.
        var hit = Raylib.GetRayCollisionBox(new(Vector3.Transform(ray.Position, back), Vector3.Transform(ray.Direction, back)), new(new(-1.5f), new(1.5f)));
        if (!hit.Hit) return;
        // The hit point and normal are turned back into world space, so the dust rises from the
        // face that was seen.
        _scene.Puff(Vector3.Transform(hit.Point, _frame), Vector3.Transform(hit.Normal, _frame));
        _audio.Play(Sfx.Snap);
    }

    /// <summary>The dice, turned with the yard, its stickers shaded by the sun.</summary>
    void DrawCube()
    {
        _scene.PushFrame();
        Raylib.DrawCube(Vector3.Zero, 2.96f, 2.96f, 2.96f, Color.Black);
        // 54 stickers are drawn, nine for each of the six faces; f/9 selects the face and also its
        // colour in Stickers.
        for (int f = 0; f < 54; f++)
        {
            // Faces 0–1 are ±Y, 2–3 are ±X and 4–5 are ±Z, with the sign positive for even faces.
            // For f = 22 the face is 2, so n = +X, u = Y and v = Z; f%3 = 1 and f/3%3 = 1 give
            // offsets of 0, which is the centre sticker.
            Vector3 n = (f / 9 % 2 == 0 ? 1 : -1) * (f < 18 ? Vector3.UnitY : f < 36 ? Vector3.UnitX : Vector3.UnitZ), u = f < 18 ? Vector3.UnitX : Vector3.UnitY, v = Vector3.Cross(n, u);
            // A sticker is 0.03 thick along its normal and 0.86 wide along u and v. Its brightness
            // is 0.4·max(0, turned normal·sun) − 0.4, so it is −0.4 when it faces away from the
            // sun.
            Raylib.DrawCubeV(n * 1.49f + u * (f % 3 - 1) + v * (f / 3 % 3 - 1), Vector3.Abs(n) * 0.03f + Vector3.Abs(u + v) * 0.86f,
                Raylib.ColorBrightness(Stickers[f / 9], 0.4f * MathF.Max(0, Vector3.Dot(Vector3.Transform(n, _frame), _scene.SunWorld)) - 0.4f));
        }
        Rlgl.PopMatrix();
    }

    void DrawScreen()
    {
        if (_screen == Screen.Login)
        {
            // The login screen draws only itself and returns, so the badge does not appear until
            // someone has signed in.
            if (_login.Draw(_ui, _store) is var result and not LoginScreen.Result.None) Enter(result);
            return;
        }
        // When the admin screen returns true, play resumes in the same frame.
        if (_screen == Screen.Admin && AdminScreen.Draw(_ui, _store)) _screen = Screen.Play;
        if (_screen == Screen.Play)
        {
            // The panel flag is flipped first, and then the matching open or close sound plays.
            if (_ui.Button("Settings", new(_ui.S(24), _ui.S(24), _ui.S(180), _ui.S(46)))) _ui.Play((_settingsOpen = !_settingsOpen) ? Sfx.Open : Sfx.Close);
            if (_settingsOpen && SettingsPanel.Draw(_ui, _settings)) SaveSettings();
            if (_smartCube != null)
                _ui.TextRaw(Loc.T("Smart cube connected") + ": " + _smartCube.Name, _ui.S(24), Raylib.GetScreenHeight() - _ui.S(40), 18, Palette.Cream, face: Face.Bold);
        }
        // The badge is drawn on Play and Admin, but its buttons are active only on Play.
        var action = AccountBadge.Draw(_ui, _account?.DisplayName ?? Loc.T("Guest"), _account?.IsAdmin == true, _account == null,
            buttons: _screen == Screen.Play, inputEnabled: true, _settings.Coins);
        if (action == AccountBadge.Action.None) return;
        // Switch pre-fills the current username for the next login; every other action clears the
        // name field.
        _login.Name = action == AccountBadge.Action.Switch ? _account?.Username ?? "" : "";
        // This is remembered so that Enter can move the guest's settings into a newly created
        // account.
        _keepProgress = action == AccountBadge.Action.KeepProgress;
        if (action == AccountBadge.Action.LogOut)
        {
            _store.Data.LastUser = "";
            _store.Save();
        }
        (_screen, _settingsOpen) = (action == AccountBadge.Action.Admin ? Screen.Admin : Screen.Login, false);
    }

    /// <summary>With their own settings, or a guest's kept for the new account.</summary>
    void Enter(LoginScreen.Result result)
    {
        // A guest plays with a null account, which maps settings to the guest file.
        _account = result == LoginScreen.Result.Guest ? null : _login.Account;
        // A new account that keeps progress saves the current settings under its own id; in every
        // other case the account's file (or the guest file) is loaded.
        if (result == LoginScreen.Result.Created && _keepProgress) SaveSettings();
        else _settings = SaveManager.Load<Settings>(Settings.FileFor(_account?.Id));
        if (_settings.Language != "") Loc.Current = _settings.Language;
        _screen = Screen.Play;
        // Only a newly created account gets the confetti and fanfare.
        if (result != LoginScreen.Result.Created) return;
        _scene.Burst();
        _audio.Play(Sfx.Fanfare);
    }

    void SaveSettings() => SaveManager.Save(Settings.FileFor(_account?.Id), _settings);

    public void Dispose()
    {
        _scene.Dispose();
        _audio.Dispose();
        // The window may never have opened, for example when Run was not called.
        if (Raylib.IsWindowReady()) Raylib.CloseWindow();
    }
}
