/*
 * Runs each job of the game through its public entry points, each test in a fresh temporary save
 * folder. xUnit builds a new JobTests for every test, so the field initializer repoints the static
 * SaveManager.Folder, and Dispose resets the language settings and deletes the folder. Tests don't
 * run in parallel because they share that static. WindowFact skips the windowed test where raylib
 * is absent.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using TwistedCube.Audio;
using TwistedCube.Core;
using TwistedCube.Persistence;
using TwistedCube.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwistedCube.Tests;

/// <summary>Skipped, with the reason, where raylib's native library can't load.</summary>
public sealed class WindowFactAttribute : FactAttribute
{
    /// <summary>
    /// TryLoad searches from the Game assembly's location, and the skip reason names the runtime.
    /// </summary>
    public WindowFactAttribute() => Skip = NativeLibrary.TryLoad("raylib", typeof(Game).Assembly, null, out _) ? null : "no raylib on " + RuntimeInformation.RuntimeIdentifier;
}

/// <summary>One test a job, each in a save folder of its own, then the rules they rest on.</summary>
public sealed class JobTests : IDisposable
{
    readonly string _dir = SaveManager.Folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        (Loc.CollectMissing, Loc.Current) = (false, "en");
        Directory.Delete(_dir, true);
    }

    static string FreeUrl()
    {
        // Binding port 0 lets the system pick a free loopback port; the socket is closed on
        // return, freeing the port for the server.
        using var probe = new Socket(SocketType.Stream, ProtocolType.Tcp);
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndPoint!).Port}/";
    }

    [Fact]
    public void SelfTestPasses() => Assert.Equal(0, SelfTest.Run(200));

    [Fact]
    public void LocReportListsWhatGermanLacks()
    {
        (Loc.CollectMissing, Loc.Current) = (true, "de");
        Assert.Equal("Anmelden", Loc.T("Log in"));
        // An untranslated key is recorded while CollectMissing is on, and the report must hold
        // only such keys.
        Loc.T("Never translated");
        Loc.WriteMissing(_dir + "/report.txt");
        Assert.Equal(["Never translated"], File.ReadAllLines(_dir + "/report.txt"));
    }

    [Fact]
    public void CrashLogLandsInTheSaveFolder()
    {
        string path = Diagnostics.WriteCrash(new Exception("boom"))!;
        Assert.Equal(_dir, Path.GetDirectoryName(path));
        Assert.Contains("boom", File.ReadAllText(path));
        Assert.Null(Diagnostics.WriteCrash(null));
    }

    [Fact]
    public void CreatedAccountLogsInFromTheFile()
    {
        new AccountStore().Create("Ann", "Tr1cky!Cube");
        var store = new AccountStore();
        // The second store reads the file the first wrote; logging in as lowercase "ann" must find
        // "Ann", whose name must equal LastUser.
        Assert.Equal(store.Data.LastUser, store.LogIn("ann", "Tr1cky!Cube").Account?.Username);
        Assert.DoesNotContain("Tr1cky!Cube", File.ReadAllText(_dir + "/accounts.json"));
    }

    [Fact]
    public void RefusalsLockoutUnlockAndDelete()
    {
        var store = new AccountStore();
        var admin = store.Create("Root", "Adm1n!Pass#9", Role.Admin, builtIn: true).Account!;
        var ann = store.Create("Ann", "Tr1cky!Cube").Account!;
        Assert.Equal(["That name is taken", "The password is too weak", "Enter a name and a password", "No account has that name"],
            [store.Create("ANN", "Other!Pass9").Error, store.Create("Bob", "abc").Error, store.LogIn("Ann", "").Error, store.LogIn("Bob", "x").Error]);
        // MaxFailures wrong passwords lock the account, so even the right password is refused
        // next.
        for (int i = 0; i < AccountStore.MaxFailures; i++) Assert.Equal("Wrong password", store.LogIn("Ann", "wrong").Error);
        Assert.StartsWith("Locked", store.LogIn("Ann", "Tr1cky!Cube").Error);
        ann.LockedUntil = DateTime.UtcNow;   // the lock has run out
        Assert.Equal(0, store.LogIn("Ann", "Tr1cky!Cube").Account?.FailedAttempts);
        // The built-in admin can't be deleted; Ann can, and a fresh store then lists only Root as
        // recent.
        Assert.False(store.Delete(admin));
        Assert.True(store.Delete(ann));
        Assert.Equal(["Root"], new AccountStore().Data.Recent);
    }

    [Fact]
    public void PlaceholderWavsForEveryEffectKeepUserFiles()
    {
        File.WriteAllText(_dir + "/click.default.wav", "mine");
        PlaceholderSounds.EnsureAll(_dir);
        Assert.Equal("mine", File.ReadAllText(_dir + "/click.default.wav"));
        Assert.True(SelfTest.ValidWav(_dir + "/snap_plastic.default.wav"));
        // 18 is one file per Sfx member; the existing file is kept as the user left it.
        Assert.Equal(18, Directory.GetFiles(_dir, "*.wav").Length);
    }

    [Fact]
    public void OnlineSelfTestPassesAgainstTheStandInAndFailsWithoutIt()
    {
        string url = FreeUrl();
        Assert.Equal(1, OnlineTest.Run(url));
        using (GameServer.Start(url)) Assert.Equal(0, OnlineTest.Run(url));
    }

    [WindowFact]
    public void ScriptedRunPlaysAsGuestAndSavesAShot()
    {
        File.WriteAllLines(_dir + "/run.txt", ["click Play as guest", "wait 2", "drag 120 40", "tap 640 380", "shot play"]);
        var start = new ProcessStartInfo("xvfb-run", ["-a", "dotnet", AppContext.BaseDirectory + "TwistedCube.dll", "--hidden", "--script", _dir + "/run.txt", "--shots", _dir]);
        // On Linux .NET takes ApplicationData from XDG_CONFIG_HOME, so the child's save folder and
        // log land in _dir/TwistedCube.
        start.Environment["XDG_CONFIG_HOME"] = _dir;
        using var run = Process.Start(start)!;
        // xvfb-run gives the hidden window a virtual display, and the run has 180 seconds to exit
        // with 0.
        Assert.True(run.WaitForExit(180_000) && run.ExitCode == 0);
        Assert.True(File.Exists(_dir + "/play.png"));
        Assert.Contains("scene True, instanced True, sky True, post True", File.ReadAllText(_dir + "/TwistedCube/log.txt"));
    }
}
