// Replacement for rw2's typed HTTP client (RocketWelder.SDK.Http), which no registry serves: the calls
// this project makes, each a plain HTTP call to rw2's API.
using System.Net.Http.Json;
using RocketWelder.SDK.Http.Pipelines;
using RocketWelder.SDK.Http.Programs;
using RocketWelder.SDK.Http.Repositories;

namespace RocketWelder.SDK.Http;

public interface IRocketWelderClient
{
    PipelinesClient Pipelines { get; }
    ProgramsClient Programs { get; }
    RepositoriesClient Repositories { get; }
}

public sealed class RocketWelderClient(HttpClient http) : IRocketWelderClient
{
    public PipelinesClient Pipelines { get; } = new(http);
    public ProgramsClient Programs { get; } = new(http);
    public RepositoriesClient Repositories { get; } = new(http);
}

/// <summary>What rw2's create calls answer.</summary>
public sealed record Created(Guid Id);

internal static class Calls
{
    /// <summary>The answer, when it is a success; an <see cref="HttpRequestException"/> with rw2's words otherwise.</summary>
    public static async Task<HttpResponseMessage> Checked(this Task<HttpResponseMessage> call)
    {
        var response = await call;
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"rw2 answered {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri?.AbsolutePath} with " +
                $"{(int)response.StatusCode} {response.StatusCode}: {await response.Content.ReadAsStringAsync()}",
                null, response.StatusCode);
        return response;
    }

    public static async Task<T> Read<T>(this Task<HttpResponseMessage> call) =>
        (await (await call.Checked()).Content.ReadFromJsonAsync<T>())!;
}
