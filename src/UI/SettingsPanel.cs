/*
 * Builds a list of settings rows, each pairing a label and the current value text with an action
 * that moves that setting on to its next value. It then draws them as buttons on a panel at the
 * top left of the screen. A click runs that row's action on the Settings object directly and plays
 * the toggle sound. Draw then returns true so the caller can save, since nothing is saved here.
 */
using TwistedCube.Audio;
using TwistedCube.Core;
using TwistedCube.Persistence;
using TwistedCube.Scene;

namespace TwistedCube.UI;

/// <summary>Each button steps its setting on; true when anything changed, for the caller to save.</summary>
public static class SettingsPanel
{
    /// <summary>
    /// Cycles a volume through 0, 0.25, 0.5, 0.75 and 1, then back to 0; for example 0.5 gives
    /// round(3)/4 = 0.75, and 0.3 gives round(2.2)/4 = 0.5.
    /// </summary>
    static float Step(float volume) => volume >= 0.99f ? 0 : MathF.Min(1, MathF.Round(volume * 4 + 1) / 4);
    static string OnOff(bool on) => Loc.T(on ? "On" : "Off");

    public static bool Draw(UIManager ui, Settings s)
    {
        (string Label, string Value, Action Next)[] rows =
        [
            ("Music", Loc.T(AudioManager.MusicNames[s.MusicTrack]), () => s.MusicTrack = (s.MusicTrack + 1) % AudioManager.MusicNames.Length),
            ("Master volume", $"{s.Master:P0}", () => s.Master = Step(s.Master)),
            ("Effects volume", $"{s.SfxVolume:P0}", () => s.SfxVolume = Step(s.SfxVolume)),
            ("Music volume", $"{s.MusicVolume:P0}", () => s.MusicVolume = Step(s.MusicVolume)),
            ("Ambience volume", $"{s.AmbienceVolume:P0}", () => s.AmbienceVolume = Step(s.AmbienceVolume)),
            ("Season", Loc.T(s.Season.ToString()), () => s.Season = (Season)((int)(s.Season + 1) % 4)),
            ("Time of day", Loc.T(Lighting.TimeNames[s.TimeOfDay]), () => s.TimeOfDay = (s.TimeOfDay + 1) % 4),
            ("Living sky", OnOff(s.LivingSky), () => s.LivingSky = !s.LivingSky),
            ("Shadows", Loc.T(new[] { "Off", "Low", "High" }[s.Shadows]), () => s.Shadows = (s.Shadows + 1) % 3),
            ("Tilt-shift", OnOff(s.TiltShift), () => s.TiltShift = !s.TiltShift),
            ("Grain", OnOff(s.Grain), () => s.Grain = !s.Grain),
            ("Language", Loc.Current, () => Loc.Current = s.Language = Loc.Next),
        ];
        float x = ui.S(24), y = ui.S(84), row = ui.S(44);
        // Height grows with the number of rows, so adding a row to the list above makes the panel
        // taller with no other change.
        var panel = new Raylib_cs.Rectangle(x, y, ui.S(400), row * rows.Length + ui.S(20));
        ui.Block(panel);
        ui.SurfaceRect(panel, Surface.Parchment, ui.S(12), ui.S(2), ui.S(8));
        bool changed = false;
        for (int i = 0; i < rows.Length; i++)
        {
            float ry = y + ui.S(10) + i * row;
            if (ui.Button(rows[i].Label, new(x + ui.S(12), ry, ui.S(210), row - ui.S(6)), textSize: 15))
            {
                // Value texts were built before this action ran, so the clicked row shows its old
                // value until the next draw.
                rows[i].Next();
                ui.Play(Sfx.Toggle);
                changed = true;
            }
            ui.TextRaw(rows[i].Value, x + ui.S(240), ry + row / 2 - ui.S(3), 17, Palette.InkBrown);
        }
        return changed;
    }
}
