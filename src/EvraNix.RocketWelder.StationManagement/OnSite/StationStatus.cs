namespace EvraNix.RocketWelder.StationManagement.OnSite;

/// <summary>
/// Read-only station lifecycle snapshot shared by every client.
/// </summary>
/// <param name="Station">The station identity.</param>
/// <param name="ClaimedAt">When the owner last claimed; <c>null</c> when never claimed.</param>
/// <param name="SnapshotTakenAt">When the owner last confirmed its snapshot; <c>null</c> when never confirmed.</param>
/// <param name="Serving"><c>true</c> while the station is being served.</param>
public sealed record StationStatus(string Station, DateTimeOffset? ClaimedAt,
    DateTimeOffset? SnapshotTakenAt, bool Serving);
