using JetBrains.Annotations;

namespace EvraNix.RocketWelder.StationManagement.OnSite;

/// <summary>
/// One station's claim, as it is stored in <see cref="FileName"/>.
/// </summary>
/// <param name="Station">Station name.</param>
/// <param name="ClaimedAt">Timestamp of the claim.</param>
/// <param name="Devices">The devices as they were read at claim time.</param>
/// <param name="RunningPipelines">Pipelines that were running at claim time.</param>
[PublicAPI]
public sealed record ClaimRecord(
    string Station,
    DateTimeOffset ClaimedAt,
    IReadOnlyList<ClaimedDevice> Devices,
    IReadOnlyList<ClaimedPipeline> RunningPipelines)
{
    /// <summary>
    /// File name of the claim record.
    /// </summary>
    public const string FileName = "claim.json";

    /// <summary>
    /// Not a positional parameter, so a record built without setting it holds an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<ProgramOpening> Programs { get; init; } = [];
}

/// <summary>
/// One hardware item as it was claimed.
/// </summary>
/// <param name="Id">Device id.</param>
/// <param name="Name">Device name.</param>
/// <param name="InterfaceType">Interface type as a string, e.g. "ICamera".</param>
/// <param name="Status">Device status as a string, e.g. "Connected".</param>
[PublicAPI]
public sealed record ClaimedDevice(string Id, string Name, string InterfaceType, string Status)
{
    /// <summary>
    /// Exact, case-sensitive string match: any other spelling of the interface type counts as not a
    /// camera.
    /// </summary>
    public bool IsCamera => InterfaceType == "ICamera";
    /// <summary>
    /// Same exact match on "Connected"; this reflects the status read at claim time, not the
    /// current one.
    /// </summary>
    public bool WasConnected => Status == "Connected";
}

/// <summary>
/// A pipeline the station already had running when it claimed.
/// </summary>
[PublicAPI]
public sealed record ClaimedPipeline(Guid Id, string Name)
{
}
