namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// How a sink is chosen for publishing.
/// </summary>
public enum SinkPublishing
{
    /// <summary>
    /// The sink is fixed.
    /// </summary>
    Fixed = 0,

    /// <summary>
    /// The engine picks the sink.
    /// </summary>
    EnginePicked = 1,
}
