/*
 * Integration tests against the rw2 container of the "rw2" fixture, which also gives a simulator
 * endpoint and preview streams. They register twins, import and start pipelines, set up cameras,
 * and check the Differences report. Tests of one xUnit collection run one after another on that
 * shared rw2, so each uses its own device names. Ensure hands back an existing registration, as
 * the second robot Ensure checks.
 */
using System.Diagnostics;
using EvraNix.StationManagement;
using EvraNix.StationManagement.KurrentDb;
using EvraNix.StationManagement.Matching;

namespace EvraNix.RocketWelder.StationManagement.Tests;

[Collection("rw2")]
public class LifecycleTests(Rw2Fixture fx)
{
    RocketWelder Rw => fx.Rw;

    /// <summary>
    /// Registers a SimulatorRobot under the given name. A later Replace then finds a device of the
    /// name with another type to evict.
    /// </summary>
    DeviceRegistration Placeholder(string name) => new("SimulatorRobot", name, RwDeviceTypes.At(fx.Simulator), Match.Real(name));

    [Fact]
    public async Task Rw2_started_on_a_host_answers_and_gives_the_sinks_it_published()
    {
        Assert.True((await Rw.Http.GetAsync("/")).IsSuccessStatusCode);
        Assert.Equal(new Endpoint("localhost", Rw.Container.Published[5001]), Rw.Sink(5001));
        // Asking for a sink port the container did not publish throws instead of guessing a port.
        Assert.StartsWith("sink port 6000 is not published", Assert.Throws<InvalidOperationException>(() => Rw.Sink(6000)).Message);

        // A host whose first piece could not run leaves no network behind to refuse the next host of its name.
        var name = $"f{Guid.NewGuid():N}"[..9];
        // The name is nine characters cut from a new Guid. await using disposes the failed host
        // before a second one is made with that name.
        await using (var failed = new StationHost(name))
            await Assert.ThrowsAsync<InvalidOperationException>(() => failed.Container(new ContainerSpec("store", "no-such-image")));
        await using var again = new StationHost(name);
        // Starting the store on the new host shows the name was free again.
        await KurrentDb.Start(again);
    }

    [Fact]
    public async Task Twins_are_registered_with_refused_values_retried_replaced_verified_and_waited_for()
    {
        var bay = StationDescription.Named("bay1").Device(new RobotDescription("robot", "ABB IRB 2600"))
            .Device(new TrackDescription("track", "Güdel TMO", new Travel(900, 100), 250, 0.1)).Device(new WelderDescription("torch", "Fronius TPS"));
        var robot = await Rw.Devices.Ensure(bay.Robot("robot").SimulatedBy(new("SimulatorRobot"), fx.Simulator));
        var track = await Rw.Devices.Ensure(bay.Track("track").SimulatedBy(new("SimulatorTrack"), fx.Simulator).Keeping(t => t.Travel));
        await Rw.Devices.Ensure(Placeholder("torch"));
        // Replace evicts the placeholder SimulatorRobot named torch. The report then records that
        // type as replaced.
        var torch = await Rw.Devices.Replace(bay.Welder("torch").SimulatedBy(new("SimulatorWelder"), fx.Simulator));
        foreach (var device in new[] { robot, track, torch }) await Rw.Devices.WaitConnected(device, TimeSpan.FromSeconds(20));

        // Ensuring the same twin again returns the existing registration.
        Assert.Equal(robot, await Rw.Devices.Ensure(bay.Robot("robot").SimulatedBy(new("SimulatorRobot"), fx.Simulator)));
        // Verify compares the roster with the description. rw2 lists robot as SimulatorRobot while
        // the description names another model, so it is absent.
        Assert.Equal("robot: absent; not covered: rw2 has it as SimulatorRobot, the station describes ABB IRB 2600",
            (await Rw.Devices.Verify(bay))[0].ToString());
        var report = Rw.Differences.ToString();
        Assert.Contains("track: simulated by SimulatorTrack; not covered: the Güdel TMO driver; travel (rw2 refused: 400 BadRequest a travel of 900..100 mm", report);
        Assert.Contains("torch: simulated by the station's SimulatorRobot replaced by SimulatorWelder", report);

        // Nothing answers on port 1, so this welder never connects.
        var dead = await Rw.Devices.Ensure(new WelderDescription("spare", "Fronius TPS").SimulatedBy(new("SimulatorWelder"), new Endpoint("localhost", 1)));
        // The timeout message gives the last status and says the simulator endpoint does not
        // answer.
        Assert.Contains("'spare' connected: not after 2 s — last: Disconnected — its simulator at 'localhost:1' does not answer",
            (await Assert.ThrowsAsync<TimeoutException>(() => Rw.Devices.WaitConnected(dead, TimeSpan.FromSeconds(2)))).Message);
    }

