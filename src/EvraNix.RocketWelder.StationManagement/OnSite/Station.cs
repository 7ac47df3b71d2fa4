using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvraNix.FileSystem;
using RocketWelder.SDK.Http;
using RocketWelder.SDK.Http.Pipelines;
using RocketWelder.SDK.Http.Programs;
using Log = EvraNix.StationManagement.Log;
using Wait = EvraNix.StationManagement.Wait;

namespace EvraNix.RocketWelder.StationManagement.OnSite;

/// <summary>A RocketWelder2 station.</summary>
/// <remarks>
/// A station is a computer running rw2 — it serves its control UI on :80 — with cameras attached,
/// and a program may be running on it.
/// <para>
/// The station is driven through rw2's own client (<see cref="RwPrograms"/>,
/// <see cref="RwDevices"/>). What rw2 does not expose over HTTP — its on-disk state — goes over SSH,
/// through the station's own backup script (<c>es-backup-full.sh</c>) and <c>docker stop/start</c>.
/// </para>
/// </remarks>
public sealed partial class Station
{
    /// <summary>Where a snapshot's working copy is created, unless the caller says otherwise.</summary>
    public static readonly AbsolutePath DefaultWorkRoot = new AbsolutePath("/mnt/d/tmp/rw2-station");

    /// <summary>Files and folders a snapshot does not copy.</summary>
    public static readonly IReadOnlyList<string> NeverCopied = ["bin/", "obj/"];

    /// <summary>
    /// Used for the claim, programs and snapshot-info files.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly Ssh _ssh;
    private readonly HttpClient _http;
    private readonly IRocketWelderClient _api;

    public const string AppContainer = "app";
    public const string AppData = "/var/docker/data/app";

    public const string BackupScript = "/var/docker/configuration/rocket-welder/es-backup-full.sh";
    public const string BackupsDir = "/var/docker/data/backups";

    public Station(string id, string sshTarget, AbsolutePath? workRoot = null)
    {
        Id = id;
        _ssh = new Ssh(sshTarget);
        // Everything after the first '@' is kept. With no '@', IndexOf gives -1, so the whole
        // target is the host: "ops@st3" gives "st3", and "st3" stays "st3".
        Host = sshTarget[(sshTarget.IndexOf('@') + 1)..];
        WorkDir = (workRoot ?? DefaultWorkRoot) + id;
        Http = new Uri($"http://{Host}/");
        // A request that outlives the 15-second timeout surfaces as TaskCanceledException, which
        // IsServing treats as not serving.
        _http = new HttpClient { BaseAddress = Http, Timeout = TimeSpan.FromSeconds(15) };
        _api = new RocketWelderClient(_http);
    }

    public string Id { get; }
    /// <summary>The host name (or address) of the station, without the ssh user.</summary>
    public string Host { get; }
    public Uri Http { get; }

    /// <summary>The station's own snapshot and claim record live here.</summary>
    public AbsolutePath WorkDir { get; }

    public Rw2Snapshot SnapshotDir => new(WorkDir);
    string ClaimFile => WorkDir + ClaimRecord.FileName;

    /// <summary>
    /// The file is re-read on every access, so each use of Claimed sees the current file.
    /// </summary>
    public ClaimRecord? Claimed => File.Exists(ClaimFile)
        ? JsonSerializer.Deserialize<ClaimRecord>(File.ReadAllText(ClaimFile))
        : null;

