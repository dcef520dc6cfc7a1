/*
 * Keeps player accounts in accounts.json and saves after every change it makes. Names are matched
 * without case and with surrounding spaces trimmed. Failed logins are counted, and five failures
 * lock an account for five minutes. A successful login clears the counter and updates the
 * recent-user list. Each refusal is returned as a translated message with a null account.
 */
using TwistedCube.Core;

namespace TwistedCube.Persistence;

/// <summary>accounts.json: create, log in (locked after five failures), unlock, delete; a refusal is its message.</summary>
public sealed class AccountStore
{
    public const int MaxFailures = 5;

    public AccountsFile Data { get; } = SaveManager.Load<AccountsFile>("accounts.json");

    public void Save() => SaveManager.Save("accounts.json", Data);

    public Account? Find(string name) => Data.Accounts.Find(a => a.Username.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    public (Account? Account, string Error) Create(string name, string password, Role role = Role.Player, bool builtIn = false)
    {
        name = name.Trim();
        // The checks run in order: empty fields, then a taken name, then a weak password.
        string error = name == "" || password == "" ? "Enter a name and a password" : Find(name) != null ? "That name is taken"
            : Passwords.Strength(password, name) == 0 ? "The password is too weak" : "";
        if (error != "") return (null, Loc.T(error));
        var (salt, hash) = Passwords.Hash(password);
        var account = new Account { Id = Guid.NewGuid().ToString("N"), Username = name, DisplayName = name, Role = role, BuiltIn = builtIn,
            Salt = salt, Hash = hash, Iterations = Passwords.Iterations, Created = DateTime.UtcNow };
        Data.Accounts.Add(account);
        return SignedIn(account);
    }

    public (Account? Account, string Error) LogIn(string name, string password)
    {
        var account = Find(name);
        // An empty name or password is refused before the account is examined.
        if (name.Trim() == "" || password == "") return (null, Loc.T("Enter a name and a password"));
        if (account == null) return (null, Loc.T("No account has that name"));
        if (account.LockedUntil > DateTime.UtcNow)
            return (null, string.Format(Loc.T("Locked: try again in {0} min"), Math.Ceiling((account.LockedUntil - DateTime.UtcNow).Value.TotalMinutes)));
        if (Passwords.Verify(password, account.Salt, account.Hash, account.Iterations)) return SignedIn(account);
        // The counter is cleared only by a successful login or Unlock, so once a lock has expired
        // the next wrong password (six or more failures) locks the account again at once.
        if (++account.FailedAttempts >= MaxFailures) account.LockedUntil = DateTime.UtcNow.AddMinutes(5);
        // Saving keeps the failure count across restarts.
        Save();
        return (null, Loc.T("Wrong password"));
    }

    (Account?, string) SignedIn(Account account)
    {
        (account.FailedAttempts, account.LockedUntil, account.LastLogin, Data.LastUser) = (0, null, DateTime.UtcNow, account.Username);
        // Most recent first, with this name moved to the front and duplicates removed regardless
        // of case; at most four names are kept.
        Data.Recent = [account.Username, .. Data.Recent.Where(n => !n.Equals(account.Username, StringComparison.OrdinalIgnoreCase)).Take(3)];
        Save();
        return (account, "");
    }

    public void Unlock(Account account)
    {
        (account.FailedAttempts, account.LockedUntil) = (0, null);
        Save();
    }

    public bool Delete(Account account)
    {
        // Built-in accounts are never removed, and an account that is not in the list returns
        // false without a save.
        if (account.BuiltIn || !Data.Accounts.Remove(account)) return false;
        Data.Recent.Remove(account.Username);
        Save();
        return true;
    }
}
