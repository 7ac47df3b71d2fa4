using EvraNix.RocketWelder.StationManagement.OnSite;
using EvraNix.StationManagement.Matching;

namespace EvraNix.StationManagement;

/// <summary>
/// A station's pieces as containers, run with the <c>docker</c> command line on a network named after
/// the host. Disposing the host removes its containers and the network.
/// </summary>
public sealed class StationHost(string name) : IAsyncDisposable
{
    private readonly List<string> _containers = [];
    private bool _networked;

    public string Name => name;

    /// <summary>How each device of the station stands here, as it was registered and verified.</summary>
    public Differences Differences { get; } = new();

    public async Task<Container> Container(ContainerSpec spec)
    {
        // The network is made with the first container, so a host that ran none has nothing to
        // remove.
        if (!_networked)
        {
            await Docker($"create network {name}", "network", "create", name);
            _networked = true;
        }

        // docker refuses a second container of one name, so each piece runs at most once per host.
        var container = $"{name}-{spec.Piece}";
        List<string> args = ["run", "-d", "--name", container, "--network", name];
        foreach (var (key, value) in spec.Env) args.AddRange(["-e", $"{key}={value}"]);
        foreach (var (local, inside) in spec.Mounts) args.AddRange(["-v", $"{local}:{inside}"]);
        // A bare port goes to a host port docker picks, which is read back below.
        foreach (var port in spec.Publish) args.AddRange(["-p", $"{port}"]);
        foreach (var (inside, host) in spec.PublishFixed) args.AddRange(["-p", $"{host}:{inside}"]);
        foreach (var port in spec.PublishUdp) args.AddRange(["-p", $"{port}/udp"]);
        await Docker($"run {spec.Piece} ({spec.Image})", [.. args, spec.Image]);
        _containers.Add(container);

        // "0.0.0.0:49153", one line per address the port is published on.
        var published = new Dictionary<int, int>();
        // Only the first line is read, after its last colon, so "[::]:49153" would give 49153 too;
        // UDP ports are not read.
        foreach (var port in spec.Publish.Concat(spec.PublishFixed.Select(p => p.Container)))
            published[port] = int.Parse((await Docker($"read {container}'s port {port}", "port", container, $"{port}"))
                .Split('\n')[0].Split(':')[^1]);

        Log.Step($"{name}: {spec.Piece} running as {container}" +
                 string.Concat(published.Select(p => $", {p.Key} on localhost:{p.Value}")));
        return new Container(container, published);
    }

    /// <summary>Says where a piece answers.</summary>
    public void Link(string piece, Uri at) => Log.Step($"{name}: {piece} at {at}");

    public async ValueTask DisposeAsync()
    {
        if (!_networked) return;
        // Containers go first; docker will not remove a network they are still attached to.
        if (_containers.Count > 0) await Docker($"remove {name}'s containers", ["rm", "-f", .. _containers]);
        await Docker($"remove network {name}", "network", "rm", name);
        _containers.Clear();
        _networked = false;
    }

    private static async Task<string> Docker(string what, params string[] args)
    {
        var result = await Ssh.Execute("docker", args);
        if (!result.Ok) throw new InvalidOperationException($"docker could not {what} ({result.ExitCode}): {result.Output}");
        return result.Output;
    }
}
