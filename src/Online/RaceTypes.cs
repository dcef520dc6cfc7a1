/*
 * Immutable records for a two-racer race: join, progress and finish payloads plus a state
 * snapshot.
 */
namespace TwistedCube.Online;

public sealed record RaceJoinReply(string Id, string Code);

public sealed record RaceProgress(int Progress, int Moves);

public sealed record RaceFinish(string Replay);

/// <summary>
/// Finished, Dnf and Left are separate flags, and the record enforces no combination of them.
/// </summary>
public sealed record RacerView(string Name, string Tag, int Rating, int Progress, int Moves, bool Finished,
    float Time, bool Dnf, bool Left);

public sealed record RaceState(string Id, string Code, string Status, string Scramble, int StartsInMs,
    RacerView You, RacerView Opponent, string Winner, int RatingChange);
