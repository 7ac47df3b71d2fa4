/*
 * Unit tests for Station's on-site decision helpers, imported statically, and for the Rw2Snapshot
 * layout, plugin manifest reconciliation and run outcome text. The file-system tests write into
 * their own subfolders of one temp directory created for the class.
 */
using EvraNix.FileSystem;
using EvraNix.RocketWelder.StationManagement.OnSite;
using static EvraNix.RocketWelder.StationManagement.OnSite.Station;

namespace EvraNix.RocketWelder.StationManagement.Tests;

public class OnSiteRulesTests
{
    /// <summary>
    /// Created once for the class; these tests never delete it.
    /// </summary>
    static readonly AbsolutePath Dir = new(Directory.CreateTempSubdirectory("rw2-rules").FullName);

    /// <summary>
    /// A bay1 claim holding the given devices and an empty program list.
    /// </summary>
    static ClaimRecord Claim(params ClaimedDevice[] devices) => new("bay1", DateTimeOffset.Now, devices, []);

    /// <summary>
    /// A roster entry whose id doubles as its name, of type "T".
    /// </summary>
    static RwDevice Now(string id, string status) => new(id, id, "T", status, null);

    /// <summary>
    /// Holding with the station not serving is AlreadyHeld. Holding while it serves is
    /// ReleaseUnfinished. Neither gives UnknownState. Only no claim on a serving station proceeds.
    /// </summary>
    [Theory]
    [InlineData(true, false, ClaimDecision.AlreadyHeld)]
    [InlineData(true, true, ClaimDecision.ReleaseUnfinished)]
    [InlineData(false, false, ClaimDecision.UnknownState)]
    [InlineData(false, true, ClaimDecision.Proceed)]
    internal void A_claim_proceeds_only_on_a_serving_station_this_machine_holds_no_claim_on(bool holds, bool serving, ClaimDecision expected) =>
        Assert.Equal(expected, Decide(holds, serving));

    [Fact]
    public void Programs_come_from_the_station_while_it_serves_else_from_a_claim_that_lists_some()
    {
        var remembered = Claim() with { Programs = [new ProgramOpening(Guid.NewGuid(), "weld", null)] };
        // While the station serves it is the source even with no claim. Otherwise the claim is the
        // source only if it lists programs, so an empty list gives Nowhere.
        Assert.Equal(ProgramsFrom.Station, ProgramsSource(true, null));
        Assert.Equal(ProgramsFrom.Claim, ProgramsSource(false, remembered));
        Assert.Equal(ProgramsFrom.Nowhere, ProgramsSource(false, Claim()));
    }

    [Fact]
    public void The_read_model_lags_while_a_claimed_device_is_unlisted_or_a_connected_one_is_not_again()
    {
        var claim = Claim(new("r", "robot", "IRobot", "Connected"), new("t", "track", "ITrack", "Disconnected"),
            new("c", "cam", "ICamera", "Connected"));
        // The robot went from Connected to Disconnected and the track is missing, so both are
        // reported. The camera claimed Connected is not mentioned, so cameras are left to
        // CamerasLag.
        Assert.Equal("robot Disconnected, track not listed yet", ReadModelLag(claim, [Now("r", "Disconnected"), Now("c", "Disconnected")]));
        Assert.Null(ReadModelLag(claim, [Now("r", "Connected"), Now("t", "Disconnected"), Now("c", "Disconnected")]));
    }

    [Fact]
    public void Cameras_lag_while_one_connected_at_the_claim_is_not_connected_or_not_listed()
    {
        var claim = Claim(new("c1", "left", "ICamera", "Connected"), new("c2", "right", "ICamera", "Connected"),
            new("c3", "spare", "ICamera", "Disconnected"));
        // A device claimed Disconnected, spare, never counts. Each one claimed Connected must be
        // listed as Connected.
        Assert.Equal("left Disconnected, right not listed", CamerasLag(claim, [Now("c1", "Disconnected")]));
        Assert.Null(CamerasLag(claim, [Now("c1", "Connected"), Now("c2", "Connected")]));
    }

    [Fact]
    public void The_archive_is_the_last_one_the_backup_reported_and_without_a_report_there_is_none()
    {
        // The last completion line wins, and other lines in between are ignored.
        Assert.Equal("backup-2.tar.gz", BackupArchiveNamed(
            "Backup completed successfully: backup-1.tar.gz\nerror: disk\nBackup completed successfully: backup-2.tar.gz"));
        // With no completion line it throws, quoting the tool's output.
        var e = Assert.Throws<InvalidOperationException>(() => BackupArchiveNamed("tar: no space left"));
        Assert.Contains("tar: no space left", e.Message);
    }

