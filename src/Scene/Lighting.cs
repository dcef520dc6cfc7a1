using System.Numerics;

namespace TwistedCube.Scene;

public enum Season { Spring, Summer, Autumn, Winter }

/// <summary>The light of one moment, the sun's direction in yard coordinates.</summary>
public readonly record struct Daylight(Vector3 SunDir, Vector3 Sun, Vector3 SkyAmbient, Vector3 GroundBounce,
    Vector3 Horizon, Vector3 Zenith, float CloudCover, float ShadowStrength)
{
    public static Daylight Mix(in Daylight a, in Daylight b, float t) => new(Vector3.Normalize(Vector3.Lerp(a.SunDir, b.SunDir, t)),
        Vector3.Lerp(a.Sun, b.Sun, t), Vector3.Lerp(a.SkyAmbient, b.SkyAmbient, t), Vector3.Lerp(a.GroundBounce, b.GroundBounce, t),
        Vector3.Lerp(a.Horizon, b.Horizon, t), Vector3.Lerp(a.Zenith, b.Zenith, t),
        float.Lerp(a.CloudCover, b.CloudCover, t), float.Lerp(a.ShadowStrength, b.ShadowStrength, t));
}

/// <summary>A bright summer, a warm hazy autumn, a low cloudy winter.</summary>
public static class Seasons
{
    public static Daylight Apply(in Daylight d, Season season) => season switch
    {
        Season.Summer => d with { Sun = d.Sun * 1.08f, CloudCover = d.CloudCover * 0.6f },
        Season.Autumn => d with { Sun = d.Sun * new Vector3(1.05f, 0.9f, 0.75f), CloudCover = MathF.Min(1, d.CloudCover + 0.2f) },
        Season.Winter => d with { SunDir = Vector3.Normalize(d.SunDir * new Vector3(1, 0.7f, 1)), Sun = d.Sun * new Vector3(0.85f, 0.9f, 1),
            CloudCover = MathF.Min(1, d.CloudCover + 0.35f), ShadowStrength = d.ShadowStrength * 0.8f },
        _ => d,
    };
}

/// <summary>The daylight of the chosen time of day, or of the clock when the sky is living, eased toward so it never jumps.</summary>
public sealed class Lighting
{
    public static readonly string[] TimeNames = ["Morning", "Noon", "Evening", "Night"];

    static Daylight Preset(float x, float y, float z, float[] c) => new(Vector3.Normalize(new(x, y, z)), new(c[0], c[1], c[2]),
        new(c[3], c[4], c[5]), new(c[6], c[7], c[8]), new(c[9], c[10], c[11]), new(c[12], c[13], c[14]), c[15], c[16]);

    static readonly Daylight[] Presets =
    [
        Preset(0.8f, 0.35f, 0.4f, [1, 0.8f, 0.6f, 0.35f, 0.4f, 0.5f, 0.25f, 0.22f, 0.18f, 0.95f, 0.75f, 0.6f, 0.35f, 0.55f, 0.85f, 0.3f, 0.7f]),
        Preset(0.3f, 0.9f, 0.3f, [1.05f, 1, 0.92f, 0.45f, 0.5f, 0.6f, 0.3f, 0.28f, 0.22f, 0.75f, 0.85f, 0.95f, 0.25f, 0.5f, 0.9f, 0.35f, 0.8f]),
        Preset(-0.8f, 0.25f, 0.3f, [1, 0.55f, 0.3f, 0.3f, 0.28f, 0.4f, 0.25f, 0.18f, 0.14f, 1, 0.55f, 0.35f, 0.25f, 0.3f, 0.6f, 0.4f, 0.65f]),
        Preset(-0.3f, 0.6f, -0.5f, [0.18f, 0.22f, 0.35f, 0.06f, 0.08f, 0.15f, 0.03f, 0.03f, 0.05f, 0.08f, 0.1f, 0.2f, 0.01f, 0.02f, 0.06f, 0.2f, 0.4f]),
    ];

    public Daylight Now { get; private set; } = Presets[1];

    public void Update(float dt, int timeOfDay, bool living) => Now = Daylight.Mix(Now, Target(timeOfDay, living), 1 - MathF.Exp(-dt * 1.5f));

    public void Snap(int timeOfDay, bool living) => Now = Target(timeOfDay, living);

    /// <summary>A living sky follows the clock: morning at 5, noon at 10, evening at 17, night at 21.</summary>
    public static Daylight Target(int timeOfDay, bool living) => Presets[living ? DateTime.Now.Hour switch { < 5 or >= 21 => 3, < 10 => 0, < 17 => 1, _ => 2 } : timeOfDay];
}
