/*
 * Loads sound effects, music tracks and an ambience loop from one folder through Raylib, and plays
 * them. Init opens the device and builds a pool of aliases for each effect. Every other method
 * returns early until Init has found the device ready. UpdateMusic and UpdateAmbience are meant to
 * run each frame: they load or swap streams lazily, fade music in, and push a volume only when it
 * changes. Play takes the pool's aliases in turn, and Dispose frees aliases before their base
 * sound and then closes the device.
 */
using System;
using System.IO;
using System.Numerics;
using Raylib_cs;

namespace TwistedCube.Audio;

/// <summary>
/// Sound effects + a small music player.
///
/// Music: a couple of user-supplied long tracks (audio/music_garden.ogg,
/// music_lofi.ogg) selectable from the settings panel — stream-only so they don't use RAM.
/// Falls back to silence when no file is present.
/// 
/// SFX: generated placeholders (PlaceholderSounds) and user files
/// (drop .ogg/.wav with the same base name into audio/ to override).
/// Each effect has a small pool of Sound aliases so rapid repeats can overlap.
/// </summary>
public sealed class AudioManager : IDisposable
{
    /// <summary>
    /// Order is priority: the first existing file that decodes wins, so an .ogg beats a .wav of the
    /// same base name.
    /// </summary>
    static readonly string[] Extensions = [".ogg", ".wav", ".mp3", ".flac", ".default.wav"];

    // base name, alias count, gain
    static readonly (string name, int aliases, float gain)[] Config =
    [
        ("click", 2, 0.5f), ("hover", 2, 0.25f), ("slide", 4, 0.6f), ("snap", 4, 0.9f),
        ("solve", 1, 0.8f), ("open", 2, 0.45f), ("close", 2, 0.4f), ("toggle", 2, 0.5f),
        ("tick", 3, 0.3f), ("error", 1, 0.55f), ("boom", 3, 0.85f), ("whoosh", 3, 0.55f),
        ("pop", 8, 0.55f), ("crackle", 3, 0.45f), ("fanfare", 1, 0.7f),
        ("snap_glass", 4, 0.7f), ("snap_metal", 4, 0.7f), ("snap_plastic", 4, 0.85f),
    ];

    /// <summary>
    /// Parallel to MusicFiles by index; index 0 has no file because loading only happens for track
    /// &gt; 0.
    /// </summary>
    public static readonly string[] MusicNames = ["Off", "Garden", "Lo-fi", "Ambient"];
    static readonly string[] MusicFiles = ["", "music_garden", "music_lofi", "music_ambient"];

    /// <summary>
    /// Pool stays empty when no file loaded for the effect, and Play then does nothing; Next is the
    /// round-robin slot.
    /// </summary>
    sealed class Voice
    {
        public Sound[] Pool = Array.Empty<Sound>();
        public int Next;
        public float Gain = 1f;
    }

    readonly Voice[] _voices;
    Music _music;
    bool _musicLoaded;
    bool _ready;
    string _audioDir = "";
    int _track = -1;
    /// <summary>
    /// Negative sentinels force the first real volume to be pushed to Raylib.
    /// </summary>
    float _musicVol = -1f;
    float _fade = 1f;
    readonly Random _rng = new();

    public float SfxVolume { get; set; } = 0.9f;
    float _master = -1f;

    public AudioManager()
    {
        _voices = new Voice[Config.Length];
        for (var i = 0; i < _voices.Length; i++) _voices[i] = new Voice { Gain = Config[i].gain };
    }

    /// <summary>audioDir holds user-supplied files; WAVs get generated there if missing.</summary>
    public void Init(string audioDir)
    {
        Raylib.InitAudioDevice();
        _ready = Raylib.IsAudioDeviceReady();
        if (!_ready) return;
        _audioDir = audioDir;

        PlaceholderSounds.EnsureAll(audioDir);

        for (var e = 0; e < Config.Length; e++)
        {
            var (name, aliases, _) = Config[e];
            var sound = default(Sound);
            var loaded = false;
            foreach (var ext in Extensions)
            {
                var path = Path.Combine(audioDir, name + ext);
                if (!File.Exists(path)) continue;
                sound = Raylib.LoadSound(path);
                // A file that exists but decodes to zero frames makes the loop try the next
                // extension.
                if (sound.FrameCount > 0) { loaded = true; break; }
            }
            if (!loaded) continue;

            var pool = new Sound[aliases];
            pool[0] = sound;
            // Aliases share pool[0]'s sample data, so "pop" with 8 entries can overlap up to 8
            // plays.
            for (var a = 1; a < aliases; a++) pool[a] = Raylib.LoadSoundAlias(sound);
            _voices[e].Pool = pool;
        }
    }

    public void Apply(float master, float sfx)
    {
        // SFX volume is applied per-play, so only the master volume is pushed to the device here.
        SfxVolume = sfx;
        // Skips the device call when the same master volume arrives again each frame.
        if (!_ready || MathF.Abs(master - _master) < 0.001f) return;
        _master = master;
        Raylib.SetMasterVolume(master);
    }