    public async Task<bool> IsServing()
    {
        // Any non-success status counts as not serving, as do connection failures and timeouts.
        try { return (await _http.GetAsync("/")).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
    }

    public async Task<ClaimRecord> Claim()
    {
        var holds = Claimed is not null;
        var serving = await IsServing();

        // Only "no claim held and the station serves" falls through to Proceed.
        switch (Decide(holds, serving))
        {
            case ClaimDecision.AlreadyHeld:
                Log.Step($"{Id}: already claimed at {Claimed!.ClaimedAt:HH:mm:ss}");
                return Claimed!;

            case ClaimDecision.ReleaseUnfinished:
                throw new InvalidOperationException(
                    $"{Id}: a previous release did not finish — the station serves, but this machine still holds the claim " +
                    $"of {Claimed!.ClaimedAt:HH:mm:ss} (its pipelines may not be running again). Run --release first.");

            case ClaimDecision.UnknownState:
                throw new InvalidOperationException(
                    $"{Id}: {Http} is not serving and this machine holds no claim on it. Not claiming a station in an " +
                    "unknown state — look at it first.");
        }

        // A running program must not be killed, so we look first.
        await RefuseWhileExecuting();

        IReadOnlyList<RwDevice> devices = await RwDevices.List(_http);

        // What the station reports as Running, written down BEFORE it is stopped: this is the list
        // the release starts from. A station that cannot list its pipelines gives no list, and
        // "no list" must mean "the API failed", never "nothing was running".
        IReadOnlyList<PipelineInfo> running;
        // Any failure is caught here, not only HTTP ones. That way the claim is refused before the
        // claim file is written or docker stop is run.
        try { running = await _api.Pipelines.ListAsync(); }
        catch (Exception e)
        {
            throw new InvalidOperationException(
                $"{Id}: refusing to claim — the station cannot list its pipelines (GET /api/pipelines: {e.Message}), " +
                "so a release could not start them again. The station is untouched.", e);
        }
        // Only pipelines in the Running state are recorded. Release starts exactly these and no
        // others.
        var record = new ClaimRecord(
            Id,
            DateTimeOffset.Now,
            devices.Select(d => new ClaimedDevice(d.Id, d.Name, d.InterfaceType, d.Status)).ToList(),
            running.Where(p => p.State == PipelineState.Running)
                   .Select(p => new ClaimedPipeline(p.Id, p.Name)).ToList())
        {
            // Remembered HERE, while rw2 still answers: the station is about to stop serving.
            Programs = await RwPrograms.OpenAll(_http, _api),
        };

        // The claim file is written before rw2 is stopped. If the stop or the wait below fails,
        // this machine holds a claim on a station that still serves, and the next Claim answers
        // ReleaseUnfinished rather than claiming twice.
        Directory.CreateDirectory(WorkDir);
        File.WriteAllText(ClaimFile, JsonSerializer.Serialize(record, Indented));

        Log.Step($"{Id}: claiming — stopping rw2 on {Host}; running pipelines recorded: " +
                 (record.RunningPipelines.Count == 0 ? "none" : string.Join(", ", record.RunningPipelines.Select(p => p.Name))));

        // Stopping rw2 also releases every device it holds.
        await _ssh.RunOrThrow("stop the station's rw2", $"sudo -n docker stop {AppContainer}");
        // Stopping the container is not taken as proof. The station must stop answering HTTP
        // within 60 seconds.
        await Wait.Until($"{Id} no longer serving", TimeSpan.FromSeconds(60), async () =>
            await IsServing() ? "still answers HTTP" : null);

        return record;
    }

    /// <summary>
    /// Copies a station's state into <see cref="WorkDir"/> — enough to put rw2 back the way it was.
    /// </summary>
    public async Task<Rw2Snapshot> Snapshot()
    {
        var snapshot = SnapshotDir;
        // The info file is written last, so its presence is what marks a finished snapshot.
        // Deleting it first means a run that throws anywhere below leaves no info file.
        var info = WorkDir + Rw2Snapshot.InfoFile;
        // A snapshot either completes — this call returns — or there is no snapshot. A copy that
        // died halfway must not be mistaken for one taken from the station.
        if (File.Exists(info))
        {
            File.Delete(info);
        }

        Log.Step($"{Id}: backing up the station's event store");
        // The script reports, on stdout, what it did: "Backup completed successfully: backup-<ts>.tar.gz".
        // Say which archive was taken, rather than whichever backup sorts first or last.
        var archive = $"{BackupsDir}/{BackupArchiveNamed(await _ssh.RunOrThrow("back up the event store", $"sudo -n {BackupScript} 2>&1"))}";

        // The snapshot holds only the newest backup.
        var backupDir = WorkDir + Rw2Snapshot.EventStoreDir;
        // The old backup folder is removed first. Without this, archives from earlier snapshots
        // would pile up beside the new one.
        if (Directory.Exists(backupDir))
        {
            Directory.Delete(backupDir, recursive: true);
        }
        await _ssh.RsyncFrom("the event store backup", archive, backupDir);

        foreach (var folder in new[] { Rw2Snapshot.RepositoriesDir, Rw2Snapshot.CalibrationDir, Rw2Snapshot.PluginsDir })
        {
            Log.Step($"{Id}: copying {folder}/");
            // With delete: true, files gone from the station are removed from the copy too. bin/
            // and obj/ are excluded.
            await _ssh.RsyncFrom(folder, $"{AppData}/{folder}/", WorkDir + folder, NeverCopied, delete: true);
        }

        // The plugins named in the runtime settings rw2 booted with must match the plugins copied,
        // or there is no snapshot.
        var manifest = PluginManifest.FromRuntimeSettings(
            await _ssh.RunOrThrow("read the station's plugin manifest", $"sudo -n cat {AppData}/appsettings.runtime.json"));
        var mismatches = PluginManifest.Mismatches(manifest, snapshot.Plugins);
        if (mismatches.Count > 0)
        {
            // No delete here and none needed: info, the last step below, is what says a snapshot
            // completed, and this aborts before reaching it.
            throw new InvalidOperationException(
                $"{Id}: the snapshot's plugins and manifest disagree — rw2 would lose its devices silently:\n  " + string.Join("\n  ", mismatches));
        }
        // The runtime settings are written only after the manifest and the copied plugins agree.
        File.WriteAllText(snapshot.RuntimeSettings, PluginManifest.RuntimeSettings(manifest));

        // With no program list, RecordPrograms also deletes any programs.json left by an earlier
        // snapshot.
        if (!RecordPrograms(snapshot, await ProgramsOnStation()))
        {
            Log.Step($"{Id}: the station does not serve and this machine holds no claim listing its programs — programs.json not written");
        }

        // Written last. See the deletion at the top of this method.
        File.WriteAllText(info, JsonSerializer.Serialize(
            new Rw2Snapshot.SnapshotInfo(Id, DateTimeOffset.Now, Path.GetFileName(archive)), Indented));

        Log.Step($"{Id}: snapshot taken — {Path.GetFileName(archive)}, plugins " +
                 string.Join(", ", manifest.Select(m => $"{m.Id} {m.Version}")));
        return Rw2Snapshot.Open(WorkDir);
    }

    /// <summary>
    /// Gives a claimed station back: starts rw2, and brings the pipelines it had running back.
    /// </summary>
    public async Task Release(TimeSpan? cameraPatience = null)
    {
        Log.Step($"{Id}: releasing — starting rw2 on {Host}");
        // Starting the container is not taken as proof either. The station must answer HTTP 200
        // within 3 minutes.
        await _ssh.RunOrThrow("start the station's rw2", $"sudo -n docker start {AppContainer}");

        await Wait.Until($"{Id} serving", TimeSpan.FromMinutes(3),
            async () => await IsServing() ? null : "no HTTP 200 yet");

        // A station released with no claim on this machine is only started. No pipelines are
        // touched and no file is deleted.
        var claim = Claimed;
        if (claim is null)
        {
            Log.Step($"{Id}: serving; no claim recorded on this machine, so nothing else to bring back");
            return;
        }

        // Pipelines are started only once every claimed device is listed and every non-camera
        // device that was connected is connected again.
        await Wait.Until($"{Id} devices read model caught up", TimeSpan.FromMinutes(3),
            async () => ReadModelLag(claim, await RwDevices.List(_http)));

        foreach (var pipeline in claim.RunningPipelines)
        {
            await StartPipeline(pipeline);
        }

        // The same patience applies to the first wait and to the wait after the one restart.
        var patience = cameraPatience ?? TimeSpan.FromSeconds(30);
        try
        {
            await Wait.Until($"{Id} cameras connected", patience,
                async () => CamerasLag(claim, await RwDevices.List(_http)));
        }
        catch (TimeoutException e)
        {
            Log.Step($"{Id}: {e.Message} — restarting the pipelines once");
            foreach (var pipeline in claim.RunningPipelines)
            {
                // Each pipeline is stopped and seen out of Running before it is started again. A
                // pipeline that GetAsync returns as null counts as stopped.
                await _api.Pipelines.StopAsync(pipeline.Id);
                await Wait.Until($"pipeline '{pipeline.Name}' stopped", TimeSpan.FromSeconds(60), async () =>
                {
                    var p = await _api.Pipelines.GetAsync(pipeline.Id);
                    return p?.State == PipelineState.Running ? "still running" : null;
                });
                await StartPipeline(pipeline);
            }
            // This second wait is not caught. A timeout here ends Release with the claim file
            // still present.
            await Wait.Until($"{Id} cameras connected after one pipeline restart", patience,
                async () => CamerasLag(claim, await RwDevices.List(_http)));
        }

        // The claim is deleted only here, after every pipeline runs and every camera is connected
        // again. Any throw before this point leaves the claim in place, so a later Claim on the
        // now-serving station reports ReleaseUnfinished.
        File.Delete(ClaimFile);
        Log.Step($"{Id}: released — serving, {claim.RunningPipelines.Count} pipeline(s) running, cameras connected");
    }

    /// <summary>
    /// Every program on the station, by whose answer.
    /// </summary>
    /// <remarks>
    /// A station that serves is asked. A station that does not serve cannot be asked, so the programs
    /// its claim remembered are the list; with no claim listing any, there is no list (null), not
    /// "the station has none".
    /// </remarks>
    async Task<IReadOnlyList<ProgramOpening>?> ProgramsOnStation() => ProgramsSource(await IsServing(), Claimed) switch
    {
        ProgramsFrom.Station => await RwPrograms.OpenAll(_http, _api),
        ProgramsFrom.Claim => Claimed!.Programs,
        _ => null,
    };

    /// <summary>
    /// Records a snapshot's programs — or, with none to record, makes sure there is no file holding
    /// an old answer.
    /// </summary>
    /// <remarks>
    /// A <c>programs.json</c> written by an earlier snapshot of this working copy would otherwise
    /// describe a station that may since have lost or moved those programs.
    /// </remarks>
    /// <returns>false when nothing was recorded — the snapshot cannot name the programs rw2 has.</returns>
    internal static bool RecordPrograms(Rw2Snapshot snapshot, IReadOnlyList<ProgramOpening>? programs)
    {
        var file = snapshot.Root + Rw2Snapshot.ProgramsFile;
        if (programs is null)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            return false;
        }
        File.WriteAllText(file, JsonSerializer.Serialize(programs, Indented));
        return true;
    }

