namespace EvraNix.RocketWelder.StationManagement.OnSite;

/// <summary>
/// Operator's confirmation of a prompt — answer text and timestamp.
/// </summary>
public sealed record OperatorConfirmation(string Question, string Answer, DateTimeOffset At)
{
    /// <summary>
    /// Only "y" or "yes", trimmed and in any case; everything else is no.
    /// </summary>
    public bool IsYes => Answer.Trim().ToLowerInvariant() is "y" or "yes";
}
