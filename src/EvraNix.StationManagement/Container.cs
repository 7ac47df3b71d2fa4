namespace EvraNix.StationManagement;

/// <summary>What <see cref="StationHost.Container"/> runs: one piece of the station, from an image.</summary>
public sealed record ContainerSpec(string Piece, string Image)
{
    public IReadOnlyDictionary<string, string> Env { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<(string Local, string Inside)> Mounts { get; init; } = [];

    /// <summary>Container ports published on host ports the engine picks.</summary>
    public IReadOnlyList<int> Publish { get; init; } = [];

    public IReadOnlyList<int> PublishUdp { get; init; } = [];
    public IReadOnlyList<(int Container, int Host)> PublishFixed { get; init; } = [];
}

/// <summary>A running container: its name, and the host port each published container port is on.</summary>
public sealed record Container(string Name, IReadOnlyDictionary<int, int> Published)
{
    /// <summary>
    /// Where <paramref name="consumer"/> reaches the container's <paramref name="port"/>: by the container's
    /// name from another container, on localhost at the published host port from a test.
    /// </summary>
    public Endpoint EndpointFor(int port, Consumer consumer) => consumer == Consumer.Container
        ? new Endpoint(Name, port)
        : new Endpoint("localhost", Published.TryGetValue(port, out var host) ? host
            : throw new InvalidOperationException($"container '{Name}' does not publish port {port}, so a test cannot reach it"));
}
