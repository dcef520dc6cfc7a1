/*
 * Calls the game server's HTTP API as one named player. The X-Player header identifies the player
 * on every request, and JSON uses the web defaults. Every call blocks on its task until the reply
 * arrives.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TwistedCube.Online;

/// <summary>The game server's HTTP API as one player: the daily board and races.</summary>
public sealed class OnlineClient(string baseUrl, string player) : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The trailing slash is normalized so relative paths such as "daily" are appended to the base
    /// path instead of replacing its last segment.
    /// </summary>
    readonly HttpClient _http = new() { BaseAddress = new(baseUrl.TrimEnd('/') + "/"), DefaultRequestHeaders = { { "X-Player", player } } };

    public DailyBoard Daily() => _http.GetFromJsonAsync<DailyBoard>("daily", Json).Result!;
    public SubmitReply Submit(float time, int moves) => Post<SubmitReply>("daily", new { Time = time, Moves = moves });
    /// <summary>
    /// A null code adds nothing to the path, which leaves "race/join/".
    /// </summary>
    public RaceJoinReply Join(string? code = null) => Post<RaceJoinReply>("race/join/" + code, new { });
    public RaceState Progress(string id, RaceProgress progress) => Post<RaceState>($"race/{id}/progress", progress);
    public RaceState Finish(string id, RaceFinish finish) => Post<RaceState>($"race/{id}/finish", finish);
    public RaceState Race(string id) => _http.GetFromJsonAsync<RaceState>("race/" + id, Json).Result!;

    T Post<T>(string path, object body)
    {
        using var reply = _http.PostAsJsonAsync(path, body, Json).Result;
        // A non-success status throws, and the blocking .Result wraps any failure in an
        // AggregateException.
        return reply.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>(Json).Result!;
    }

    public void Dispose() => _http.Dispose();
}
