using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RocketWelder.SDK.Http.Pipelines;

[JsonConverter(typeof(JsonStringEnumConverter<PipelineState>))]
public enum PipelineState { Stopped, Starting, Running, Failed }

public sealed record PipelineInfo(Guid Id, string Name, PipelineState State);

public sealed class PipelinesClient(HttpClient http)
{
    public Task<IReadOnlyList<PipelineInfo>> ListAsync() => http.GetAsync("/api/pipelines").Read<IReadOnlyList<PipelineInfo>>();

    /// <summary>The pipeline; null when rw2 does not know it.</summary>
    public async Task<PipelineInfo?> GetAsync(Guid id)
    {
        try { return await http.GetAsync($"/api/pipelines/{id}").Read<PipelineInfo>(); }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public Task StartAsync(Guid id) => http.PostAsync($"/api/pipelines/{id}/start", null).Checked();

    public Task StopAsync(Guid id) => http.PostAsync($"/api/pipelines/{id}/stop", null).Checked();
}
