namespace EvraNix.StationManagement;

/// <summary>Progress, one line per step, on standard output.</summary>
public static class Log
{
    public static void Step(string message) => Console.WriteLine(message);
}
