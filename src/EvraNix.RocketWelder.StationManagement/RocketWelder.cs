using EvraNix.StationManagement;
using EvraNix.StationManagement.KurrentDb;
using EvraNix.StationManagement.Matching;
using RocketWelder.SDK.Http;
using RocketWelder.SDK.Http.Pipelines;
using RocketWelder.SDK.Http.Programs;

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// The RocketWelder software lifecycle test context: what that lifecycle looks
/// like held still, and the calls that move it along.
///
/// It is a <see cref="StationHost"/> plus:
/// <list type="bullet">
///   <item>the station's <b>typed HTTP API</b> (<c>RocketWelder.SDK</c>),
///     at the container's endpoint;</item>
///   <item><b>execution evidence that can be read</b> — the station's own
///     <c>ProgramExecution-*</c> event streams (<see cref="Stream"/>);</item>
///   <item>the <b>settle operator</b> — <c>Ready(...)</c> with explicit
///     predicates;</item>
///   <item>the <b>store</b> the station was opened against;</item>
///   <item>the <b>sink ports</b> that were published when the station started.</item>
/// </list>
/// </summary>
public sealed class RocketWelder
{
    readonly StationHost _host;
    readonly IReadOnlyList<int> _sinkPorts;

    internal RocketWelder(StationHost host, Container container, KurrentDb store,
                          IReadOnlyList<int> sinkPorts)
    {
        _host = host;
        _sinkPorts = sinkPorts;
        Container = container;
        Store = store;

        // The SDK reaches the station through the container endpoint at the
        // web port (9001).
        At = container.EndpointFor(RocketWelderHosting.NativePort, Consumer.Testing);
        // Three minutes per request, which is longer than Ready's two-minute default wait.
        Http = new HttpClient { BaseAddress = At.Http, Timeout = TimeSpan.FromMinutes(3) };
        Api = new RocketWelderClient(Http);
        // Evidence is read from the store's own HTTP API, not through the station's client, so it
        // does not depend on the station answering.
        Stream = new ProgramExecutionStream(store);

        Devices = new RwDevices(Http, host.Differences);
        Pipelines = new RwPipelines(Http, Api, this);
        Cameras = new RwCameras(this);
        Programs = new RwPrograms(this);
    }

    public Container Container { get; }
    /// <summary>The KurrentDb server the station was opened against.</summary>
    public KurrentDb Store { get; }

    /// <summary>
    /// Where the station's HTTP API answers — the container's endpoint at
    /// port 9001.
    /// </summary>
    public Endpoint At { get; }

    /// <summary>
    /// An <see cref="HttpClient"/> view of <see cref="At"/>, kept for the calls
    /// the SDK does not type. For a typed call use <see cref="Api"/>.
    /// </summary>
    public HttpClient Http { get; }

    /// <summary>
    /// The station's own event history as <b>execution evidence</b>
    /// (<see cref="ProgramExecutionStream"/>).
    /// </summary>
    internal ProgramExecutionStream Stream { get; }

    public Differences Differences => _host.Differences;

    /// <summary>
    /// The address of a published sink port — the endpoint a test runs a
    /// <c>SinkConsumer</c> on to receive a station's run facts or output frames.
    /// Loud when a test asks for a port the contract did not declare.
    /// </summary>
    public Endpoint Sink(int sinkPort)
    {
        // An unpublished port has no host mapping, so it is refused here instead of handing back
        // an endpoint nothing answers on.
        if (!_sinkPorts.Contains(sinkPort))
            throw new InvalidOperationException(
                $"sink port {sinkPort} is not published. Pass it in `sinkPorts:` when starting rw2 — " +
                "(published fixed by default, or engine-picked with `publishSinks: SinkPublishing.EnginePicked`).");
        return Container.EndpointFor(sinkPort, Consumer.Testing);
    }

    public RwDevices Devices { get; }
    public RwPipelines Pipelines { get; }
    public RwCameras Cameras { get; }
    public RwPrograms Programs { get; }

    /// <summary>
    /// rw2's <b>typed HTTP API</b> at the container's endpoint — the station's
    /// live reader for pipelines and programs.
    /// </summary>
    public IRocketWelderClient Api { get; }

    /// <summary>
    /// Waits until the station's devices, pipelines and programs satisfy
    /// <paramref name="when"/>. Each "ready" is a <b>named product predicate</b>.
    /// </summary>
    public Task Ready(Func<RwReadiness, bool> when, TimeSpan? timeout = null) =>
        Wait.Until(what: "rw2 ready", timeout: timeout ?? TimeSpan.FromMinutes(2), check: async () =>
        {
            // Each poll reads all three lists fresh, one after another, so the predicate always
            // sees the latest reading and never a cached one.
            var r = new RwReadiness(
                await Devices.List(),
                await Api.Pipelines.ListAsync(),
                await Api.Programs.ListAsync());
            // Null when the predicate holds; otherwise the current state as text, so an unmet wait
            // shows what the station last reported.
            return when(r) ? null : r.ToString();
        });
}

/// <summary>
/// What the station currently says about its rw2 devices, pipelines and
/// programs. The predicates are the <i>product's</i>.
/// </summary>
public sealed record RwReadiness(
    IReadOnlyList<RwDevice> Devices,
    IReadOnlyList<PipelineInfo> Pipelines,
    IReadOnlyList<ProgramInfo> Programs)
{
    /// <summary>
    /// Requires at least one device, because All over an empty list would be true before any device
    /// has appeared.
    /// </summary>
    public bool AllDevicesConnected =>
        Devices.Count > 0 && Devices.All(d => d.IsConnected);

    /// <summary>
    /// True once the named camera is connected and any pipeline at all is Running.
    /// </summary>
    public bool IsStreaming(string cameraName) =>
        Devices.Any(d => d.Name == cameraName && d.IsConnected) &&
        Pipelines.Any(p => p.State == PipelineState.Running);

    public bool CanRun(string programName) =>
        Programs.Any(p => p.Name == programName && p.IsReady);

    public override string ToString()
    {
        var parts = new List<string>();
        parts.AddRange(Devices.Select(d => $"{d.Name}={d.Status}"));
        parts.AddRange(Pipelines.Select(p => $"{p.Name}={p.State}"));
        parts.AddRange(Programs.Select(p => $"{p.Name}=" +
            (p.IsReady ? "ready" : "not ready")));

        // Devices, then pipelines, then programs, as "name=state" pairs; one device cam and one
        // ready program weld give "cam={status} · weld=ready".
        return string.Join(" · ", parts);
    }
}
