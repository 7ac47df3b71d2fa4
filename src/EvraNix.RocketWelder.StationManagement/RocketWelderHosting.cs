/*
 * Starts an rw2 container on a StationHost and returns a RocketWelder wrapper once its HTTP API
 * answers. Spec turns the call's options into a ContainerSpec: a baseline environment, then
 * preview port overrides, then caller overrides, layered by With. It also adds optional build and
 * snapshot mounts and splits port publishing into engine-picked, fixed and UDP lists.
 * PreviewPublishedPorts validates the sink options and throws before any container is requested.
 */
using EvraNix.StationManagement;
using EvraNix.StationManagement.KurrentDb;
using EvraNix.RocketWelder.StationManagement.OnSite;

namespace EvraNix.RocketWelder.StationManagement;

public static class RocketWelderHosting
{
    /// <summary>
    /// Combined with the version, which becomes the image tag.
    /// </summary>
    public const string DefaultRegistry = "registry.example/rocketwelder/rocketwelder";

    /// <summary>
    /// The port rw2 listens on inside the container; it is published engine-picked, or fixed to
    /// uiPort when one is given.
    /// </summary>
    public const int NativePort = 9001;
    public const string Piece = "rw2";

    public const string ContainerPluginPath = "/plugins:/usr/local/lib/x86_64-linux-gnu/gstreamer-1.0";

    /// <summary>
    /// The container-side paths below are set in the environment and also serve as mount targets
    /// for a snapshot.
    /// </summary>
    public const string ContainerPlugins = "/app/plugins";

    public const string ContainerRepositories = "/var/rw2/repositories";
    public const string ContainerCalibration = "/var/rw2/calibration";
    public const string ContainerRuntimeSettings = "/app/appsettings.runtime.json";

    public const string Development = "Development";
    public const string Production = "Production";

    /// <summary>
    /// Order matters: the container comes first, then the wrapper, then a poll of
    /// /api/peripheral-devices for up to three minutes, and only after that succeeds is the HTTP
    /// address linked under Piece.
    /// </summary>
    public static async Task<RocketWelder> RocketWelder(
        this StationHost host, string version, KurrentDb store, string? build = null,
        bool simulatorTrack = false, IReadOnlyList<int>? sinkPorts = null,
        Rw2Snapshot? snapshot = null, IReadOnlyList<int>? udp = null,
        string environment = Development, IReadOnlyDictionary<string, string>? env = null,
        int? uiPort = null, SinkPublishing publishSinks = SinkPublishing.Fixed,
        IReadOnlyDictionary<int, int>? sinkHostPorts = null)
    {
        var container = await host.Container(Spec(version, store.ConnectionString(Consumer.Container, "esdb"),
            build, simulatorTrack, sinkPorts, snapshot, udp, environment, env, uiPort, publishSinks, sinkHostPorts));
        // A null sinkPorts is stored as empty.
        var rw = new RocketWelder(host, container, store, sinkPorts ?? Array.Empty<int>());

        await Wait.Until($"rw2 {version}" + (build == null ? "" : " (mounted build)") + $" answering on {rw.At}",
            TimeSpan.FromMinutes(3), async () =>
            {
                var response = await rw.Http.GetAsync("/api/peripheral-devices");
                // Null tells Wait.Until the check passed; any other text is reported as the
                // current failure.
                return response.IsSuccessStatusCode ? null : $"HTTP {(int)response.StatusCode}";
            });

        host.Link(Piece, rw.At.Http);
        return rw;
    }