    /// <summary>Where a snapshot's program list comes from — the station, the claim, or nowhere.</summary>
    internal enum ProgramsFrom { Station, Claim, Nowhere }

    /// <summary>
    /// Serving wins even when a claim exists. A claim whose Programs is null or empty gives
    /// Nowhere.
    /// </summary>
    internal static ProgramsFrom ProgramsSource(bool serving, ClaimRecord? claim) =>
        // Serving is an ANSWER about the station; a claim is a MEMORY taken before it went dark.
        serving ? ProgramsFrom.Station
        : claim is { Programs.Count: > 0 } ? ProgramsFrom.Claim
        : ProgramsFrom.Nowhere;

    public async Task<StationStatus> Status() => new(
        Id,
        Claimed?.ClaimedAt,
        new Rw2Snapshot(WorkDir).TakenAt,
        await IsServing());

    /// <remarks>
    /// Measured against the live device list. A claimed device that is not listed yet is lag; a
    /// device that was connected and is not connected again is lag. Cameras are left to
    /// <see cref="CamerasLag"/>.
    /// </remarks>
    internal static string? ReadModelLag(ClaimRecord claim, IReadOnlyList<RwDevice> now)
    {
        // ToDictionary throws if the live list carries the same device Id twice.
        var listed = now.ToDictionary(d => d.Id);
        // For example, a non-camera device that was connected and now reports some other status
        // yields "<name> <status>". A camera, or a device that was not connected at the claim,
        // yields nothing.
        var lag = claim.Devices.Select(d => listed.TryGetValue(d.Id, out var n)
                ? d.IsCamera || !d.WasConnected || n.IsConnected
                    ? null
                    : $"{d.Name} {n.Status}"
                : $"{d.Name} not listed yet")
            .OfType<string>().ToList();
        return lag.Count == 0 ? null : string.Join(", ", lag);
    }

