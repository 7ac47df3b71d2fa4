/*
 * Integration tests for rw2 programs on the shared fixture. Repositories and programs are made
 * idempotently and checked for whether they open with the current roster. Programs are run to
 * finish, failure or stop, and run outcomes are read back from the event store stream. Each test
 * first ensures the arm twin its programs refer to.
 */
using System.Text;
using EvraNix.StationManagement;

namespace EvraNix.RocketWelder.StationManagement.Tests;

[Collection("rw2")]
public class ProgramsTests(Rw2Fixture fx)
{
    RocketWelder Rw => fx.Rw;

    /// <summary>
    /// Registers or reuses the robot twin "arm" on the simulator.
    /// </summary>
    Task<DeviceRef> Arm() => Rw.Devices.Ensure(new RobotDescription("arm", "ABB IRB 2600").SimulatedBy(new("SimulatorRobot"), fx.Simulator));

    [Fact]
    public async Task Programs_are_made_once_compiled_and_open_only_where_rw2_has_their_devices()
    {
        await Arm();
        var repository = await Rw.Programs.EnsureRepository("cell");
        Assert.Equal(repository, await Rw.Programs.EnsureRepository("cell"));
        var seam = await Rw.Programs.Ensure("cell", "seam", p => p.Step("arm", "approach"));
        // An existing program is returned as it is: the new step builder is never applied.
        Assert.Equal(seam, await Rw.Programs.Ensure("cell", "seam", p => p.Step("arm", "never authored")));
        // Making it succeeds even though step 2 names gantry, which is not in the roster. The
        // failure only shows in OpensHere.
        await Rw.Programs.Ensure("cell", "ghost", p => p.Step("arm", "approach").Step("gantry", "lift"));

        Assert.True((await Rw.Programs.OpensHere("seam")).Opens);
        Assert.Equal("ghost: does not open — 422 UnprocessableEntity step 2 (lift) uses device 'gantry', which is not in rw2's roster",
            (await Rw.Programs.OpensHere("ghost")).ToString());
        Assert.Equal("unknown: does not open — rw2 knows no program 'unknown'", (await Rw.Programs.OpensHere("unknown")).ToString());
        Assert.Contains(await Rw.Programs.All(), p => p.Id == seam && p.IsReady);

        // A program whose builder adds no steps is refused.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => Rw.Programs.Ensure("scratch", "empty", _ => { }));
        Assert.EndsWith(": program 'empty' has no steps", empty.Message);
    }

    [Fact]
    public async Task A_run_finishes_fails_with_the_station_s_reason_or_is_stopped()
    {
        await Arm();
        // Nothing answers on port 1, so "cold" stays disconnected and unlit fails at its welding
        // step.
        await Rw.Devices.Ensure(new WelderDescription("cold", "Fronius TPS").SimulatedBy(new("SimulatorWelder"), new Endpoint("localhost", 1)));
        await Rw.Programs.Ensure("runs", "short", p => p.Step("arm", "approach"));
        await Rw.Programs.Ensure("runs", "unlit", p => p.Step("arm", "approach").Step("cold", "weld"));
        // Forty steps keep the run going long enough to be stopped.
        await Rw.Programs.Ensure("runs", "long", p => { for (var i = 0; i < 40; i++) p.Step("arm", "stitch"); });
        // Runs start only once rw2 reports all three programs as runnable.
        await Rw.Ready(r => r.CanRun("short") && r.CanRun("unlit") && r.CanRun("long"));

        await (await Rw.Programs.Run("short")).ShouldFinishWithin(TimeSpan.FromSeconds(20));
        await (await Rw.Programs.Run("unlit")).ShouldFailWithin(TimeSpan.FromSeconds(20), "step 2 (weld): device 'cold' is not connected");
        var running = await Rw.Programs.Run("long");
        await running.Stop();
        // A stopped run ends as a failure reading "cancelled".
        await running.ShouldFailWithin(TimeSpan.FromSeconds(20), "cancelled");
    }

    [Fact]
    public async Task A_run_older_than_the_newest_50_events_is_refused_rather_than_read_as_unsettled()
    {
        var program = Guid.NewGuid();
        // 51 runs, so the first one falls just outside the newest 50 events.
        var runs = Enumerable.Range(0, 51).Select(_ => Guid.NewGuid()).ToList();
        // Talks to the store's HTTP API on 2113 directly, with no rw2 involved.
        using var store = new HttpClient { BaseAddress = Rw.Store.Container.EndpointFor(2113, Consumer.Testing).Http };
        foreach (var run in runs)
        {
            using var append = new HttpRequestMessage(HttpMethod.Post, $"/streams/ProgramExecution-{program}")
                { Content = new StringContent($$"""{"RunId":"{{run}}"}""", Encoding.UTF8, "application/json") };
            // Each event is ProgramExecutionStarted, so no run has an outcome.
            append.Headers.Add("ES-EventType", "ProgramExecutionStarted");
            (await store.SendAsync(append)).EnsureSuccessStatusCode();
        }

        // The newest run is in the window but only started, so its outcome is null.
        Assert.Null(await Rw.Stream.Outcome(program, runs[^1]));
        // A run outside the window throws DefinitiveFailure instead of reading as unsettled.
        Assert.Contains($"run {runs[0]} is not within the newest 50 events",
            (await Assert.ThrowsAsync<DefinitiveFailure>(() => Rw.Stream.Outcome(program, runs[0]))).Message);
    }
}
