namespace EvraNix.StationManagement;

/// <summary>Who reaches a container's port: another container on the host's network, or a test on this machine.</summary>
public enum Consumer { Container, Testing }

/// <summary>A host and a port.</summary>
public sealed record Endpoint(string Host, int Port)
{
    /// <summary>
    /// The trailing slash lets relative paths be resolved under this host and port.
    /// </summary>
    public Uri Http => new($"http://{Host}:{Port}/");

    public override string ToString() => $"{Host}:{Port}";
}
