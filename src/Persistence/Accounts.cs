using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TwistedCube.Core;

namespace TwistedCube.Persistence;

/// <summary>
/// One login: its name, its role, the salt and PBKDF2-SHA256 hash of its password, and its failed
/// attempts and lockout.
/// </summary>
public sealed class Account
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public Role Role { get; set; }
    public bool BuiltIn { get; set; }
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";
    public int Iterations { get; set; }
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime Created { get; set; }
    public DateTime LastLogin { get; set; }

    [JsonIgnore] public bool IsAdmin => Role == Role.Admin;
}

/// <summary>
/// The accounts file: every login, the recently used names, the login screen's language and the
/// last user.
/// </summary>
public sealed class AccountsFile
{
    public int Version { get; set; } = 1;
    public List<Account> Accounts { get; set; } = new();
    public List<string> Recent { get; set; } = new();
    public string Language { get; set; } = "";   // the login screen's, before anybody's account is open
    public string LastUser { get; set; } = "";   // who last signed in on this machine
}

/// <summary>
/// PBKDF2-SHA256 password hashing with a random salt, verified in constant time.
/// </summary>
public static class Passwords
{
    public const int Iterations = 210000;
    public const int SaltBytes = 16;
    public const int HashBytes = 32;

    public static (string Salt, string Hash) Hash(string password, int iterations = Iterations)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(Derive(password, salt, iterations)));
    }

    public static bool Verify(string password, string salt, string hash, int iterations)
    {
        try
        {
            var expected = Convert.FromBase64String(hash);
            return CryptographicOperations.FixedTimeEquals(
                Derive(password, Convert.FromBase64String(salt), Math.Max(1, iterations)), expected);
        }
        catch (FormatException) { return false; }   // a hand-edited or corrupt file isn't a crash
    }

    static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, HashBytes);

    /// <summary>0 = too short to be anything, 1 weak … 4 strong.</summary>
    public static int Strength(string pw, string username = "")
    {
        if (pw.Length < 6) return 0;
        int s = pw.Length >= 12 ? 2 : pw.Length >= 8 ? 1 : 0;
        int kinds = (pw.Any(char.IsLower) ? 1 : 0) + (pw.Any(char.IsUpper) ? 1 : 0)
            + (pw.Any(char.IsDigit) ? 1 : 0) + (pw.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        s += kinds >= 3 ? 2 : kinds == 2 ? 1 : 0;
        var low = pw.ToLowerInvariant();
        if (pw.Distinct().Count() <= 2 || low.Contains("password") || low.Contains("123456")
            || low.Contains("qwerty") || (username.Length >= 3 && low.Contains(username.ToLowerInvariant())))
            s = Math.Min(s, 1);
        return Math.Clamp(s, 1, 4);
    }
}
