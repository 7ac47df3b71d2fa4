using System.Text.Json;
using EvraNix.FileSystem;
using EvraNix.StationManagement;

namespace EvraNix.RocketWelder.StationManagement.OnSite;

/// <summary>
/// A snapshot as it lives on disk — a plain folder:
///
///     &lt;station&gt;/
///         eventstore/&lt;one&gt;.tar.gz    the event store backup
///         repositories/              the repositories
///         calibration/               the camera calibrations
///         plugins/                   the plugins
///         appsettings.runtime.json   the runtime settings
///         programs.json              the open programs (optional)
///         snapshot.json              written when the snapshot finished — its presence marks a snapshot as complete
/// </summary>
public sealed record Rw2Snapshot(AbsolutePath Root)
{
    /// <summary>
    /// The names below are relative to <see cref="Root"/>.
    /// </summary>
    public AbsolutePath Repositories => Root + RepositoriesDir;
    public const string EventStoreDir = "eventstore";
    public const string RepositoriesDir = "repositories";
    public const string CalibrationDir = "calibration";
    public const string PluginsDir = "plugins";
    public const string RuntimeSettingsFile = "appsettings.runtime.json";
    public const string InfoFile = "snapshot.json";
    public const string ProgramsFile = "programs.json";

    public AbsolutePath Calibration => Root + CalibrationDir;
    public AbsolutePath Plugins => Root + PluginsDir;
    public AbsolutePath RuntimeSettings => Root + RuntimeSettingsFile;

    /// <summary>
    /// The snapshot's one event store backup: the single <c>.tar.gz</c> file in <c>eventstore/</c>.
    /// Throws when there is not exactly one.
    /// </summary>
    public AbsolutePath EventStoreArchive
    {
        get
        {
            var dir = Root + EventStoreDir;
            // A missing eventstore folder counts as zero archives, so it fails with the same
            // message as an empty folder instead of a directory-not-found error.
            var archives = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.tar.gz") : [];
            if (archives.Length != 1)
                throw new InvalidOperationException($"snapshot '{Root}' must hold exactly one event store backup in {EventStoreDir}/, it holds {archives.Length}");
            return new AbsolutePath(archives[0]);
        }
    }

    /// <summary>
    /// The open programs. <c>null</c> (and not an empty list) when the snapshot has no
    /// <c>programs.json</c> — that's not the same as "none were open".
    /// </summary>
    public IReadOnlyList<ProgramOpening>? Programs
    {
        get
        {
            // Each access reads the disk again, so a file added after opening is seen.
            var file = Root + ProgramsFile;
            // A missing file gives null, which callers must keep apart from an empty list.
            if (!File.Exists(file)) return null;
            return JsonSerializer.Deserialize<List<ProgramOpening>>(File.ReadAllText(file));
        }
    }

    /// <summary>When the snapshot finished — <c>null</c> while it doesn't.</summary>
    public DateTimeOffset? TakenAt
    {
        get
        {
            var file = Root + InfoFile;
            return File.Exists(file)
                ? JsonSerializer.Deserialize<SnapshotInfo>(File.ReadAllText(file))!.TakenAt
                : null;
        }
    }

    /// <summary>
    /// Opens a snapshot folder and checks it is complete — a folder without <c>snapshot.json</c>
    /// did not finish, and restoring from it must not happen.
    /// </summary>
    public static Rw2Snapshot Open(AbsolutePath root)
    {
        var snapshot = new Rw2Snapshot(root);
        var missing = new List<string>();
        // Completeness hinges on snapshot.json existing; reading TakenAt also parses that file, so
        // a present but unreadable file throws here.
        if (snapshot.TakenAt is null) missing.Add(InfoFile + " (the snapshot did not finish)");
        foreach (var name in new[] { RepositoriesDir, CalibrationDir, PluginsDir })
            if (!Directory.Exists(root + name)) missing.Add(name + "/");
        if (!File.Exists(snapshot.RuntimeSettings)) missing.Add(RuntimeSettingsFile);
        if (missing.Count > 0)
            throw new InvalidOperationException($"'{root}' is not a usable rw2 snapshot — missing: {string.Join(", ", missing)}");
        // This runs only after the missing-items check, so an incomplete folder reports every
        // missing item together before the archive count is looked at.
        _ = snapshot.EventStoreArchive;   // says aloud when there is not exactly one archive
        return snapshot;
    }

    /// <summary>
    /// Shape of snapshot.json; only TakenAt is read here.
    /// </summary>
    internal sealed record SnapshotInfo(string Station, DateTimeOffset TakenAt, string EventStoreArchive);
}
