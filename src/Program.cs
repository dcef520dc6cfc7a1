using Raylib_cs;
using TwistedCube.Core;
using TwistedCube.Persistence;

namespace TwistedCube;

/// <summary>Entry point. Launches the game window.</summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // `--selftest` runs the built-in checks and exits.
        if (args.Contains("--selftest")) return SelfTest.Run(5000);
        int onlineTest = Array.IndexOf(args, "--online-selftest");
        if (onlineTest >= 0)
            return OnlineTest.Run(onlineTest + 1 < args.Length
                ? args[onlineTest + 1] : "https://game-server.example");

        Loc.CollectMissing = args.Contains("--loc-report");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Diagnostics.WriteCrash(e.ExceptionObject as Exception);
        try
        {
            using Game game = new(createAdmin: args.Contains("--create-admin"));
            game.HiddenWindow = args.Contains("--hidden");
            // `--simulate-smart-cube` acts as if a smart cube were already
            // identified, so everything after scanning can be tested.
            if (args.Contains("--simulate-smart-cube")) game.SimulateSmartCube();
            int scriptAt = Array.IndexOf(args, "--script");
            if (scriptAt >= 0 && scriptAt + 1 < args.Length)
                game.LoadScript(args[scriptAt + 1],
                    Array.IndexOf(args, "--shots") is int s && s >= 0 && s + 1 < args.Length
                        ? args[s + 1] : "shots");
            game.Run();
        }
        catch (Exception error)
        {
            // A crash leaves no terminal when the game runs from a desktop
            // launcher, so record it somewhere findable.
            string? crash = Diagnostics.WriteCrash(error);
            Console.Error.WriteLine(error);
            if (crash != null) Console.Error.WriteLine("Crash log: " + crash);
            return 1;
        }
        finally
        {
            if (Loc.CollectMissing)
            {
                string report = Path.Combine(SaveManager.Folder,
                    "loc-missing-" + Loc.Current + ".txt");
                Loc.WriteMissing(report);
                Console.WriteLine("Untranslated strings: " + report);
            }
        }
        return 0;
    }
}
