/*
 * Brings a camera to a working state in rw2 in a fixed order: ensure the device, ensure its
 * pipeline from CameraPipeline, enable autostart and start it, wait for the sink port to serve,
 * then wait for the device to connect. Hand-eye calibration is seeded last, and only when the
 * registration carries both a calibration and a bound robot. Replace evicts the existing device by
 * name and type before running the same steps.
 */
using System.Net.Http.Json;
using EvraNix.StationManagement;

namespace EvraNix.RocketWelder.StationManagement;

public sealed class RwCameras
{
    readonly RocketWelder rw;

    public RwCameras(RocketWelder rw) => this.rw = rw;

    public async Task<DeviceRef> Ensure(CameraRegistration camera, TimeSpan? timeout = null)
    {
        var device = await rw.Devices.Ensure(camera.Device, timeout);

        var pipeline = await rw.Pipelines.Ensure(
            camera.PipelineName, CameraPipeline.For(camera.PipelineName, camera.PreviewUrl, camera.SinkPort), timeout);
        await rw.Pipelines.Autostart(pipeline);
        await rw.Pipelines.Start(pipeline, timeout);

        await rw.Pipelines.WaitServing($"camera '{camera.Device.Name}'", camera.SinkPort, timeout);

        await rw.Devices.WaitConnected(device, timeout);

        if (camera.Calibration is { } calibration && camera.BoundTo is { } robot)
            await SeedHandEye(device, robot, calibration);
        return device;
    }

    // The same steps against an EXISTING node: evict it FIRST, under its own name, then Ensure's create.
    public async Task<DeviceRef> Replace(CameraRegistration camera, TimeSpan? timeout = null)
    {
        var replaced = await rw.Devices.Evict(camera.Device.Name, camera.Device.DeviceType, timeout);
        // The device record is rebuilt from the eviction result by RwDevices.Replacing before
        // Ensure runs.
        return await Ensure(camera with { Device = RwDevices.Replacing(camera.Device, replaced) }, timeout);
    }

    public async Task SeedHandEye(DeviceRef camera, DeviceRef robot, Calibration calibration)
    {
        // The reprojection error is always sent as 0.0; the pose values come straight from
        // calibration.HandEye.
        var response = await rw.Http.PostAsJsonAsync("/api/cameras/calibration/seed-handeye", new
        {
            camera = camera.Id,
            robot = robot.Id,
            width = calibration.Width,
            height = calibration.Height,
            fx = calibration.Fx,
            fy = calibration.Fy,
            cx = calibration.Cx,
            cy = calibration.Cy,
            x = calibration.HandEye.X, y = calibration.HandEye.Y, z = calibration.HandEye.Z,
            rx = calibration.HandEye.Rx, ry = calibration.HandEye.Ry, rz = calibration.HandEye.Rz,
            reprojectionErrorP95 = 0.0,
        });
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            // A refusal throws with the status code and body, so nothing is logged as bound.
            throw new InvalidOperationException($"rw2 refused the calibration of '{camera.Name}': {(int)response.StatusCode} {body} " +
                "(this endpoint exists only when rw2 runs in the Development environment)");
        }
        Log.Step($"calibration: '{camera.Name}' bound to '{robot.Name}'");
    }
}
