/*
 * Takes a name and password, shows a strength rating, and turns the Create, Log in and Guest
 * buttons into a Result for the caller. The last message from the store stays on screen across
 * draws. With CreatingAdmin set, only account creation as a built-in Admin and the language button
 * are offered, and a successful creation clears that flag. Account holds what the last attempt
 * returned, and Draw reports LoggedIn or Created only when it is non-null.
 */
using Raylib_cs;
using TwistedCube.Audio;
using TwistedCube.Core;
using TwistedCube.Persistence;

namespace TwistedCube.UI;

/// <summary>Who plays: log in, create an account or play as a guest, and the language before anyone logs in.</summary>
public sealed class LoginScreen
{
    public enum Result { None, LoggedIn, Created, Guest }
    static readonly string[] StrengthNames = ["Too short", "Weak", "Fair", "Good", "Strong"];

    string _password = "", _message = "";
    public string Name { get; set; } = "";
    public bool CreatingAdmin { get; set; }
    public Account? Account { get; private set; }

    /// <summary>Cut with an ellipsis to fit the width.</summary>
    public static string Fit(UIManager ui, string text, float width, float size)
    {
        // Text that already fits is returned untouched; otherwise characters are dropped from the
        // end until text plus the ellipsis fits, and if none fit only the ellipsis is returned.
        if (ui.MeasureWidth(text, size) <= width) return text;
        while (text.Length > 0 && ui.MeasureWidth(text + "...", size) > width) text = text[..^1];
        return text + "...";
    }

    public Result Draw(UIManager ui, AccountStore store)
    {
        float w = ui.S(460), x = (Raylib.GetScreenWidth() - w) / 2, y = ui.S(90), left = x + ui.S(40), fw = w - ui.S(80), h = ui.S(44), half = fw / 2 - ui.S(6), by = y + ui.S(315);
        Rectangle panel = new(x, y, w, ui.S(540));
        ui.Block(panel);
        ui.SurfaceRect(panel, Surface.Parchment, ui.S(14), ui.S(2), ui.S(10));
        ui.TextRaw("TwistedCube", x + w / 2, y + ui.S(40), 34, Palette.InkBrown, TextAlign.Center, Face.Bold);
        ui.Text(CreatingAdmin ? "Create the admin account" : "Log in or create an account", x + w / 2, y + ui.S(78), 17, Palette.InkSoft, TextAlign.Center);
        Name = ui.Field("Name", Name, new(left, y + ui.S(125), fw, h));
        _password = ui.Field("Password", _password, new(left, y + ui.S(200), fw, h), secret: true);
        // The score indexes StrengthNames, so it runs from 0 to 4; 3 (Good) and 4 (Strong) show
        // green, lower scores amber.
        int strength = Passwords.Strength(_password, Name);
        if (_password.Length > 0) ui.Text(StrengthNames[strength], left + fw, y + ui.S(260), 15, strength > 2 ? Palette.MossGreen : Palette.WarnAmber, TextAlign.Right);
        ui.TextRaw(_message, x + w / 2, y + ui.S(290), 16, Palette.Danger, TextAlign.Center);

        // Outcome pairs the account the store returned, or null, with the message it gave; it
        // stays empty unless Create or Log in is clicked.
        var (result, outcome) = (Result.None, ((Account?)null, ""));
        if (ui.Button("Create account", new(left + fw - half, by, half, h)))
            (result, outcome) = (Result.Created, store.Create(Name, _password, CreatingAdmin ? Role.Admin : Role.Player, builtIn: CreatingAdmin));
        if (!CreatingAdmin)
        {
            if (ui.Button("Log in", new(left, by, half, h), emphasized: true)) (result, outcome) = (Result.LoggedIn, store.LogIn(Name, _password));
            // Guest returns at once and leaves Account and the message as they were.
            if (ui.Button("Play as guest", new(left, by + ui.S(56), fw, h))) return Result.Guest;
            float rx = left;
            foreach (string recent in store.Data.Recent)
            {
                float rw = ui.MeasureWidth(recent, 14) + ui.S(24);
                // A recent name only fills the Name field; the password must still be typed.
                if (ui.Button(recent, new(rx, by + ui.S(112), rw, ui.S(34)), textSize: 14, translate: false)) Name = recent;
                rx += rw + ui.S(8);
            }
        }
        if (ui.Button("Language", new(left, by + ui.S(160), half, ui.S(38)), textSize: 15))
        {
            // The choice is saved at once through the store, since no account settings exist
            // before login.
            Loc.Current = store.Data.Language = Loc.Next;
            store.Save();
            ui.Play(Sfx.Toggle);
        }
        ui.TextRaw(Loc.Current, left + half + ui.S(16), by + ui.S(179), 16, Palette.InkBrown);
        // With no button pressed the previous message stays as it was.
        if (result == Result.None) return result;
        (Account, _message) = outcome;
        if (Account == null) ui.Play(Sfx.Error);
        else (_password, CreatingAdmin) = ("", false);
        return Account == null ? Result.None : result;
    }
}