    [Fact]
    public void Recorded_programs_are_written_and_no_list_removes_an_older_one()
    {
        var snapshot = new Rw2Snapshot(Dir + "record");
        Directory.CreateDirectory(snapshot.Root);
        // Returns true once the list is written. An opening with a null id carries the reason it
        // does not open.
        Assert.True(RecordPrograms(snapshot, [new ProgramOpening(null, "weld", "no tree")]));
        Assert.Equal("weld: does not open — no tree", Assert.Single(snapshot.Programs!).ToString());
        // A null list returns false and removes the earlier record, so Programs reads null.
        Assert.False(RecordPrograms(snapshot, null));
        Assert.Null(snapshot.Programs);
    }

    [Theory]
    [InlineData("{}", "no Plugins array")]
    [InlineData("""{"Plugins":[{"Version":"1.0"}]}""", "has no Id")]
    [InlineData("""{"Plugins":[{"Id":"Weld"}]}""", "has no Version")]
    public void A_manifest_without_its_plugins_ids_or_versions_is_refused(string json, string saying) =>
        Assert.Contains(saying, Assert.Throws<InvalidOperationException>(() => PluginManifest.FromRuntimeSettings(json)).Message);

    [Fact]
    public void Manifest_and_plugins_on_disk_are_reconciled_both_ways()
    {
        var plugins = Dir + "plugins";
        // Weld is on disk as Id/Version/Id.dll. Stray is a folder the manifest does not name.
        Directory.CreateDirectory(plugins + "Weld/1.0");
        File.WriteAllText(plugins + "Weld/1.0/Weld.dll", "x");
        Directory.CreateDirectory(plugins + "Stray");
        // Round-trips the manifest through the runtime settings JSON it is read from.
        var manifest = PluginManifest.FromRuntimeSettings(PluginManifest.RuntimeSettings([new("Weld", "1.0"), new("Seam", "2.0")]));

        Assert.Equal([new PluginEntry("Weld", "1.0"), new PluginEntry("Seam", "2.0")], manifest);
        // Checked both ways: manifest entries without a dll, then folders on disk without an
        // entry.
        Assert.Equal(["Seam 2.0 is in the manifest, but Seam/2.0/Seam.dll is not on disk", "Stray is on disk, but not in the manifest"],
            PluginManifest.Mismatches(manifest, plugins));
    }

    /// <summary>
    /// Lays out a snapshot: four folders, the runtime settings, the given number of archives, and
    /// snapshot.json only when finished. Its EventStoreArchive names backup-0.
    /// </summary>
    static AbsolutePath Snapshot(string name, int archives, bool finished = true)
    {
        var root = Dir + name;
        foreach (var dir in new[] { "repositories", "calibration", "plugins", "eventstore" }) Directory.CreateDirectory(root + dir);
        File.WriteAllText(root + "appsettings.runtime.json", "{}");
        for (var i = 0; i < archives; i++) File.WriteAllText(root + $"eventstore/backup-{i}.tar.gz", "x");
        if (finished) File.WriteAllText(root + "snapshot.json", """{"Station":"bay1","TakenAt":"2026-12-01T10:00:00+00:00","EventStoreArchive":"backup-0.tar.gz"}""");
        return root;
    }

    [Fact]
    public void A_snapshot_opens_only_when_it_finished_is_complete_and_holds_one_archive()
    {
        // Open resolves EventStoreArchive to the archive's full path.
        Assert.EndsWith("backup-0.tar.gz", Rw2Snapshot.Open(Snapshot("complete", 1)).EventStoreArchive);

        var unfinished = Snapshot("unfinished", 1, finished: false);
        // With plugins removed as well, both missing parts are listed, the absent snapshot.json
        // first.
        Directory.Delete(unfinished + "plugins");
        Assert.Contains("missing: snapshot.json (the snapshot did not finish), plugins/",
            Assert.Throws<InvalidOperationException>(() => Rw2Snapshot.Open(unfinished)).Message);

        // Two archives are refused even though snapshot.json names one of them.
        Assert.Contains("exactly one event store backup in eventstore/, it holds 2",
            Assert.Throws<InvalidOperationException>(() => Rw2Snapshot.Open(Snapshot("two", 2))).Message);
    }

    [Fact]
    public void A_run_outcome_says_the_error_only_when_the_run_failed()
    {
        // Only the failed status shows the error text. Any other status states how the run ended
        // and ignores the error.
        Assert.Equal("it failed: track stalled", new RunOutcome("ProgramExecutionFailed", "track stalled").ToString());
        Assert.Equal("it ended as ProgramExecutionFinished", new RunOutcome("ProgramExecutionFinished", "ignored").ToString());
    }
}
