namespace EvraNix.StationManagement.Docker;

/// <summary>How a command line ended: its exit code and what it printed.</summary>
public sealed record CliResult(int ExitCode, string Output)
{
    public bool Ok => ExitCode == 0;
}
