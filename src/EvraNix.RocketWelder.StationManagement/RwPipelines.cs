using System.Net.Http.Json;
using EvraNix.StationManagement;
using RocketWelder.SDK.Http;
using RocketWelder.SDK.Http.Pipelines;

#pragma warning disable SDK0004

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// What the rw2 said when it told us a pipeline had stopped. Definitive:
/// running the same <c>gst-launch</c> line again gives the same failure, and
/// retrying would only have us wait out the whole timeout before saying the same
/// thing.
/// </summary>
public sealed class PipelineFailed : DefinitiveFailure
{
    public PipelineFailed(string message) : base(message) { }
}

/// <summary>
/// Gets the station's two pipelines running: the camera source and the pipeline
/// through which the application runs.
/// </summary>
/// <remarks>
/// <see cref="Ensure"/> first lists rw2 and does nothing when its pipeline is
/// already there. <see cref="Start"/> then waits for rw2 to report <c>Running</c>, and
/// <see cref="WaitServing"/> for frames actually coming out on the port the
/// pipelines' VideoSink asked for.
/// </remarks>
public sealed class RwPipelines(HttpClient http, IRocketWelderClient api, RocketWelder rw)
{
    /// <summary>
    /// The pipeline with this name — creating it first when rw2 does not already
    /// know it, and never creating the same name twice.
    /// </summary>
    public async Task<PipelineInfo> Ensure(string name, byte[] archive, TimeSpan? timeout = null)
    {
        // Looking first means a repeated Ensure returns the listed pipeline instead of importing
        // the same name again.
        if (await Find(name) is { } existing)
            return existing;

        // rw2 gets the archive under the form field "file", named after the pipeline with a .gpipe
        // extension.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(archive), "file", $"{name}.gpipe" } };
        var response = await http.PostAsync("/api/pipeline/import", form);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"rw2 refused pipeline '{name}': {(int)response.StatusCode} " +
                                                $"{await response.Content.ReadAsStringAsync()}");

        // The check assigns this on every poll and returns null only once Find has found the
        // pipeline, so it is set whenever the wait ends that way.
        PipelineInfo? made = null;
        await Wait.Until(
            $"pipeline '{name}' listed by rw2",
            timeout ?? TimeSpan.FromSeconds(30),
            async () => (made = await Find(name)) is not null
                ? null
                : "imported, but not listed yet");

        return made!;
    }

    /// <summary>Starts the pipeline and waits for rw2 to report it <c>Running</c>.</summary>
    public async Task Start(PipelineInfo pipeline, TimeSpan? timeout = null)
    {
        await api.Pipelines.StartAsync(pipeline.Id);

        await Wait.Until(
            $"pipeline '{pipeline.Name}' running",
            timeout ?? TimeSpan.FromSeconds(90),
            async () =>
            {
                var now = (await api.Pipelines.GetAsync(pipeline.Id))?.State ?? default;
                // Failed ends the wait at once, since PipelineFailed is definitive and polling on
                // would only use up the timeout.
                if (now == PipelineState.Failed)
                    throw new PipelineFailed($"rw2 reports pipeline '{pipeline.Name}' as Failed. Its gst-launch " +
                                             "line is in the rw2 log (RW-4: the failure text is not on the pipeline yet).");
                // Any other state's name becomes the reason it is still waiting.
                return now == PipelineState.Running ? null : now.ToString();
            });
    }

    /// <summary>
    /// Marks the pipeline to start by itself when rw2 starts.
    /// </summary>
    public async Task Autostart(PipelineInfo pipeline)
    {
        var response = await http.PatchAsJsonAsync(
            $"/api/pipeline/{pipeline.Id}/autostart", new { autostart = true });

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"rw2 refused autostart for '{pipeline.Name}': " +
                                                $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    /// <summary>
    /// Waits until frames actually come out of the port the pipeline's VideoSink
    /// named. A pipeline can report Running while gst-launch is still failing to
    /// open its source.
    /// </summary>
    /// <remarks>
    /// Each attempt connects, sends a GET line and looks for the start of a JPEG
    /// in the first 64 KB that come back.
    /// </remarks>
    public Task WaitServing(string what, int sinkPort, TimeSpan? timeout = null)
    {
        Endpoint at = rw.Sink(sinkPort);

        return Wait.Until(
            $"{what} serving frames on {at}",
            timeout ?? TimeSpan.FromSeconds(90),
            async () => await PullJpeg(at) ? null : "connected, but no JPEG came out");
    }

    private static async Task<bool> PullJpeg(Endpoint at)
    {
        // Five seconds covers the connect, the request and every read of one attempt, while the
        // outer wait keeps making new attempts.
        using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var tcp = new System.Net.Sockets.TcpClient();
        await tcp.ConnectAsync(at.Host, at.Port, patience.Token);

        await using var stream = tcp.GetStream();
        await stream.WriteAsync("GET / HTTP/1.0\r\n\r\n"u8.ToArray(), patience.Token);

        // The search stops after 64 * 1024 = 65536 bytes, whether or not the stream has more.
        var buffer = new byte[64 * 1024];
        var read = 0;
        while (read < buffer.Length)
        {
            // Each read fills the rest of the buffer, and a zero-byte read means the far end
            // closed the stream.
            var n = await stream.ReadAsync(buffer.AsMemory(read), patience.Token);
            if (n == 0) break;
            read += n;

            // A JPEG starts FF D8. That sequence has to be inside the bytes we
            // have read, not merely somewhere in the stream.
            for (var i = 1; i < read; i++)
                if (buffer[i - 1] == 0xFF && buffer[i] == 0xD8) return true;
        }
        // False when the stream closed or the buffer filled with no FF D8 in it; a lapsed five
        // seconds throws instead.
        return false;
    }

    private async Task<PipelineInfo?> Find(string name) =>
        (await api.Pipelines.ListAsync()).FirstOrDefault(p => p.Name == name);
}
