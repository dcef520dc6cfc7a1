/*
 * Simulates short-lived particles and draws each one as a flat square facing the camera. Update
 * spawns seasonal motes and chimney smoke at a steady rate, moves each particle by its velocity,
 * and drops it when its age reaches its lifetime. Puff and Burst add one-off sprays. Draw fades
 * particles out during their last half second.
 */
using System.Numerics;
using Raylib_cs;

namespace TwistedCube.Scene;

/// <summary>Seasonal motes, chimney smoke, dust and confetti in frame coordinates, as quads facing the camera.</summary>
public sealed class Ambient
{
    record struct Mote(Vector3 Pos, Vector3 Vel, float Life, float Size, Color Colour, float Age = 0);

    readonly List<Mote> _motes = new();
    readonly Random _rng = new();
    Vector3[] _landmarks = [], _chimneys = [];
    Season _season;
    float _due;

    public void Init(Vector3[] landmarks, Vector3[] chimneys) => (_landmarks, _chimneys) = (landmarks, chimneys);

    public void SetSeason(Season season) => _season = season;

    /// <summary>
    /// A uniform offset inside a cube of side r centred on zero.
    /// </summary>
    Vector3 Jitter(float r) => new Vector3(_rng.NextSingle(), _rng.NextSingle(), _rng.NextSingle()) * r - new Vector3(r / 2);

    public void Update(float dt, bool animate)
    {
        if (!animate) return;
        // Spawns 12 rounds per second and carries the fraction over: dt = 0.25 gives three rounds,
        // each adding one mote plus one smoke puff per chimney.
        for (_due += dt * 12; _due >= 1; _due--)
        {
            // Petals and leaves fall from the trees, snow and pollen anywhere.
            bool fromTree = _season is Season.Spring or Season.Autumn && _landmarks.Length > 0;
            // Spring and autumn motes start near a random landmark when there is one; others
            // spread ±30 around (0,12,0). Summer motes drift upward, the rest fall, and the colour
            // is chosen by season order.
            _motes.Add(new((fromTree ? _landmarks[_rng.Next(_landmarks.Length)] : new Vector3(0, 12, 0)) + Jitter(fromTree ? 5 : 60),
                new Vector3(0.5f, _season == Season.Summer ? 0.1f : -1.2f, 0.2f) + Jitter(0.6f), 8, 0.14f, new[] { Color.Pink, Color.Beige, Color.Orange, Color.White }[(int)_season]));
            foreach (var c in _chimneys) _motes.Add(new(c + Jitter(0.4f), new Vector3(0.3f, 1.2f, 0) + Jitter(0.3f), 4, 0.5f, new(190, 190, 195, 110)));
        }
        // Iterating backwards means RemoveAt does not skip the particle that follows.
        for (int i = _motes.Count - 1; i >= 0; i--)
        {
            var m = _motes[i];
            if (m.Age + dt >= m.Life) _motes.RemoveAt(i);
            else _motes[i] = m with { Pos = m.Pos + m.Vel * dt, Age = m.Age + dt };
        }
    }

    public void Puff(Vector3 pos, Vector3 outward)
    {
        // 24 white motes move outward from the hit face and last 0.8 s.
        for (int i = 0; i < 24; i++) _motes.Add(new(pos, outward * 1.5f + Jitter(2), 0.8f, 0.12f, Color.RayWhite));
    }

    public void Burst()
    {
        // 120 confetti pieces near the origin are thrown upward, cycling through four colours.
        for (int i = 0; i < 120; i++) _motes.Add(new(Jitter(1), new Vector3(0, 4, 0) + Jitter(9), 2.5f, 0.14f, new[] { Color.Red, Color.Gold, Color.SkyBlue, Color.Lime }[i % 4]));
    }

    public void Draw(Vector3 right, Vector3 up, Vector3 camPos, float alpha)
    {
        Rlgl.Begin(DrawMode.Quads);
        foreach (var m in _motes.Where(m => Vector3.DistanceSquared(m.Pos, camPos) > 1))   // none on the lens
        {
            // Opacity falls from full to zero over the last 0.5 s of life, scaled by the caller's
            // alpha and the particle's own alpha.
            Rlgl.Color4ub(m.Colour.R, m.Colour.G, m.Colour.B, (byte)(alpha * MathF.Min(1, (m.Life - m.Age) * 2) * m.Colour.A));
            Vector3 r = right * m.Size, u = up * m.Size;
            // The corners are built from the camera's right and up vectors, so each square faces
            // the viewer.
            foreach (var c in (ReadOnlySpan<Vector3>)[m.Pos - r - u, m.Pos + r - u, m.Pos + r + u, m.Pos - r + u]) Rlgl.Vertex3f(c.X, c.Y, c.Z);
        }
        Rlgl.End();
    }
}
