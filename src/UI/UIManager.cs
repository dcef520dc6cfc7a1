/*
 * Draws immediate-mode widgets that are rebuilt every frame. BeginFrame opens each frame and makes
 * last frame's widget areas the ones Over tests. Button and Field then draw, register their area
 * with Block, play their sounds and report clicks or edited text. Sizes go through S, scaled from
 * a 720-pixel-high layout, and a script drives widgets by label through PendingClick and
 * PendingFill.
 */
using System.Numerics;
using Raylib_cs;
using TwistedCube.Audio;
using TwistedCube.Core;

namespace TwistedCube.UI;

/// <summary>
/// The number is both the extra width MeasureWidth adds and the count of extra 1-pixel-offset
/// passes TextRaw draws, which thickens Bold.
/// </summary>
public enum Face { Regular, Bold }

/// <summary>The named colours of the game's paper-and-brass look.</summary>
public static class Palette
{
    public static readonly Color Cream = new(250, 244, 228, 255), InkBrown = new(70, 50, 35, 255), InkSoft = new(120, 100, 80, 255),
        BrassAccent = new(190, 145, 60, 255), BrassLight = new(235, 200, 120, 255), MossGreen = new(95, 130, 70, 255),
        SkyBlue = new(110, 170, 220, 255), WarnAmber = new(200, 130, 30, 255), Danger = new(180, 60, 50, 255);
}

/// <summary>Immediate-mode widgets sized to the window, with their sounds; a script can press and fill them by label.</summary>
public sealed class UIManager(AudioManager? audio)
{
    List<Rectangle> _blocks = new(), _blocked = new();
    /// <summary>
    /// These hold this frame's and last frame's hovered label; _focus keeps the focused field's
    /// label across frames until another field is pressed or filled.
    /// </summary>
    string? _hover, _hoverBefore, _focus;

    public bool InputEnabled { get; set; } = true;
    public Vector2 Pointer { get; private set; }
    public bool Pressed { get; private set; }
    public string? PendingClick { get; set; }
    public (string Label, string Text)? PendingFill { get; set; }

    public void BeginFrame(Vector2 pointer, bool pressed)
    {
        (Pointer, Pressed, _blocked, _blocks, _hoverBefore, _hover) = (pointer, pressed, _blocks, _blocked, _hover, null);
        // The tuple swap above hands _blocks last frame's read list, so it is emptied for this
        // frame's widgets.
        _blocks.Clear();
    }

    /// <summary>On what the UI drew last frame, which the scene leaves alone.</summary>
    public bool Over => _blocked.Exists(r => Raylib.CheckCollisionPointRec(Pointer, r));

    /// <summary>
    /// At 1080 pixels high, S(16) = 24.
    /// </summary>
    public float S(float v) => v * Raylib.GetScreenHeight() / 720f;
    public void Block(Rectangle r) => _blocks.Add(r);
    /// <summary>Dimmed while input is off.</summary>
    public Color Fade(Color c) => InputEnabled ? c : Raylib.ColorAlpha(c, 0.5f);
    public void Play(Sfx sfx) => audio?.Play(sfx);

    public void SurfaceRect(Rectangle r, Surface surface, float radius, float border = 0, float shadow = 0)
    {
        // raylib's roundness is a fraction of half the short side: a radius of 8 on a 40-high
        // rectangle gives 0.4, capped at 1.
        float round = Math.Min(1, radius * 2 / Math.Min(r.Width, r.Height));
        // The shadow is drawn first, offset half right and fully down; with no shadow its alpha is
        // 0.
        Raylib.DrawRectangleRounded(new(r.X + shadow / 2, r.Y + shadow, r.Width, r.Height), round, 8, Fade(new Color(0, 0, 0, shadow > 0 ? 70 : 0)));
        Raylib.DrawRectangleRounded(r, round, 8, Fade(surface switch { Surface.Brass => Palette.BrassAccent, Surface.Note => Palette.Cream, _ => new(240, 228, 200, 250) }));
        if (border > 0) Raylib.DrawRectangleRoundedLinesEx(r, round, 8, border, Fade(Palette.InkSoft));
    }

