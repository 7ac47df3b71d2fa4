using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EvraNix.StationManagement;
using EvraNix.StationManagement.KurrentDb;

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// The station's own event history, read straight from its EventStoreDB's
/// HTTP API.
///
/// The station writes the outcome of each program run —
/// <c>ProgramExecutionStarted</c> / <c>ProgramExecutionFinished</c> /
/// <c>ProgramExecutionFailed</c> — into <c>ProgramExecution-{programId}</c>.
/// Reading that history tells a fresh run from the leftovers of an older one.
/// </summary>
internal sealed class ProgramExecutionStream
{
    public const string Started = "ProgramExecutionStarted";
    public const string Finished = "ProgramExecutionFinished";
    public const string Failed = "ProgramExecutionFailed";

    const int Window = 50;

    readonly HttpClient _http;

    /// <remarks>
    /// Reads through the container's EndpointFor(...).Http. Basic auth rides the
    /// station store's own credentials, so the two readings cannot disagree about
    /// who may read them.
    /// </remarks>
    public ProgramExecutionStream(KurrentDb store)
    {
        var http = store.Container.EndpointFor(KurrentDb.Port, Consumer.Testing).Http;
        _http = new HttpClient { BaseAddress = http, Timeout = TimeSpan.FromSeconds(15) };

        // UserInfo is the percent-encoded "user:password" part of the connection string. It is
        // unescaped before Base64 so the header carries the literal credentials. With no user
        // info, no Authorization header is sent.
        var user = new Uri(store.ConnectionString(Consumer.Testing, "esdb")).UserInfo;
        if (user is { Length: > 0 })
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(Uri.UnescapeDataString(user))));
        // Ask for the atom+json representation of the stream's feed.
        _http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/vnd.eventstore.atom+json"));
    }

    /// <summary>Run ids of every <c>ProgramExecutionStarted</c> within the newest events.</summary>
    public async Task<IReadOnlyList<Guid>> StartedRuns(Guid programId)
    {
        var runs = new List<Guid>();
        foreach (var e in await Entries(programId))
        {
            if (Type(e) != Started) continue;
            using var body = Body(e);
            // A Started entry with no body, no RunId or an unparsable RunId gives Guid.Empty and
            // is left out of the list.
            var id = body is null ? Guid.Empty : RunIdOf(body.RootElement);
            if (id != Guid.Empty) runs.Add(id);
        }
        return runs;
    }

    /// <summary>
    /// The outcome recorded for <paramref name="runId"/>. Returns <c>null</c>
    /// only when no outcome for it is in the window <i>and</i> the window
    /// reaches back to its start. If that run is no longer inside the window,
    /// that is refused, never read as "no outcome".
    /// </summary>
    public async Task<RunOutcome?> Outcome(Guid programId, Guid runId)
    {
        var entries = await Entries(programId);
        // Entries come newest first, so the first Finished or Failed that matches is the latest
        // outcome recorded for this run.
        foreach (var e in entries)
        {
            var type = Type(e);
            if (type != Finished && type != Failed) continue;
            using var body = Body(e);
            if (body is null || RunIdOf(body.RootElement) != runId) continue;
            return new RunOutcome(type, Error(body.RootElement));
        }

        // With a full window of 50 entries and no Started for this run among them, the run's start
        // may have scrolled out, so a missing outcome proves nothing and is refused. With fewer
        // than 50 entries the whole stream is in view, so null truly means no outcome yet.
        if (entries.Count >= Window && !entries.Any(e => Type(e) == Started && RunIdIn(e) == runId))
            throw new DefinitiveFailure(
                $"run {runId} is not within the newest {Window} events of ProgramExecution-{programId}; " +
                "assert on a run while it is the newest, or the tap cannot see it.");

        return null;
    }

    async Task<IReadOnlyList<JsonElement>> Entries(Guid programId)
    {
        // Reads backward from the head: at most the newest 50 events, with each event's data
        // inlined so no second request per entry is needed.
        var path = $"/streams/ProgramExecution-{programId}/head/backward/{Window}?embed=body";
        var response = await _http.GetAsync(path);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return [];   // nothing recorded yet
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"the station's event store answered {(int)response.StatusCode} {response.StatusCode} for {path}: " +
                (await response.Content.ReadAsStringAsync()).Trim());
        var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // No `entries` means nothing there, the same as a 404.
        return document.RootElement.TryGetProperty("entries", out var entries)
            ? [.. entries.EnumerateArray()]
            : [];
    }

    /// <remarks>
    /// The event's type lives on the entry itself (<c>eventType</c>), not inside its
    /// body.
    /// </remarks>
    static string? Type(JsonElement entry) =>
        entry.TryGetProperty("eventType", out var t) ? t.GetString() : null;

    /// <summary>The entry's <i>unwrapped</i> body as a document the caller disposes.</summary>
    /// <remarks>
    /// <b>Null when the entry has no data at all</b>, so one entry without a body
    /// does not void the rest of the read.
    /// </remarks>
    static JsonDocument? Body(JsonElement entry) =>
        entry.TryGetProperty("data", out var d) && d.GetString() is string raw
            ? JsonDocument.Parse(raw)
            : null;

    static Guid RunIdIn(JsonElement entry)
    {
        using var body = Body(entry);
        return body is null ? Guid.Empty : RunIdOf(body.RootElement);
    }

    /// <summary>
    /// ToString rather than GetString, so a RunId that is not a JSON string is still tried;
    /// anything that does not parse as a Guid gives Guid.Empty.
    /// </summary>
    static Guid RunIdOf(JsonElement body) =>
        body.TryGetProperty("RunId", out var r) && Guid.TryParse(r.ToString(), out var id)
            ? id
            : Guid.Empty;

    static string Error(JsonElement body) =>
        body.TryGetProperty("Error", out var e) ? e.GetString() ?? "" : "";
}
