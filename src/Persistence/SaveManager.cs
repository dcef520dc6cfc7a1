using System.Text.Json;
using TwistedCube.Scene;

namespace TwistedCube.Persistence;

/// <summary>The per-user save folder and its JSON files; tests point Folder elsewhere.</summary>
public static class SaveManager
{
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TwistedCube");

    /// <summary>A missing or broken file gives the defaults.</summary>
    public static T Load<T>(string name) where T : new()
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Folder, name)), Json) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }

    public static void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, name), JsonSerializer.Serialize(value, Json));
    }
}

/// <summary>One player's settings, an account's or the guest's.</summary>
public sealed class Settings
{
    public int MusicTrack, TimeOfDay = 1, Shadows = 1, Coins;
    public float Master = 0.8f, SfxVolume = 0.9f, MusicVolume = 0.5f, AmbienceVolume = 0.5f;
    public Season Season;
    public bool LivingSky, TiltShift = true, Grain;
    public string Language = "";

    public static string FileFor(string? accountId) => $"settings-{accountId ?? "guest"}.json";
}
