/*
 * Runs the checks that need no window, inside a throwaway save folder, and returns 0 only when
 * every check passes. It covers password strength, account locking and unlocking, German
 * translation with its missing-string report, placeholder WAVs, and a seeded series of lighting
 * and season cases. The finally block restores the save folder and language and deletes the
 * temporary files, even when a check throws.
 */
using System.Numerics;
using TwistedCube.Audio;
using TwistedCube.Core;
using TwistedCube.Persistence;
using TwistedCube.Scene;

namespace TwistedCube;

/// <summary>`--selftest`: the checks that need no window, in a temporary save folder; each printed, 0 when all pass.</summary>
public static class SelfTest
{
    public static int Run(int rounds)
    {
        int failed = 0;
        void Check(string what, bool ok)
        {
            Console.WriteLine((ok ? "pass  " : "FAIL  ") + what);
            failed += ok ? 0 : 1;
        }
        // Every store and file below goes to the temporary folder until finally restores the
        // original path.
        string saved = SaveManager.Folder, temp = SaveManager.Folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Check("password strength", Passwords.Strength("abc") == 0 && Passwords.Strength("password1234") == 1 && Passwords.Strength("Tr1cky!Cube#42") == 4);
            var store = new AccountStore();
            var ann = store.Create("Ann", "Tr1cky!Cube").Account!;
            // Five wrong passwords under a lowercase name still reach Ann, because names are
            // matched without case.
            for (int i = 0; i < AccountStore.MaxFailures; i++) store.LogIn("ann", "wrong");
            bool locked = store.LogIn("Ann", "Tr1cky!Cube").Account == null;
            store.Unlock(ann);
            // A fresh store reads the file again, which shows the unlock was saved.
            Check("five wrong passwords lock an account until unlocked", locked && new AccountStore().LogIn("ANN", "Tr1cky!Cube").Account != null);
            (Loc.CollectMissing, Loc.Current) = (true, "de");
            // Setting the language just cleared the missing list, so the report holds only this
            // string.
            Loc.T("(untranslated)");
            Loc.WriteMissing(temp + "/loc.txt");
            Check("German translates, the report lists what it lacks", Loc.T("Log in") != "Log in" && File.ReadAllText(temp + "/loc.txt").Trim() == "(untranslated)");
            PlaceholderSounds.EnsureAll(temp);
            Check("a placeholder WAV for every effect", Enum.GetValues<Sfx>().All(s => ValidWav($"{temp}/{PlaceholderSounds.FileName(s)}.default.wav")));

            // Seeding with the round count makes each count repeat the same cases.
            var (rng, lighting, ok) = (new Random(rounds), new Lighting(), true);
            for (int i = 0; i < rounds; i++)
            {
                int time = rng.Next(4);
                var target = Lighting.Target(time, false);
                float before = Vector3.Distance(lighting.Now.Sun, target.Sun);
                // Update eases toward the target, so the sun colour must not move further away and
                // its direction must stay unit length.
                lighting.Update(rng.NextSingle(), time, false);
                Daylight winter = Seasons.Apply(target, Season.Winter), summer = Seasons.Apply(target, Season.Summer);
                // Winter flattens the sun's height and adds cloud, while summer removes cloud, and
                // both capped covers must stay at or below 1.
                ok &= Vector3.Distance(lighting.Now.Sun, target.Sun) <= before + 1e-5f && MathF.Abs(lighting.Now.SunDir.Length() - 1) < 1e-3f
                    && winter.SunDir.Y <= target.SunDir.Y && winter.CloudCover >= summer.CloudCover && winter.CloudCover <= 1 && Seasons.Apply(target, Season.Autumn).CloudCover <= 1;
            }
            Check($"light eases to its time of day, winter lower and cloudier than summer ({rounds} cases)", ok);
        }
        finally
        {
            (Loc.CollectMissing, Loc.Current, SaveManager.Folder) = (false, "en", saved);
            Directory.Delete(temp, true);
        }
        Console.WriteLine(failed == 0 ? "selftest: all passed" : $"selftest: {failed} failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>A 16-bit PCM RIFF file whose chunks are as long as its header says.</summary>
    public static bool ValidWav(string path)
    {
        // A missing file becomes 44 zero bytes, which fail the "WAVEfmt " test.
        byte[] b = File.Exists(path) ? File.ReadAllBytes(path) : new byte[44];
        // Bytes 34–35 hold bits per sample and bytes 40–43 the data size, which must equal
        // everything after the 44-byte header; empty data is rejected.
        return b.AsSpan(8, 8).SequenceEqual("WAVEfmt "u8) && BitConverter.ToInt16(b, 34) == 16 && BitConverter.ToInt32(b, 40) == b.Length - 44 && b.Length > 44;
    }
}
