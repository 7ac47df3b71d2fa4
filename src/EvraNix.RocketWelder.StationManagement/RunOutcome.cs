using JetBrains.Annotations;

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// The station's own verdict on how a program run ended.
/// </summary>
/// <param name="Type">The kind of ending, e.g. ProgramExecutionFailed.</param>
/// <param name="Error">The failure message; rendered only for ProgramExecutionFailed.</param>
[PublicAPI]
public sealed record RunOutcome(string Type, string Error)
{
    /// <summary>
    /// "it failed: &lt;Error&gt;" for ProgramExecutionFailed, otherwise "it ended as &lt;Type&gt;".
    /// </summary>
    public override string ToString() => Type == ProgramExecutionStream.Failed
        ? $"it failed: {Error}"
        : $"it ended as {Type}";
}
