// A stand-in for the game server, which is not here: its HTTP API in memory, on the address it is given.
using System.Net;
using System.Text.Json;

namespace TwistedCube.Stubs;

public static class GameServer
{
    sealed class Racer(string name, int rating)
    {
        public string Name = name;
        public int Progress, Moves, Rating = rating, Change;
        public float Time;
        public bool Finished;
    }

    sealed record Race(string Id, string Code, string Scramble, List<Racer> Racers)
    {
        public DateTime Start;
        public string Winner = "";
    }

    static readonly Dictionary<string, (float Time, int Moves, int Order)> Daily = new();
    static readonly List<Race> Races = new();
    static readonly Dictionary<string, int> Ratings = new();

    public static void Main(string[] args)
    {
        Start(args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener { Prefixes = { prefix } };
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var c = await listener.GetContextAsync();
                try
                {
                    var body = c.Request.HasEntityBody ? JsonDocument.Parse(c.Request.InputStream).RootElement : default;
                    lock (Races) JsonSerializer.Serialize(c.Response.OutputStream, Route(c.Request.Url!.AbsolutePath.Trim('/').Split('/'),
                        c.Request.Headers["X-Player"]!, body), new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true });
                }
                catch (Exception) { c.Response.StatusCode = 404; }   // an unknown race or path
                c.Response.Close();
            }
        });
        return listener;
    }

    static object Route(string[] path, string player, JsonElement body)
    {
        int Int(string name) => body.GetProperty(name).GetInt32();
        if (path is ["daily"] && body.ValueKind != JsonValueKind.Undefined)
        {
            var sent = (body.GetProperty("time").GetSingle(), Int("moves"), Daily.Count);
            if (!Daily.TryGetValue(player, out var best) || sent.CompareTo(best) < 0) Daily[player] = sent;
        }
        var ranked = Daily.OrderBy(e => e.Value).Select((e, i) => new { Rank = i + 1, Name = e.Key, e.Value.Time, e.Value.Moves }).ToList();
        var me = ranked.Find(e => e.Name == player);
        if (path is ["daily"]) return new { Total = ranked.Count, Top = ranked.Take(10), Me = me, me?.Rank };
        var race = path is [_, "join"] ? new Race(Guid.NewGuid().ToString("N"), Random.Shared.Next(100000, 999999).ToString(),
                string.Join(' ', Enumerable.Range(0, 20).Select(i => "UDLRFB"[(i * 2 + Random.Shared.Next(2)) % 6] + new[] { "", "'", "2" }[Random.Shared.Next(3)])), [])
            : Races.Find(r => path is [_, "join", var code] ? r.Code == code && r.Racers.Count == 1 : r.Id == path[1])!;
        if (path is [_, "join", ..])
        {
            race.Racers.Add(new(player, Ratings.GetValueOrDefault(player, 1000)));
            if (race.Racers.Count == 1) Races.Add(race);
            race.Start = DateTime.UtcNow.AddSeconds(1.5);   // the countdown
            return race;
        }
        var you = race.Racers.Find(x => x.Name == player)!;
        var other = race.Racers.Find(x => x != you);
        if (path is [.., "progress"]) (you.Progress, you.Moves) = (Int("progress"), Int("moves"));
        if (path is [.., "finish"] && !you.Finished)
        {
            (you.Finished, you.Progress, you.Time) = (true, 100, (float)(DateTime.UtcNow - race.Start).TotalSeconds);
            you.Moves = body.GetProperty("replay").GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            if (other?.Finished == true)   // the faster wins; ratings move by Elo with K = 32
            {
                var (win, lose) = you.Time < other.Time ? (you, other) : (other, you);
                lose.Change = -(win.Change = (int)Math.Round(32 / (1 + Math.Pow(10, (win.Rating - lose.Rating) / 400.0))));
                (Ratings[win.Name], Ratings[lose.Name], race.Winner) = (win.Rating + win.Change, lose.Rating + lose.Change, win.Name);
            }
        }
        return new
        {
            race.Id, race.Code, race.Scramble, race.Winner, RatingChange = you.Change, You = you, Opponent = other,
            Status = race.Winner != "" ? "finished" : other == null ? "waiting" : "racing",
            StartsInMs = (int)Math.Max(0, (race.Start - DateTime.UtcNow).TotalMilliseconds),
        };
    }
}