    /// <summary>
    /// The cameras that were connected at the claim and are not connected now.
    /// </summary>
    /// <remarks>
    /// A camera the live list no longer carries is lag too, reported as "not listed".
    /// </remarks>
    internal static string? CamerasLag(ClaimRecord claim, IReadOnlyList<RwDevice> now) => claim.Devices
        .Where(d => d.IsCamera && d.WasConnected)
        .Select(d => now.FirstOrDefault(n => n.Id == d.Id) is var n && n is not { IsConnected: true }
            ? $"{d.Name} {n?.Status ?? "not listed"}"
            : null)
        .OfType<string>().ToList() is { Count: > 0 } lag
        ? string.Join(", ", lag)
        : null;

    async Task StartPipeline(ClaimedPipeline pipeline)
    {
        // A pipeline already Running is not started a second time. A null answer is treated as not
        // running and is started.
        var running = await _api.Pipelines.GetAsync(pipeline.Id);
        if (running?.State != PipelineState.Running)
        {
            await _api.Pipelines.StartAsync(pipeline.Id);
        }

        // A pipeline that reads Failed is not waited out.
        await Wait.Until($"pipeline '{pipeline.Name}' running",
            TimeSpan.FromSeconds(90),
            async () =>
            {
                // A pipeline GetAsync returns as null reads as the enum's default state and keeps
                // the wait going. Failed throws at once instead of waiting out the 90 seconds.
                var state = (await _api.Pipelines.GetAsync(pipeline.Id))?.State ?? default;
                if (state == PipelineState.Failed)
                {
                    throw new PipelineFailed($"{Id}: pipeline '{pipeline.Name}' reads Failed after its start");
                }
                return state == PipelineState.Running
                    ? null
                    : state.ToString();
            });
    }