    [Fact]
    public async Task A_pipeline_is_imported_once_and_serves_frames_and_one_whose_source_cannot_open_fails_at_once()
    {
        var archive = CameraPipeline.For("preview", fx.Preview("preview"), 5002);
        var pipeline = await Rw.Pipelines.Ensure("preview", archive);
        // A second Ensure with the same archive returns the same pipeline id, so it is not
        // imported twice.
        Assert.Equal(pipeline.Id, (await Rw.Pipelines.Ensure("preview", archive)).Id);
        await Rw.Pipelines.Autostart(pipeline);
        await Rw.Pipelines.Start(pipeline);
        // Waits up to 30 s for sink 5002 to serve frames.
        await Rw.Pipelines.WaitServing("preview", 5002, TimeSpan.FromSeconds(30));

        // The source on port 1 cannot open, so Start should fail instead of waiting.
        var broken = await Rw.Pipelines.Ensure("broken", CameraPipeline.For("broken", new Uri("http://localhost:1/mjpeg"), 5003));
        var started = Stopwatch.StartNew();
        await Assert.ThrowsAsync<PipelineFailed>(() => Rw.Pipelines.Start(broken));
        // Failing under 30 s shows the failure was detected, not waited out.
        Assert.True(started.Elapsed < TimeSpan.FromSeconds(30), $"PipelineFailed came after {started.Elapsed}");
    }

    [Fact]
    public async Task A_camera_serves_with_its_hand_eye_seeded_and_replaces_a_device_of_its_name()
    {
        var arm = await Rw.Devices.Ensure(new RobotDescription("arm", "ABB IRB 2600").SimulatedBy(new("SimulatorRobot"), fx.Simulator));
        // Matches the 320x240 preview, with the principal point at its centre and a hand-eye pose
        // 100 along z.
        var camera = new CameraDescription("cam", "Basler ace") { Calibration = new(320, 240, 300, 300, 160, 120, new Pose(0, 0, 100, 0, 0, 0)) };
        // Binding the camera to arm is what lets its hand-eye be seeded.
        await Rw.Cameras.Ensure(camera.SimulatedBy(new("MjpegCamera"), fx.Preview("cam"), 5000, arm), TimeSpan.FromSeconds(30));

        await Rw.Devices.Ensure(Placeholder("cam2"));
        // Replace evicts the placeholder of the same name. The new device must then be listed as
        // Connected.
        var replaced = await Rw.Cameras.Replace(new CameraDescription("cam2", "Basler ace").SimulatedBy(new("MjpegCamera"), fx.Preview("cam2"), 5001));
        Assert.Equal("MjpegCamera", replaced.DeviceType);
        Assert.Equal("Connected", (await Rw.Devices.List()).Single(d => d.Id == replaced.Id).Status);
        Assert.Contains("cam2: simulated by the station's SimulatorRobot replaced by MjpegCamera", Rw.Differences.ToString());
    }

    [Fact]
    public async Task Rw2_in_Production_refuses_to_seed_a_hand_eye()
    {
        // A separate host, not the fixture's, because this rw2 runs in Production.
        await using var host = new StationHost($"p{Guid.NewGuid():N}"[..9]);
        var rw = await host.RocketWelder("2.4", await KurrentDb.Start(host), environment: RocketWelderHosting.Production);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => rw.Cameras.SeedHandEye(
            new("c1", "cam", "MjpegCamera"), new("r1", "arm", "SimulatorRobot"), new(320, 240, 300, 300, 160, 120, default)));
        // In Production the calibration endpoint answers 404, and the message names the camera.
        Assert.StartsWith("rw2 refused the calibration of 'cam': 404", refused.Message);
    }
}
