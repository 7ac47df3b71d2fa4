namespace EvraNix.StationManagement.Matching;

/// <summary>
/// How one device of the station stands: real, simulated by something, or absent — what of its
/// description is kept, and what is not covered.
/// </summary>
public sealed record Match(string Name, string Kind)
{
    public string? By { get; init; }
    public IReadOnlyList<string> Kept { get; init; } = [];
    public IReadOnlyList<string> NotCovered { get; init; } = [];

    public static Match Real(string name) => new(name, "real");

    public static Match Simulated(string name, string by, IReadOnlyList<string>? kept, IReadOnlyList<string> notCovered) =>
        new(name, "simulated") { By = by, Kept = kept ?? [], NotCovered = notCovered };

    public static Match Absent(string name, string why) => new(name, "absent") { NotCovered = [why] };

    public override string ToString() => $"{Name}: {Kind}" + (By is null ? "" : $" by {By}") +
        (Kept.Count == 0 ? "" : $"; keeps {string.Join(", ", Kept)}") +
        (NotCovered.Count == 0 ? "" : $"; not covered: {string.Join("; ", NotCovered)}");
}

/// <summary>Every match recorded on a host, in order; its text is the report.</summary>
public sealed class Differences
{
    private readonly List<Match> _matches = [];

    public IReadOnlyList<Match> Matches { get { lock (_matches) return [.. _matches]; } }

    public void Add(Match match) { lock (_matches) _matches.Add(match); }

    public override string ToString() => string.Join(Environment.NewLine, Matches);
}
