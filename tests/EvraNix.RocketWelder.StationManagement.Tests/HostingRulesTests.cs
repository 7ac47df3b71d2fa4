/*
 * Unit tests for the container spec that RocketWelderHosting.Spec builds for rw2, and for
 * Wait.Until's polling rule. They check which ports are published fixed or engine-picked, the
 * environment entries and snapshot mounts that follow from the arguments, and which port arguments
 * are refused.
 */
using EvraNix.FileSystem;
using EvraNix.RocketWelder.StationManagement.OnSite;
using EvraNix.StationManagement;

namespace EvraNix.RocketWelder.StationManagement.Tests;

public class HostingRulesTests
{
    /// <summary>
    /// Passed to every Spec call, and expected back unchanged in the EventStore environment entry.
    /// </summary>
    const string Store = "esdb://store:2113?tls=false";

    [Fact]
    public void Sinks_are_published_on_their_own_or_named_host_ports_unless_the_engine_picks()
    {
        // Sink 5000 has no host port given, so it is published on 5000. Sink 5001 goes to 6001.
        // Port 9001 stays engine-picked in Publish.
        var fixedSinks = RocketWelderHosting.Spec("2.4", Store, sinkPorts: [5000, 5001], sinkHostPorts: new Dictionary<int, int> { [5001] = 6001 });
        Assert.Equal([(5000, 5000), (5001, 6001)], fixedSinks.PublishFixed);
        Assert.Equal([9001], fixedSinks.Publish);
        // Only a sink named in sinkHostPorts gets a Preview__PublishedPorts entry.
        Assert.Equal("6001", fixedSinks.Env["Preview__PublishedPorts__5001"]);
        Assert.False(fixedSinks.Env.ContainsKey("Preview__PublishedPorts__5000"));

        // With EnginePicked the sinks join Publish after 9001, and nothing is published fixed.
        var picked = RocketWelderHosting.Spec("2.4", Store, sinkPorts: [5000], publishSinks: SinkPublishing.EnginePicked);
        Assert.Equal([9001, 5000], picked.Publish);
        Assert.Empty(picked.PublishFixed);
    }

    [Fact]
    public void Host_ports_are_refused_for_a_port_that_is_no_sink_and_for_engine_picked_sinks()
    {
        var ports = new Dictionary<int, int> { [5001] = 6001 };
        // A mapping for a port that is not a sink is refused, and the message lists the sinkPorts.
        Assert.Contains("maps 5001, which is not one of sinkPorts (5000)",
            Assert.Throws<ArgumentException>(() => RocketWelderHosting.Spec("2.4", Store, sinkPorts: [5000], sinkHostPorts: ports)).Message);
        // Any host port is refused under EnginePicked, even for a real sink.
        Assert.Throws<ArgumentException>(() =>
            RocketWelderHosting.Spec("2.4", Store, sinkPorts: [5001], sinkHostPorts: ports, publishSinks: SinkPublishing.EnginePicked));
    }

    [Fact]
    public void A_ui_port_publishes_rw2_there_and_a_snapshot_is_mounted_where_rw2_reads_it()
    {
        // A uiPort moves 9001 from Publish to a fixed mapping onto that port. Each snapshot part
        // is mounted at the path rw2 reads it from.
        var spec = RocketWelderHosting.Spec("2.4", Store, uiPort: 8080, snapshot: new Rw2Snapshot(new AbsolutePath("/snap")),
            environment: RocketWelderHosting.Production, simulatorTrack: true);
        Assert.Empty(spec.Publish);
        Assert.Equal([(9001, 8080)], spec.PublishFixed);
        Assert.Equal([("/snap/plugins", "/app/plugins"), ("/snap/repositories", "/var/rw2/repositories"),
            ("/snap/calibration", "/var/rw2/calibration"), ("/snap/appsettings.runtime.json", "/app/appsettings.runtime.json")], spec.Mounts);
        Assert.Equal("Production", spec.Env["ASPNETCORE_ENVIRONMENT"]);
        Assert.Equal("true", spec.Env["Devices__SimulatorTrack__Enabled"]);
        Assert.Equal(Store, spec.Env["EventStore"]);
    }

    [Fact]
    public async Task A_definitive_failure_ends_a_wait_at_once_and_other_answers_are_waited_out()
    {
        var asked = 0;
        // The first poll throws IOException, which counts as not yet. The second throws
        // PipelineFailed, which ends the wait at once, so asked ends at 2 well within the minute.
        await Assert.ThrowsAsync<PipelineFailed>(() => Wait.Until("pipeline", TimeSpan.FromMinutes(1),
            () => ++asked == 1 ? throw new IOException("not yet") : throw new PipelineFailed("reads Failed")));
        Assert.Equal(2, asked);

        var timeout = await Assert.ThrowsAsync<TimeoutException>(() =>
            Wait.Until("the track homed", TimeSpan.FromMilliseconds(50), () => Task.FromResult<string?>("at 12 mm"), TimeSpan.FromMilliseconds(10)));
        Assert.Equal("the track homed: not after 0.1 s — last: at 12 mm", timeout.Message);
    }
}