    float _ambVol = -1f;
    Music _amb;
    bool _ambLoaded;
    bool _ambTried;

    public void UpdateMusic(int track, float volume, float dt)
    {
        if (!_ready) return;
        // Near-zero volume is treated as "Off", which unloads the current stream below.
        if (volume <= 0.001f) track = 0;

        if (track != _track)
        {
            if (_musicLoaded) { Raylib.StopMusicStream(_music); Raylib.UnloadMusicStream(_music); _musicLoaded = false; }
            // Set even when no file loads, so a missing track isn't searched for again every frame
            // until the track changes.
            _track = track;
            if (track > 0 && track < MusicFiles.Length)
            {
                foreach (var ext in Extensions)
                {
                    var path = Path.Combine(_audioDir, MusicFiles[track] + ext);
                    if (!File.Exists(path)) continue;
                    _music = Raylib.LoadMusicStream(path);
                    if (_music.FrameCount == 0) continue;   // failed to decode
                    _musicLoaded = true;
                    Raylib.PlayMusicStream(_music);
                    _fade = 0f;
                    _musicVol = -1f;
                    break;
                }
            }
        }

        if (!_musicLoaded) return;
        // Rises 0.5 per second; after 1 s, _fade is 0.5 and the music plays at volume × 0.25.
        _fade = MathF.Min(1f, _fade + dt * 0.5f);
        // Fade-in over two seconds, eased by squaring the fade factor.
        var v = volume * _fade * _fade;
        if (MathF.Abs(v - _musicVol) > 0.002f)
        {
            Raylib.SetMusicVolume(_music, v);
            _musicVol = v;
        }
        // Raylib streams must be updated every frame to keep their buffers filled.
        Raylib.UpdateMusicStream(_music);
    }

    /// <summary>Looping ambience bed. Silent if no file.</summary>
    public void UpdateAmbience(float volume, float dt)
    {
        if (!_ready) return;
        if (volume <= 0.001f)
        {
            // Clearing _ambTried lets a later nonzero volume look for the file again.
            if (_ambLoaded) { Raylib.StopMusicStream(_amb); Raylib.UnloadMusicStream(_amb); _ambLoaded = false; _ambTried = false; }
            return;
        }

        if (!_ambLoaded && !_ambTried)
        {
            // Marks the search done even if it fails, so a missing ambience file isn't re-checked
            // every frame.
            _ambTried = true;
            foreach (var ext in Extensions)
            {
                var path = Path.Combine(_audioDir, "ambience" + ext);
                if (!File.Exists(path)) continue;
                _amb = Raylib.LoadMusicStream(path);
                if (_amb.FrameCount == 0) continue;
                _ambLoaded = true;
                Raylib.PlayMusicStream(_amb);
                _ambVol = -1f;
                break;
            }
        }
        if (!_ambLoaded) return;

        // Ambience plays at 80% of the requested volume.
        var v = volume * 0.8f;
        if (MathF.Abs(v - _ambVol) > 0.002f) { Raylib.SetMusicVolume(_amb, v); _ambVol = v; }
        Raylib.UpdateMusicStream(_amb);
    }

    public void Play(Sfx sfx, float volume = 1f, float pitch = 1f, float pitchJitter = 0f)
    {
        if (!_ready) return;
        // Indexes by enum value, so the order of Sfx must match the order of Config.
        var v = _voices[(int)sfx];
        if (v.Pool.Length == 0) return;
        var s = v.Pool[v.Next];
        v.Next = (v.Next + 1) % v.Pool.Length;
        // Jitter is uniform in ±pitchJitter; pitch 1 with jitter 0.1 gives 0.9–1.1.
        var p = pitch + (pitchJitter > 0f ? ((float)_rng.NextDouble() * 2f - 1f) * pitchJitter : 0f);
        // Example: "snap" at volume 1 gives 1 × 0.9 × 0.9 = 0.81; the result is clamped to 0–1.
        Raylib.SetSoundVolume(s, Math.Clamp(volume * v.Gain * SfxVolume, 0f, 1f));
        Raylib.SetSoundPitch(s, p);
        Raylib.PlaySound(s);
    }

    public void Dispose()
    {
        if (!_ready) return;
        if (_musicLoaded) Raylib.UnloadMusicStream(_music);
        if (_ambLoaded) Raylib.UnloadMusicStream(_amb);
        foreach (var v in _voices)
        {
            // Aliases reference the base sound's data, so they go first.
            for (var a = 1; a < v.Pool.Length; a++) Raylib.UnloadSoundAlias(v.Pool[a]);
            if (v.Pool.Length > 0) Raylib.UnloadSound(v.Pool[0]);
        }
        Raylib.CloseAudioDevice();
        // Makes a second Dispose, and any later call, a no-op.
        _ready = false;
    }
}