    async Task RefuseWhileExecuting()
    {
        var running = new List<string>();
        // Every program is checked, so the refusal names all executing programs, not just the
        // first.
        foreach (var program in await _api.Programs.ListAsync())
        {
            // A program the station has no status for is not running.
            ProgramExecutionState? state;
            // Only a 404 means "no status". Any other failure propagates and aborts the claim
            // before rw2 is stopped.
            try { state = (await _api.Programs.GetStatusAsync(program.Id))?.State; }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { state = null; }
            if (state == ProgramExecutionState.Executing)
            {
                running.Add(program.Name);
            }
        }
        if (running.Count > 0)
        {
            throw new InvalidOperationException(
                $"{Id}: refusing to stop the station — a program is running: {string.Join(", ", running)}");
        }
    }

    /// <summary>
    /// What a <see cref="Claim"/> does, given what this machine holds and what the station answers.
    /// </summary>
    /// <remarks>
    /// A claim held while the station serves is a release that did not finish — the one state a
    /// second claim must not be taken on.
    /// </remarks>
    internal static ClaimDecision Decide(bool holdsClaim, bool serving) => (holdsClaim, serving) switch
    {
        (true, false)  => ClaimDecision.AlreadyHeld,
        (true, true)   => ClaimDecision.ReleaseUnfinished,
        (false, false) => ClaimDecision.UnknownState,
        _              => ClaimDecision.Proceed,
    };

    internal enum ClaimDecision { Proceed, AlreadyHeld, ReleaseUnfinished, UnknownState }

    /// <summary>The one backup this run made, named out of its own transcript.</summary>
    /// <remarks>
    /// A glob over the backups directory matches every completed backup on the station; the script's
    /// own success line carries the name of the one this command made.
    /// </remarks>
    internal static string BackupArchiveNamed(string scriptOutput)
    {
        // The name captured contains no whitespace or slash, so it always stays a single file
        // inside BackupsDir. For example, "Backup completed successfully: backup-1.tar.gz" yields
        // "backup-1.tar.gz".
        var reported = BackupCompleted().Matches(scriptOutput);
        return reported is { Count: > 0 }
            // The LAST match: a failure said BEFORE a success does not taint the backup that came after it.
            ? reported[^1].Groups[1].Value
            : throw new InvalidOperationException(
                $"the station's backup did not report success, so no archive of THIS backup exists. It said:\n{scriptOutput}");
    }

    [GeneratedRegex(@"Backup completed successfully: (backup-[^\s/]+\.tar\.gz)")]
    private static partial Regex BackupCompleted();
}