    public void Rivet(Vector2 at, float radius) => Raylib.DrawCircleV(at, radius, Fade(Palette.BrassAccent));

    public float MeasureWidth(string text, float size, Face face = Face.Regular) =>
        Raylib.MeasureTextEx(Raylib.GetFontDefault(), text, S(size), S(size) / 10).X + (int)face;

    /// <summary>Text as given, y its middle.</summary>
    public void TextRaw(string text, float x, float y, float size, Color colour, TextAlign align = TextAlign.Left, Face face = Face.Regular)
    {
        // Shifts left by the width times the alignment's number over two, and centres the text
        // vertically on y.
        Vector2 at = new(x - MeasureWidth(text, size, face) * (int)align / 2, y - S(size) / 2);
        for (int i = 0; i <= (int)face; i++)
            Raylib.DrawTextEx(Raylib.GetFontDefault(), text, at + new Vector2(i, 0), S(size), S(size) / 10, Fade(colour));
    }

    /// <summary>Text in the current language.</summary>
    public void Text(string text, float x, float y, float size, Color colour, TextAlign align = TextAlign.Left, Face face = Face.Regular) =>
        TextRaw(Loc.T(text), x, y, size, colour, align, face);

    public bool Button(string label, Rectangle r, bool emphasized = false, bool interactive = true, float textSize = 16,
        Icon? icon = null, bool translate = true)
    {
        Block(r);
        bool live = interactive && InputEnabled, hover = live && Raylib.CheckCollisionPointRec(Pointer, r);
        // The hover sound plays only on the frame the hovered label changes.
        if (hover && (_hover = label) != _hoverBefore) Play(Sfx.Hover);
        SurfaceRect(r, emphasized ? Surface.Brass : Surface.Parchment, S(8), S(hover ? 2 : 1), S(3));
        string text = translate ? Loc.T(label) : label;
        Color ink = Fade(interactive ? emphasized ? Palette.Cream : Palette.InkBrown : Palette.InkSoft);
        float s = S(textSize) / 2, x = r.X + r.Width / 2 + (icon == null ? 0 : s), y = r.Y + r.Height / 2;
        if (icon != null) Raylib.DrawCircleV(new(x - MeasureWidth(text, textSize) / 2 - s * 1.5f, y), s / 2, ink);   // a plain mark for every icon
        TextRaw(text, x, y, textSize, ink, TextAlign.Center, Face.Bold);
        // A click counts on a live press over the button or on a scripted PendingClick with the
        // same label; only a consumed PendingClick is cleared.
        if (!live || !(hover && Pressed || PendingClick == label)) return false;
        PendingClick = null;
        Play(Sfx.Click);
        return true;
    }

    /// <summary>A text field under its label; a tap gives it the keyboard.</summary>
    public string Field(string label, string value, Rectangle r, bool secret = false)
    {
        Block(r);
        Text(label, r.X, r.Y - S(12), 15, Palette.InkSoft);
        if (InputEnabled && Pressed && Raylib.CheckCollisionPointRec(Pointer, r)) _focus = label;
        // A scripted fill replaces the value, takes focus and then clears itself.
        if (PendingFill?.Label == label) (value, _focus, PendingFill) = (PendingFill.Value.Text, label, null);
        if (_focus == label)
        {
            // GetCharPressed returns 0 once raylib's queue of typed characters is empty.
            for (int ch = Raylib.GetCharPressed(); ch != 0; ch = Raylib.GetCharPressed()) value += char.ConvertFromUtf32(ch);
            if (value.Length > 0 && Raylib.IsKeyPressed(KeyboardKey.Backspace)) value = value[..^1];
        }
        SurfaceRect(r, Surface.Note, S(6), S(_focus == label ? 2 : 1));
        TextRaw((secret ? new string('*', value.Length) : value) + (_focus == label ? "_" : ""), r.X + S(10), r.Y + r.Height / 2, 18, Palette.InkBrown);
        // The caller must keep the returned text, because Field stores none of it.
        return value;
    }
}
