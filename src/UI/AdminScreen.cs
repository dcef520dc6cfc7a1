/*
 * Draws one parchment panel with a row per account showing its name, role, failed-attempt count
 * and lock expiry. The Unlock and Delete buttons in each row call straight into the AccountStore.
 * Each button's click is read in the same pass that draws it, so changes happen while the screen
 * is drawn. Draw returns true only on the pass where Back is clicked.
 */
using Raylib_cs;
using TwistedCube.Persistence;

namespace TwistedCube.UI;

/// <summary>Every account with role, failures and lock; unlock, and delete unless built in.</summary>
public static class AdminScreen
{
    /// <summary>True when the admin goes back.</summary>
    public static bool Draw(UIManager ui, AccountStore store)
    {
        float w = ui.S(760), x = (Raylib.GetScreenWidth() - w) / 2, y = ui.S(90), row = ui.S(46);
        // Height is fixed header and footer space plus one 46-unit row per account, so Back always
        // lands below the last row.
        Rectangle panel = new(x, y, w, ui.S(120) + row * store.Data.Accounts.Count);
        ui.Block(panel);
        ui.SurfaceRect(panel, Surface.Parchment, ui.S(14), ui.S(2), ui.S(10));
        ui.Text("Accounts", x + ui.S(30), y + ui.S(34), 26, Palette.InkBrown, face: Face.Bold);
        // Enumerates a copy of the account list, so any change Unlock or Delete makes to it during
        // the loop does not break the foreach.
        foreach (var (a, i) in store.Data.Accounts.ToList().Select((a, i) => (a, i)))
        {
            float ry = y + ui.S(80) + i * row;
            // A null or past LockedUntil compares false, so the account counts as unlocked; the
            // time is stored in UTC and shown in local time.
            bool locked = a.LockedUntil > DateTime.UtcNow;
            ui.TextRaw(a.Username, x + ui.S(30), ry, 17, Palette.InkBrown, face: Face.Bold);
            ui.Text(a.Role.ToString(), x + ui.S(250), ry, 16, Palette.InkBrown);
            ui.TextRaw($"{a.FailedAttempts} x   " + (locked ? $"{a.LockedUntil!.Value.ToLocalTime():HH:mm}" : ""), x + ui.S(350), ry, 16, Palette.InkBrown);
            if (locked && ui.Button("Unlock", new(x + w - ui.S(250), ry - ui.S(18), ui.S(110), ui.S(36)), textSize: 14)) store.Unlock(a);
            if (!a.BuiltIn && ui.Button("Delete", new(x + w - ui.S(130), ry - ui.S(18), ui.S(110), ui.S(36)), textSize: 14)) store.Delete(a);
        }
        return ui.Button("Back", new(x + ui.S(30), panel.Y + panel.Height - ui.S(58), ui.S(140), ui.S(42)), emphasized: true);
    }
}
