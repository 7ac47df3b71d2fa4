using System.Net.Http.Json;

namespace RocketWelder.SDK.Http.Repositories;

public sealed record RepositoryInfo(Guid Id, string Name);

public sealed class RepositoriesClient(HttpClient http)
{
    public Task<IReadOnlyList<RepositoryInfo>> ListAsync() => http.GetAsync("/api/repositories").Read<IReadOnlyList<RepositoryInfo>>();

    public async Task<Guid> CreateAsync(string name) =>
        (await http.PostAsJsonAsync("/api/repositories", new { name }).Read<Created>()).Id;

    public async Task<Guid> CreateProgramAsync(Guid repository, string name) =>
        (await http.PostAsJsonAsync($"/api/repositories/{repository}/programs", new { name }).Read<Created>()).Id;
}
