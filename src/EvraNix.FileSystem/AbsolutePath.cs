namespace EvraNix.FileSystem;

/// <summary>A path on this machine, from the root.</summary>
public sealed record AbsolutePath(string Value)
{
    /// <summary>The child <paramref name="name"/> of <paramref name="parent"/>.</summary>
    public static AbsolutePath operator +(AbsolutePath parent, string name) => new(Path.Combine(parent.Value, name));

    public static implicit operator string(AbsolutePath path) => path.Value;

    public override string ToString() => Value;
}
