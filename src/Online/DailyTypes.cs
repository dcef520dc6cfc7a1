/*
 * Immutable records for a daily leaderboard, its ranked entries and a submission reply.
 */
using System.Collections.Generic;

namespace TwistedCube.Online;

public sealed record DailyEntry(int Rank, string Name, float Time, int Moves);

public sealed record DailyBoard(string Day, int Total, List<DailyEntry> Top, DailyEntry Me);

public sealed record SubmitReply(int Rank, int Total);
