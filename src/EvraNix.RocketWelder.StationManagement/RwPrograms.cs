using System.Net.Http.Json;
using System.Text.Json.Serialization;
using EvraNix.StationManagement;
using RocketWelder.SDK.Http;
using RocketWelder.SDK.Http.Programs;
using RocketWelder.SDK.Http.Repositories;

#pragma warning disable SDK0004

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// What rw2 does with a program: ask whether it opens, author, compile.
/// </summary>
/// <remarks>
/// rw2 projects a repository onto a read model after the write commits, so a
/// program that has just been created cannot be authored until it shows up in the
/// list — <see cref="EnsureRepository"/> and <see cref="Ensure"/> wait because
/// without that the very next call finds nothing.
///
/// Both ask first and create only what is not there.
/// </remarks>
public sealed class RwPrograms(RocketWelder rw)
{
    /// <summary>
    /// Comfortably longer than one projection poll. A commit that the reader has
    /// not seen yet is the normal case, not a failure.
    /// </summary>
    private static readonly TimeSpan Projection = TimeSpan.FromSeconds(30);

    /// <summary>
    /// At 100 ms the 30 s Projection budget allows about 300 list calls.
    /// </summary>
    private static readonly TimeSpan ProjectionPoll = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Every program on the camera.
    /// </summary>
    public Task<IReadOnlyList<ProgramInfo>> All() => rw.Api.Programs.ListAsync();

    /// <summary>
    /// Every installed program, whether it opens or not. Each one is asked over
    /// this camera's own address.
    /// </summary>
    internal static async Task<IReadOnlyList<ProgramOpening>> OpenAll(HttpClient http, IRocketWelderClient api)
    {
        // Programs are asked one after another, and because Open turns a missing answer into a
        // refusal, one silent program does not stop the rest.
        var opened = new List<ProgramOpening>();
        foreach (var program in await api.Programs.ListAsync())
            opened.Add(await Open(http, program));
        return opened;
    }

    /// <summary>
    /// Whether one program opens, judged by pulling its tree from this camera's own
    /// address.
    /// </summary>
    /// <remarks>
    /// A program rw2 does not know is reported as not opening, with the reason.
    /// </remarks>
    public async Task<ProgramOpening> OpensHere(string name)
    {
        var program = await Find(name);
        // A missing program has no Id, so the opening is reported with a null Id.
        if (program is null)
            return new ProgramOpening(null, name, $"rw2 knows no program '{name}'");

        return await Open(rw.Http, program);
    }

    /// <summary>
    /// Whether one program opens, asked over this camera's own address. Used by both
    /// <see cref="OpensHere"/> and <see cref="OpenAll"/>.
    /// </summary>
    /// <remarks>
    /// A refused tree gives rw2's refusal; no answer at all gives the error that
    /// stood in for it.
    /// </remarks>
    internal static async Task<ProgramOpening> Open(HttpClient http, ProgramInfo program)
    {
        try
        {
            // Any non-success status counts as a refusal, and its text comes from
            // RwDevices.Refusal.
            var tree = await http.GetAsync($"/api/programs/{program.Id}/tree");
            return new ProgramOpening(program.Id, program.Name,
                tree.IsSuccessStatusCode ? null : await RwDevices.Refusal(tree));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Only these two exception types become a refusal; any other exception reaches the
            // caller.
            return new ProgramOpening(program.Id, program.Name, $"no answer: {e.GetType().Name}: {e.Message}");
        }
    }

    private async Task<ProgramInfo?> Find(string name) =>
        (await rw.Api.Programs.ListAsync()).FirstOrDefault(p => p.Name == name);

    /// <summary>The repository with this name — created if the camera has none.</summary>
    public async Task<Guid> EnsureRepository(string name)
    {
        // A create that timed out is still an answer, so look before creating.
        if ((await rw.Api.Repositories.ListAsync()).FirstOrDefault(r => r.Name == name) is { } existing)
        {
            Log.Step($"repository '{name}' already there: {existing.Id}");
            return existing.Id;
        }

        var id = await rw.Api.Repositories.CreateAsync(name);
        Log.Step($"repository '{name}' created: {id}");

        // The wait matches on the new id rather than the name, so an older repository with the
        // same name cannot satisfy it.
        await Wait.Until(
            $"repository '{name}' ({id}) listed by rw2",
            Projection,
            async () => (await rw.Api.Repositories.ListAsync()).Any(r => r.Id == id)
                ? null : "not listed yet",
            ProjectionPoll);

        return id;
    }

