/*
 * Writes a mono 16-bit WAV for each Sfx value into a folder, named after the effect plus
 * ".default.wav", and leaves any file already there untouched. Each sound is a sine wave at a
 * gliding pitch mixed with noise, shaped by a short fade-in and a decay that reaches silence at
 * the end.
 */
namespace TwistedCube.Audio;

/// <summary>A short WAV for each effect lacking one, so there is sound before anyone supplies files.</summary>
public static class PlaceholderSounds
{
    const int Rate = 22050;

    // Per Sfx: pitch (Hz), length (s), share of noise, pitch glide over the length.
    static readonly float[][] Shapes =
    [
        [1800, 0.04f, 0.2f, 0], [2400, 0.03f, 0, 0], [300, 0.12f, 0.7f, -0.3f], [900, 0.06f, 0.5f, -0.5f], [520, 0.6f, 0, 1],
        [600, 0.12f, 0, 0.8f], [700, 0.12f, 0, -0.5f], [1200, 0.05f, 0.1f, 0.3f], [3000, 0.02f, 0.3f, 0], [180, 0.25f, 0.2f, -0.3f],
        [60, 0.5f, 0.8f, -0.6f], [400, 0.35f, 0.9f, 1], [1000, 0.05f, 0, 1.5f], [2000, 0.3f, 1, 0], [440, 0.9f, 0, 0.5f],
        [2600, 0.08f, 0.2f, 0.2f], [1500, 0.1f, 0.3f, -0.1f], [800, 0.06f, 0.4f, -0.4f],
    ];

    /// <summary>
    /// Splits the enum name at each inner capital letter and lowercases it, so SnapGlass becomes
    /// "snap_glass".
    /// </summary>
    public static string FileName(Sfx sfx) => string.Concat(sfx.ToString().Select((c, i) => (i > 0 && char.IsUpper(c) ? "_" : "") + char.ToLower(c)));

    public static void EnsureAll(string dir)
    {
        Directory.CreateDirectory(dir);
        // The fixed seed makes the noise, and so every generated file, the same on each run.
        var rng = new Random(7);
        foreach (var sfx in Enum.GetValues<Sfx>())
        {
            string path = Path.Combine(dir, FileName(sfx) + ".default.wav");
            if (File.Exists(path)) continue;
            // Shapes is indexed by the enum's number, so its rows must stay in Sfx order, one row
            // per value.
            float[] s = Shapes[(int)sfx];
            // For Solve, 0.6 s at 22050 Hz gives 13230 samples, so the data chunk is 26460 bytes
            // and the RIFF size is 36 + 26460.
            int n = (int)(s[1] * Rate);
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8);
            w.Write(36 + n * 2);
            w.Write("WAVEfmt "u8);
            foreach (int v in (int[])[16, 1 | 1 << 16, Rate, Rate * 2, 2 | 16 << 16]) w.Write(v);   // PCM, mono, 16-bit
            w.Write("data"u8);
            w.Write(n * 2);
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // The phase is accumulated so the pitch can change without jumps; Solve glides
                // from 520 Hz at the start toward 1040 Hz at the end.
                phase += 2 * Math.PI * s[0] * (1 + s[3] * t) / Rate;
                double v = (1 - s[2]) * Math.Sin(phase) + s[2] * (rng.NextDouble() * 2 - 1);
                // The first 40 samples ramp in, exp(-4t)·(1−t) falls to zero at the end, and 0.7
                // keeps the peak below full scale.
                w.Write((short)(v * Math.Min(1, i / 40.0) * Math.Exp(-4 * t) * (1 - t) * 0.7 * short.MaxValue));
            }
        }
    }
}
