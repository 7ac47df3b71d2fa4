// The lifecycle test context in one short run: rw2 on a station host against a store, a bay's devices as
// simulated twins, its camera serving frames with the hand-eye seeded, and the differences that leaves.
using EvraNix.RocketWelder.StationManagement;
using EvraNix.StationManagement;
using EvraNix.StationManagement.KurrentDb;

await using var host = new StationHost("lifecycle");
var store = await KurrentDb.Start(host);
var simulator = (await host.Container(new ContainerSpec("simulator", "simulator") { Publish = [8080] }))
    .EndpointFor(8080, Consumer.Container);
var rw = await host.RocketWelder("2.4", store, simulatorTrack: true, sinkPorts: [5000]);

var bay = StationDescription.Named("bay1")
    .Device(new RobotDescription("robot", "ABB IRB 2600"))
    .Device(new TrackDescription("track", "Güdel TMO", new Travel(0, 2400), 250, 0.1))
    .Device(new WelderDescription("torch", "Fronius TPS 500i"))
    .Device(new CameraDescription("camera", "Basler ace")
        { Calibration = new(1920, 1080, 1400, 1400, 960, 540, new Pose(0, 40, 120, 0, 0, 90)) });

var robot = await rw.Devices.Ensure(bay.Robot("robot").SimulatedBy(new("SimulatorRobot"), simulator));
await rw.Devices.Ensure(bay.Track("track").SimulatedBy(new("SimulatorTrack"), simulator)
    .Keeping(t => t.Travel, t => t.Speed, t => t.Tolerance, t => t.Name));
await rw.Devices.Ensure(bay.Welder("torch").SimulatedBy(new("SimulatorWelder"), simulator).NotCovering("the arc"));
await rw.Cameras.Ensure(bay.Camera("camera").SimulatedBy(new("MjpegCamera"), new Uri(simulator.Http, "mjpeg"), 5000, robot)
    .NotCovering("the lens"));

await rw.Ready(r => r.AllDevicesConnected);
foreach (var device in await rw.Devices.List()) Console.WriteLine($"{device.Name}: {device.Status}");
Console.WriteLine($"camera frames on {rw.Sink(5000)}");

await rw.Devices.Verify(bay);
Console.WriteLine(rw.Differences);

// A program whose steps use the twins, compiled, opened, run, and its outcome read from the store.
await rw.Programs.Ensure("bay1", "seam", p => p.Step("robot", "approach").Step("track", "travel").Step("torch", "weld").Step("camera", "inspect"));
Console.WriteLine(await rw.Programs.OpensHere("seam"));
await rw.Ready(r => r.CanRun("seam"));
var run = await rw.Programs.Run("seam");
await run.ShouldFinishWithin(TimeSpan.FromSeconds(30));
Console.WriteLine($"run {run.RunId} of 'seam': ProgramExecutionFinished, as ProgramExecution-{run.ProgramId} has it");
