using EvraNix.StationManagement.Matching;

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// One device — robot arm, track, gas welder, camera.
/// </summary>
/// <remarks>
/// Holds the remote wire shape (<c>DeviceType</c>, <c>Name</c>, <c>Properties</c>), the
/// provenance (<c>Match</c>), and which parts of the description survived the translation
/// (<c>KeptKeys</c> — populated by <c>Keeping</c>).
/// </remarks>
public record DeviceRegistration(
    string DeviceType,
    string Name,
    IReadOnlyDictionary<string, string> Properties,
    Match Match)
{
    /// <summary>
    /// Defaults to a fresh empty map, so it is non-null unless an initializer sets null. Record
    /// equality compares this dictionary by reference: two registrations with identical kept keys
    /// in separate dictionaries are unequal, while a with-copy shares the same instance.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> KeptKeys { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();
}

/// <summary>
/// One device's translated description — what the translator was explicit about, and where
/// the description came from.
/// </summary>
public sealed record DeviceRegistration<TDescription>(
    TDescription Description,
    string DeviceType,
    string Name,
    IReadOnlyDictionary<string, string> Properties,
    Match Match) : DeviceRegistration(DeviceType, Name, Properties, Match)
    where TDescription : IDeviceDescription;

/// <summary>
/// A registered camera.
/// </summary>
public sealed record CameraRegistration(
    DeviceRegistration Device,
    string PipelineName,
    Uri PreviewUrl,
    int SinkPort,
    Calibration? Calibration,
    DeviceRef? BoundTo);
