/*
 * Draws the current-account card for one frame and returns which of its buttons, if any, was
 * pressed. The card's size depends on whether buttons are shown and whether the user is an admin.
 * The card blocks the area beneath it. Guests are offered log in or create account, other users
 * switch account or log out, and admins also get a full-width Admin button. The caller's input
 * flag applies only while the card draws.
 */
using System.Numerics;
using Raylib_cs;

namespace TwistedCube.UI;

/// <summary>The current-account card pinned to a screen's top-right corner:
/// who is playing, with the easy way to switch or log out. Draw it last so it
/// draws on top of the header.</summary>
public static class AccountBadge
{
    public enum Action { None, Switch, LogOut, Admin, KeepProgress }

    /// <summary>Which button was pressed, if any.</summary>
    public static Action Draw(UIManager ui, string name, bool admin, bool guest,
        bool buttons, bool inputEnabled, int coins = 0)
    {
        int width = Raylib.GetScreenWidth();
        // Heights: 56 without buttons, 118 for one button row at offset 62 (62+40 plus 16
        // padding), 168 when admin adds a second row (62+40+10+40 plus 16).
        float cardW = ui.S(buttons ? 330 : 260), cardH = ui.S(buttons ? (admin ? 168 : 118) : 56);
        // Top-right, clear of the header.
        Rectangle card = new(width - cardW - ui.S(28), ui.S(24), cardW, cardH);
        // Reset to true at the end, so a false value disables only this card's controls.
        ui.InputEnabled = inputEnabled;
        ui.Block(card);
        ui.SurfaceRect(card, Surface.Note, ui.S(10), 0, ui.S(8));
        ui.Rivet(new Vector2(card.X + card.Width / 2, card.Y + ui.S(8)), ui.S(5));
        // Identity: a coloured initial, the name, and a status line.
        Vector2 dot = new(card.X + ui.S(32), card.Y + ui.S(30));
        Raylib.DrawCircleV(dot, ui.S(16), ui.Fade(guest ? Palette.SkyBlue
            : admin ? Palette.BrassAccent : Palette.MossGreen));
        // An empty name shows "?" instead of an initial.
        ui.TextRaw(name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?",
            dot.X, dot.Y, 16, Palette.Cream, TextAlign.Center, Face.Bold);
        // Coin balance, shown for everyone, guests included: a brass coin and the count.
        string coinText = coins.ToString("N0");
        float coinRight = card.X + card.Width - ui.S(18);
        float coinWidth = ui.MeasureWidth(coinText, 16, Face.Bold);
        // The coin sits left of the right-aligned count, its centre 14 scaled units before where
        // the text starts.
        Vector2 coinA = new(coinRight - coinWidth - ui.S(14), card.Y + ui.S(24));
        Raylib.DrawCircleV(coinA, ui.S(9), ui.Fade(Palette.BrassAccent));
        Raylib.DrawCircleV(coinA, ui.S(6.5f), ui.Fade(Palette.BrassLight));
        ui.TextRaw(coinText, coinRight, card.Y + ui.S(24), 16, Palette.WarnAmber, TextAlign.Right, Face.Bold);
        // The name's width stops 16 units short of the coin centre, so Fit shortens a long name
        // instead of letting it overlap the balance.
        float nameX = card.X + ui.S(60), textWidth = coinA.X - ui.S(16) - nameX;
        ui.TextRaw(LoginScreen.Fit(ui, name, textWidth, 17), nameX, card.Y + ui.S(24),
            17, Palette.InkBrown, TextAlign.Left, Face.Bold);
        ui.Text(guest ? "Saved on this computer"
            : admin ? "Admin" : "Playing now",
            nameX, card.Y + ui.S(43), 16, Palette.InkSoft, TextAlign.Left);
        Action action = Action.None;
        if (buttons)
        {
            // Two buttons, 16 margins and an 8 gap fill the width: 16+half+8+half+16 = W, so at
            // width 330 each half is 145.
            float half = (card.Width - ui.S(40)) / 2, y = card.Y + ui.S(62), h = ui.S(40);
            if (guest)
            {
                if (ui.Button("Log in", new Rectangle(card.X + ui.S(16), y, half, h),
                    emphasized: false, interactive: true, textSize: 14))
                    action = Action.Switch;
                if (ui.Button("Create account", new Rectangle(card.X + ui.S(24) + half, y, half, h),
                    emphasized: true, interactive: true, textSize: 14, icon: Icon.Pin))
                    action = Action.KeepProgress;
            }
            else
            {
                if (ui.Button("Switch account", new Rectangle(card.X + ui.S(16), y, half, h),
                    emphasized: false, interactive: true, textSize: 14))
                    action = Action.Switch;
                if (ui.Button("Log out", new Rectangle(card.X + ui.S(24) + half, y, half, h),
                    emphasized: false, interactive: true, textSize: 14, icon: Icon.Quit))
                    action = Action.LogOut;
            }
            // If more than one button reports a press, the last one checked sets the action.
            if (admin && ui.Button("Admin", new Rectangle(card.X + ui.S(16),
                y + h + ui.S(10), card.Width - ui.S(32), h),
                emphasized: true, interactive: true, textSize: 15, icon: Icon.Lock))
                action = Action.Admin;
        }
        ui.InputEnabled = true;
        return action;
    }
}
