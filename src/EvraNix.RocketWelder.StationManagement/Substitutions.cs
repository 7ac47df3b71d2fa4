using System.Linq.Expressions;
using EvraNix.StationManagement;
using EvraNix.StationManagement.Matching;

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// One line per substitution of a real device by a simulated one.
/// </summary>
public static class Substitutions
{
    /// <summary>
    /// Registers the description as simulated by the given device type, reached at the endpoint.
    /// </summary>
    public static DeviceRegistration<RobotDescription> SimulatedBy(
        this RobotDescription d, RwDeviceType by, Endpoint at) => new DeviceRegistration<RobotDescription>(
            d, by.Name, d.Name,
            RwDeviceTypes.At(at),
            Simulated(d.Name, by, d.DeviceType));

    /// <summary>
    /// Same shape as the robot overload: registered under the simulating type, at the endpoint.
    /// </summary>
    public static DeviceRegistration<TrackDescription> SimulatedBy(
        this TrackDescription d, RwDeviceType by, Endpoint at) => new DeviceRegistration<TrackDescription>(
            d, by.Name, d.Name,
            RwDeviceTypes.At(at),
            Simulated(d.Name, by, d.DeviceType));

    /// <summary>
    /// Same shape as the robot overload.
    /// </summary>
    public static DeviceRegistration<WelderDescription> SimulatedBy(
        this WelderDescription d, RwDeviceType by, Endpoint at) => new DeviceRegistration<WelderDescription>(
            d, by.Name, d.Name,
            RwDeviceTypes.At(at),
            Simulated(d.Name, by, d.DeviceType));

    /// <summary>
    /// Registers a camera as simulated by the given device type, with its MJPEG preview URL and
    /// sink port. The pipeline is named <c>"camera-" + name</c>.
    /// </summary>
    public static CameraRegistration SimulatedBy(
        this CameraDescription d, RwDeviceType by, Uri previewUrl, int sinkPort, DeviceRef? boundTo = null)
    {
        // A camera carries only its MJPEG URL as a property, with no endpoint.
        var props = new Dictionary<string, string> { ["MjpegUrl"] = previewUrl.ToString() };
        var m = Simulated(d.Name, by, d.DeviceType);
        // A camera with no calibration adds nothing to either list.
        if (d.Calibration is not null && boundTo is not null)
            // The hand-eye calibration is carried and bound to the robot.
            m = m with
            {
                Kept = [.. m.Kept, "calibration"],
            };
        else if (d.Calibration is not null)
            // No robot to bind the hand-eye to: that is reported rather than silent.
            m = m with
            {
                NotCovered = [.. m.NotCovered, "calibration (no robot to bind the hand-eye to)"],
            };

        return new CameraRegistration(
            new DeviceRegistration<CameraDescription>(d, by.Name, d.Name, props, m),
            PipelineName: "camera-" + d.Name,
            PreviewUrl: previewUrl,
            SinkPort: sinkPort,
            Calibration: d.Calibration,
            BoundTo: boundTo);
    }

    /// <summary>
    /// Keeps the selected description properties the device type can translate, adding their
    /// keys to the registration's properties; the rest are listed under
    /// <see cref="Match.NotCovered"/>.
    /// </summary>
    public static DeviceRegistration<TrackDescription> Keeping(
        this DeviceRegistration<TrackDescription> registration,
        params Expression<Func<TrackDescription, object?>>[] values)
    {
        // Copies are made so the given registration stays unchanged.
        var properties = new Dictionary<string, string>(registration.Properties);
        var kept = new List<string>(registration.Match.Kept);
        var notCovered = new List<string>(registration.Match.NotCovered);
        var keptKeys = new Dictionary<string, IReadOnlyList<string>>(registration.KeptKeys);
        var type = new RwDeviceType(registration.DeviceType);

        foreach (var e in values)
        {
            var member = MemberName(e);
            // The description is assumed present here. A member that cannot be translated adds its
            // reason to NotCovered.
            if (RwDeviceTypes.TryKeep(type, member, registration.Description!, out var pairs, out var why))
            {
                foreach (var (key, value) in pairs)
                    properties[key] = value;

                // Lowercased so that Refused can match it against the retried keys.
                kept.Add(member.ToLowerInvariant());
                // Maps each kept member to the property keys it wrote, which Ensure drops on a
                // refusal. Keeping the same member twice overwrites the entry.
                keptKeys[member.ToLowerInvariant()] = [.. pairs.Keys];
            }
            else notCovered.Add(why!);
        }

        return registration with
        {
            Properties = properties,
            KeptKeys = keptKeys,
            Match = registration.Match with { Kept = kept, NotCovered = notCovered },
        };
    }

    /// <summary>
    /// Adds what the simulation does not cover to a registration's <see cref="Match.NotCovered"/>.
    /// </summary>
    public static DeviceRegistration NotCovering(this DeviceRegistration registration, params string[] what)
        => registration with
        {
            Match = registration.Match with
            {
                NotCovered = [.. registration.Match.NotCovered, .. what],
            },
        };

    public static CameraRegistration NotCovering(this CameraRegistration camera, params string[] what)
        => camera with { Device = camera.Device.NotCovering(what) };

    static Match Simulated(string name, RwDeviceType by, string realDeviceType) => Match.Simulated(
        name, by.Name,
        null,
        ["the " + realDeviceType + " driver"]);

    /// <summary>
    /// The name of the description property a selector such as <c>x =&gt; x.Travel</c> reads.
    /// </summary>
    internal static string MemberName<T>(Expression<Func<T, object?>> selector) =>
        selector.Body is MemberExpression m ? m.Member.Name
        : selector.Body is UnaryExpression
            {
                // A value-type property such as an int is boxed to object, which wraps the member
                // read in a Convert node.
                NodeType: ExpressionType.Convert,
                Operand: MemberExpression u,
            }
            ? u.Member.Name
            : throw new ArgumentException(
                $"Keeping takes a property of the description, such as x => x.Travel — not '{selector.Body}'.", nameof(selector));
}
