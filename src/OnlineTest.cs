/*
 * Checks the game server end to end with two players who share a random suffix. Both submit a
 * daily result, then one starts a race that the other joins by its code. They report progress and
 * finish, with each check printed. Any exception stops the run with a failure.
 */
using TwistedCube.Online;

namespace TwistedCube;

/// <summary>`--online-selftest URL`: two players post daily results and race; each check printed.</summary>
public static class OnlineTest
{
    public static int Run(string url)
    {
        int failed = 0;
        void Check(string what, bool ok)
        {
            Console.WriteLine((ok ? "pass  " : "FAIL  ") + what);
            failed += ok ? 0 : 1;
        }
        // Ann1234 pairs with Bob1234, so one run's players never mix with another's.
        string ann = "Ann" + Random.Shared.Next(9999), bob = "Bob" + ann[3..];
        using OnlineClient a = new(url, ann), b = new(url, bob);
        try
        {
            var (first, second) = (a.Submit(42.5f, 60), b.Submit(39.5f, 55));
            var board = a.Daily();
            // Bob's 39.5 s must rank at or above Ann's, his total counts one more entry, Ann's own
            // row on the board sits below him, and the top list must be sorted by ascending time.
            Check("the daily board ranks by time", second.Rank <= first.Rank && second.Total == first.Total + 1 && board.Me.Rank > second.Rank
                && board.Top.Zip(board.Top.Skip(1)).All(p => p.First.Time <= p.Second.Time));
            var race = a.Join();
            Check("joining by code finds the race", b.Join(race.Code).Id == race.Id);
            var state = a.Race(race.Id);
            Check("both are in the race, with a scramble", state.Opponent?.Name == bob && state.Scramble.Length > 0);
            // Sleeps until the race starts, plus a 50 ms margin.
            Thread.Sleep(state.StartsInMs + 50);
            b.Progress(race.Id, new(60, 20));
            state = a.Progress(race.Id, new(40, 18));
            Check("progress reaches the opponent", state.Opponent.Progress == 60 && state.You.Progress == 40);
            // Bob finishes first, so he should win and Ann's rating should drop.
            b.Finish(race.Id, new("R U R' U' F2"));
            state = a.Finish(race.Id, new("L D L' D' B2 U"));
            Check("the faster wins, the loser's rating falls", state.Status == "finished" && state.Winner == bob && state.RatingChange < 0);
        }
        catch (Exception e)
        {
            // GetBaseException unwraps the AggregateException thrown by blocking calls. The
            // remaining checks are skipped.
            Console.WriteLine($"FAIL  the game server at {url}: {e.GetBaseException().Message}");
            return 1;
        }
        Console.WriteLine($"online selftest: {failed} failed");
        return failed == 0 ? 0 : 1;
    }
}
