using TwistedCube.Persistence;

namespace TwistedCube.Core;

/// <summary>Log and crash files in the save folder: a launcher leaves no console.</summary>
public static class Diagnostics
{
    public static void Log(string line)
    {
        Console.WriteLine(line);
        Directory.CreateDirectory(SaveManager.Folder);
        File.AppendAllText(Path.Combine(SaveManager.Folder, "log.txt"), $"{DateTime.Now:s} {line}\n");
    }

    /// <summary>The crash file's path, or null.</summary>
    public static string? WriteCrash(Exception? error)
    {
        if (error == null) return null;
        string path = Path.Combine(SaveManager.Folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        try
        {
            Directory.CreateDirectory(SaveManager.Folder);
            File.WriteAllText(path, error.ToString());
            return path;
        }
        catch (Exception) { return null; }
    }
}
