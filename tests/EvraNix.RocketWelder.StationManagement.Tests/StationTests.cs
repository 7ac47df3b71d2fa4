/*
 * Runs station claim, snapshot and release against a RocketWelder app and its store. The app is
 * given a camera fed by the fixture's own simulator and two programs on "bay1". The fixture is
 * created once per class and shared by both tests. Each test puts the app back in its earlier
 * state: the first releases its claim, and the second stops its run. The other test can then reuse
 * the app no matter which one runs first.
 */
using EvraNix.FileSystem;
using EvraNix.RocketWelder.StationManagement.OnSite;
using EvraNix.StationManagement;
using EvraNix.StationManagement.KurrentDb;

namespace EvraNix.RocketWelder.StationManagement.Tests;

/// <summary>
/// The station stand-in (stubs/station/up) as this machine reaches it — rw2 on port 80, its store on 2113 —
/// given a camera whose pipeline runs from a simulator of the test's own, and programs.
/// </summary>
public sealed class StationFixture : IAsyncLifetime
{
    /// <summary>
    /// This uses the same naming scheme as the rw2 fixture but with an "s" prefix, so the two hosts
    /// never share a name.
    /// </summary>
    public StationHost Host { get; } = new($"s{Guid.NewGuid():N}"[..9]);
    public RocketWelder App { get; private set; } = null!;
    public AbsolutePath WorkRoot { get; } = new(Directory.CreateTempSubdirectory("rw2-station").FullName);

    public async Task InitializeAsync()
    {
        var simulator = (await Host.Container(new ContainerSpec("simulator", "simulator") { Publish = [8080] })).EndpointFor(8080, Consumer.Container);
        // The app container's port 80 is reached on 9001 and its port 5100 on 5100, and the store
        // is on 2113.
        App = new RocketWelder(Host, new Container("app", new Dictionary<int, int> { [9001] = 80, [5100] = 5100 }),
            new KurrentDb(new Container("station-store", new Dictionary<int, int> { [2113] = 2113 })), [5100]);
        // The camera pulls MJPEG from the simulator's endpoint on port 5100, which is the port the
        // app container publishes.
        await App.Cameras.Ensure(new CameraDescription("bay-cam", "Basler ace").SimulatedBy(new("MjpegCamera"), new Uri(simulator.Http, "mjpeg"), 5100));
        await App.Programs.Ensure("bay1", "inspect", p => p.Step("bay-cam", "look"));
        // With forty steps, this program is still running when the claim in the second test is
        // attempted.
        await App.Programs.Ensure("bay1", "long", p => { for (var i = 0; i < 40; i++) p.Step("bay-cam", "look"); });
    }

    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

public class StationTests(StationFixture fx) : IClassFixture<StationFixture>
{
    [Fact]
    public async Task A_station_is_claimed_snapshotted_and_released_with_its_camera_connected_again()
    {
        var station = new Station("bay1", "root@localhost", fx.WorkRoot);
        var claim = await station.Claim();
        Assert.Equal(["camera-bay-cam"], claim.RunningPipelines.Select(p => p.Name));
        Assert.Contains(claim.Devices, d => d is { Name: "bay-cam", IsCamera: true, WasConnected: true });
        Assert.Equal(["inspect: opens", "long: opens"], claim.Programs.Select(p => p.ToString()));
        Assert.Equal(claim.ClaimedAt, station.Claimed!.ClaimedAt);
        Assert.False(await station.IsServing());
        Assert.Contains("is not serving and this machine holds no claim on it",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => new Station("bay1", "root@localhost", fx.WorkRoot + "elsewhere").Claim())).Message);

        var snapshot = Rw2Snapshot.Open((await station.Snapshot()).Root);
        Assert.Equal(["inspect", "long"], snapshot.Programs!.Select(p => p.Name));
        Assert.Matches(@"/eventstore/backup-[0-9-]+\.tar\.gz$", snapshot.EventStoreArchive);
        Assert.Empty(PluginManifest.Mismatches(PluginManifest.FromRuntimeSettings(File.ReadAllText(snapshot.RuntimeSettings)), snapshot.Plugins));

        // The snapshot is restored into a fresh instance on a new store. The program names are
        // then sorted before comparing.
        var fromSnapshot = await fx.Host.RocketWelder("2.4", await KurrentDb.Start(fx.Host), snapshot: snapshot);
        Assert.Equal(["inspect", "long"], (await fromSnapshot.Programs.All()).Select(p => p.Name).Order());

        await station.Release();
        Assert.Null(station.Claimed);
        Assert.Equal("Connected", (await fx.App.Devices.List()).Single(d => d.Name == "bay-cam").Status);
        // After release, the status shows no claimant, the snapshot's time, and true.
        Assert.Equal(new StationStatus("bay1", null, snapshot.TakenAt, true), await station.Status());
    }

    [Fact]
    public async Task A_claim_is_refused_while_a_program_runs()
    {
        var run = await fx.App.Programs.Run("long");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new Station("bay1", "root@localhost", fx.WorkRoot + "busy").Claim());
        Assert.Equal("bay1: refusing to stop the station — a program is running: long", refused.Message);
        await run.Stop();
        // Stopping the run makes it end as a failure reported as "cancelled" within twenty
        // seconds.
        await run.ShouldFailWithin(TimeSpan.FromSeconds(20), "cancelled");
    }
}