    /// <summary>
    /// Creates the program and authors it, before compiling — in the Designer's
    /// order, because the program does not exist until its first step lands and
    /// compiling an empty one fails.
    /// </summary>
    public async Task<Guid> Ensure(string repository, string program, Action<ProgramBuilder> author)
    {
        // The repository is ensured even when the program already exists.
        var repo = await EnsureRepository(repository);

        // An existing program is returned as it stands: author is never called and nothing is
        // compiled again.
        if (await Find(program) is { } existing)
        {
            Log.Step($"program '{program}' already there: {existing.Id}");
            return existing.Id;
        }

        var id = await rw.Api.Repositories.CreateProgramAsync(repo, program);

        // Authoring before the program is listed would find nothing, so this wait has to come
        // first.
        await Wait.Until(
            $"program '{program}' ({id}) listed by rw2",
            Projection,
            async () => (await rw.Api.Programs.ListAsync()).Any(p => p.Id == id) ? null : "not listed yet",
            ProjectionPoll);

        var steps = new ProgramBuilder();
        author(steps);
        // Steps are written before the compile because compiling an empty program fails.
        await ProgramAuthoring.Write(rw.Api.Programs, id, steps);

        Log.Step($"program '{program}' authored: {steps.Steps.Count} step(s)");
        // The whole repository is compiled, and a failure throws after the program is already
        // created and authored, so a later Ensure returns it without compiling.
        await Compile(repo);
        return id;
    }

    /// <summary>
    /// Starts a run of the program, and hands it back once the station's history holds a
    /// <c>ProgramExecutionStarted</c> that was not there before.
    /// </summary>
    public async Task<RunHandle> Run(string programName)
    {
        var program = await Find(programName)
                      ?? throw new InvalidOperationException($"rw2 knows no program '{programName}', so it cannot run it");
        // Runs started earlier are recorded first, so that only a ProgramExecutionStarted arriving
        // after StartAsync counts as this run.
        var before = await rw.Stream.StartedRuns(program.Id);
        await rw.Api.Programs.StartAsync(program.Id);

        // Guid.Empty marks that no new run has been seen, which is also what FirstOrDefault yields
        // when every run was already there.
        var run = Guid.Empty;
        await Wait.Until(
            $"a run of '{programName}' started",
            Projection,
            async () => (run = (await rw.Stream.StartedRuns(program.Id)).FirstOrDefault(r => !before.Contains(r))) == Guid.Empty
                ? "no new ProgramExecutionStarted yet" : null,
            ProjectionPoll);

        Log.Step($"program '{programName}' running: run {run}");
        return new RunHandle(rw, program.Id, programName, run);
    }

    /// <summary>Compiles everything in the repository. Throws when it does not.</summary>
    public async Task<CompileResult> Compile(Guid repository)
    {
        var result = await rw.Api.Programs.CompileAsync(repository);
        if (!result.Success)
            throw new InvalidOperationException($"rw2 could not compile repository {repository}: {result.Error}");

        Log.Step($"repository {repository} compiled — {result.Programs.Count} program(s)");
        return result;
    }
}

/// <summary>
/// Whether one program opens, asked over this camera's own address, and why not
/// when it does not.
/// </summary>
public sealed record ProgramOpening(Guid? Id, string Name, string? Refusal)
{
    /// <summary>True when rw2 had nothing to say against the program.</summary>
    [JsonIgnore]
    public bool Opens => Refusal is null;

    /// <summary>
    /// The program's name, followed by whether it opens and, when not, why.
    /// </summary>
    public override string ToString() =>
        Opens ? $"{Name}: opens" : $"{Name}: does not open — {Refusal}";
}

/// <summary>
/// A run of a program on the camera.
/// </summary>
/// <remarks>
/// <b>Reading the outcome.</b> A run's error text is the rw2's own words, not a
/// stable contract; assert with <see cref="ShouldFinishWithin"/>/<see cref="ShouldFailWithin"/>.
/// </remarks>
public sealed class RunHandle(RocketWelder rw, Guid programId, string programName, Guid runId)
{
    /// <summary>The program being run.</summary>
    public Guid ProgramId => programId;

    /// <summary>The run.</summary>
    public Guid RunId => runId;

    /// <summary>
    /// The run finished on its own inside the budget.
    /// </summary>
    public async Task ShouldFinishWithin(TimeSpan budget)
    {
        var outcome = await Settled(budget);
        if (outcome.Type != ProgramExecutionStream.Finished)
            throw new InvalidOperationException(
                $"program '{programName}' should have finished within {budget.TotalSeconds:0.#} s, but {outcome}");
    }

    /// <summary>
    /// The run failed inside the budget, and the rw2 said why in words that contain
    /// <paramref name="saying"/>.
    /// </summary>
    public async Task ShouldFailWithin(TimeSpan budget, string saying)
    {
        var outcome = await Settled(budget);
        if (outcome.Type != ProgramExecutionStream.Failed)
            throw new InvalidOperationException(
                $"program '{programName}' should have failed within {budget.TotalSeconds:0.#} s, but {outcome}");

        // The match is a case-insensitive substring of rw2's own wording, so only a stable
        // fragment should be passed.
        if (!outcome.Error.Contains(saying, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"program '{programName}' failed, but saying '{outcome.Error}' — expected it to say '{saying}'");
    }

    /// <summary>Stops the program.</summary>
    public Task Stop() => rw.Api.Programs.CancelAsync(programId);

    private async Task<RunOutcome> Settled(TimeSpan budget)
    {
        // A null outcome from the stream means the run is still going, and the 200 ms poll keeps
        // asking until the budget runs out.
        RunOutcome? outcome = null;
        await Wait.Until(
            $"run {runId} of '{programName}' settled",
            budget,
            async () => (outcome = await rw.Stream.Outcome(programId, runId)) is null
                ? "still running" : null,
            TimeSpan.FromMilliseconds(200));
        return outcome!;
    }
}