    public static ContainerSpec Spec(string version, string eventStoreConnectionString, string? build = null,
        bool simulatorTrack = false, IReadOnlyList<int>? sinkPorts = null, Rw2Snapshot? snapshot = null,
        IReadOnlyList<int>? udp = null,
        string environment = Development, IReadOnlyDictionary<string, string>? env = null,
        int? uiPort = null, SinkPublishing publishSinks = SinkPublishing.Fixed,
        IReadOnlyDictionary<int, int>? sinkHostPorts = null)
    {
        // Example: sinkPorts [5000, 5001], sinkHostPorts {5001: 6001}, Fixed and uiPort 8080 give
        // PublishFixed (9001,8080),(5000,5000),(5001,6001), an empty Publish, and env
        // Preview__PublishedPorts__5001=6001. With EnginePicked and no uiPort, 9001 and the sinks
        // go to Publish, and sinkHostPorts must be empty. Any other mode leaves the sinks
        // unpublished. A build directory is mounted over /app ahead of the snapshot mounts.
        return new ContainerSpec(Piece, $"{DefaultRegistry}:{version}")
        {
            Env = With(env, With(PreviewPublishedPorts(sinkPorts, publishSinks, sinkHostPorts), new()
            {
                ["EventStore"] = eventStoreConnectionString,
                ["ASPNETCORE_URLS"] = $"http://+:{NativePort}",
                ["ASPNETCORE_ENVIRONMENT"] = environment,
                ["GStreamer__PluginPath"] = ContainerPluginPath,
                ["RecordingsPath"] = "/tmp/recordings",
                ["TempRecordingsPath"] = "/tmp/recordings/.tmp",
                ["FsRoot"] = "/var/rw2",
                ["RepositoryStoragePaths"] = ContainerRepositories,
                ["CalibrationPath"] = ContainerCalibration,
                ["RocketWelder__Plugins__Directory"] = ContainerPlugins,
                ["DisableNetworkManager"] = "true",
                ["Devices__SimulatorTrack__Enabled"] = simulatorTrack ? "true" : "false",
            })),
            Mounts = new List<(string, string)>(
                build == null ? Array.Empty<(string, string)>() : new[] { (build, "/app") })
                .Concat(SnapshotMounts(snapshot)).ToArray(),
            Publish = [..(uiPort.HasValue ? Array.Empty<int>() : new[] { NativePort }),
                ..(publishSinks == SinkPublishing.EnginePicked ? sinkPorts ?? Array.Empty<int>() : Array.Empty<int>())],
            PublishUdp = udp ?? Array.Empty<int>(),
            PublishFixed = (uiPort.HasValue ? new[] { (NativePort, uiPort.Value) } : Array.Empty<(int, int)>())
                .Concat(publishSinks != SinkPublishing.Fixed ? Array.Empty<(int, int)>()
                    : sinkPorts?.Select(p => (p, SinkHostPort(p, sinkHostPorts))) ?? Array.Empty<(int, int)>())
                .ToArray(),
        };
    }

    // What a sink is published as on the HOST: the mapped port when one is named, otherwise the sink's own.
    static int SinkHostPort(int sinkPort, IReadOnlyDictionary<int, int>? sinkHostPorts)
        => sinkHostPorts != null && sinkHostPorts.TryGetValue(sinkPort, out var hostPort) ? hostPort : sinkPort;

    /// <summary>
    /// Validates sinkHostPorts before the env is built: every key must be a sink port, and any
    /// mapping requires Fixed publishing; either failure throws ArgumentException. It returns a
    /// Preview__PublishedPorts__&lt;sink&gt; entry only for sinks whose host port differs, so an
    /// identity mapping adds nothing.
    /// </summary>
    static Dictionary<string, string> PreviewPublishedPorts(IReadOnlyList<int>? sinkPorts, SinkPublishing publishSinks,
        IReadOnlyDictionary<int, int>? sinkHostPorts)
    {
        var known = sinkHostPorts ?? new Dictionary<int, int>();
        foreach (var port in known.Keys)
            if (!(sinkPorts ?? Array.Empty<int>()).Contains(port))
                throw new ArgumentException($"sinkHostPorts maps {port}, which is not one of sinkPorts ({string.Join(", ", sinkPorts ?? Array.Empty<int>())})", nameof(sinkHostPorts));
        if (publishSinks != SinkPublishing.Fixed && known.Count > 0)
            throw new ArgumentException("sinkHostPorts names host ports, so the sinks are published Fixed — not engine-picked", nameof(sinkHostPorts));
        return (sinkPorts ?? Array.Empty<int>())
            .Select(p => (p, hostPort: SinkHostPort(p, sinkHostPorts)))
            .Where(p => p.hostPort != p.p)
            .ToDictionary(p => $"Preview__PublishedPorts__{p.p}", p => p.hostPort.ToString());
    }

    /// <summary>
    /// Copies extra over env, so extra's values win on shared keys; env is changed in place and
    /// returned.
    /// </summary>
    static Dictionary<string, string> With(IReadOnlyDictionary<string, string>? extra, Dictionary<string, string> env)
    {
        foreach (var (k, v) in extra ?? new Dictionary<string, string>()) env[k] = v;
        return env;
    }

    /// <summary>
    /// Each of the four snapshot paths is cast to string and mounted at the matching container
    /// path; a null snapshot yields no mounts.
    /// </summary>
    static IEnumerable<(string local, string inside)> SnapshotMounts(Rw2Snapshot? snapshot) =>
        snapshot is null ? Array.Empty<(string, string)>() : new[]
        {
            ((string)snapshot.Plugins, ContainerPlugins),
            ((string)snapshot.Repositories, ContainerRepositories),
            ((string)snapshot.Calibration, ContainerCalibration),
            ((string)snapshot.RuntimeSettings, ContainerRuntimeSettings),
        };
}
