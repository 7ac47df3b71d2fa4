using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RocketWelder.SDK.Http.Programs;

public sealed record ProgramInfo(Guid Id, string Name, bool IsReady);

[JsonConverter(typeof(JsonStringEnumConverter<ProgramExecutionState>))]
public enum ProgramExecutionState { Idle, Executing }

public sealed record ProgramStatus(ProgramExecutionState State);

public sealed record CompileResult(bool Success, string? Error, IReadOnlyList<ProgramInfo> Programs);

/// <summary>One step of a program: the device it uses and what it does with it.</summary>
public sealed record ProgramStep(string Device, string Action);

public sealed class ProgramBuilder
{
    public List<ProgramStep> Steps { get; } = [];

    public ProgramBuilder Step(string device, string action)
    {
        Steps.Add(new ProgramStep(device, action));
        return this;
    }
}

public static class ProgramAuthoring
{
    /// <summary>Puts the builder's steps in the program, in place of the ones it had.</summary>
    public static Task Write(ProgramsClient programs, Guid id, ProgramBuilder builder) =>
        programs.Http.PutAsJsonAsync($"/api/programs/{id}/steps", builder.Steps).Checked();
}

public sealed class ProgramsClient(HttpClient http)
{
    internal HttpClient Http => http;

    public Task<IReadOnlyList<ProgramInfo>> ListAsync() => http.GetAsync("/api/programs").Read<IReadOnlyList<ProgramInfo>>();

    /// <exception cref="HttpRequestException">StatusCode NotFound: the program never ran.</exception>
    public Task<ProgramStatus?> GetStatusAsync(Guid id) => http.GetAsync($"/api/programs/{id}/status").Read<ProgramStatus?>();

    /// <summary>Starts a run of the program.</summary>
    public Task StartAsync(Guid id) => http.PostAsync($"/api/programs/{id}/execute", null).Checked();

    public Task CancelAsync(Guid id) => http.PostAsync($"/api/programs/{id}/cancel", null).Checked();

    /// <summary>Compiles every program of the repository.</summary>
    public Task<CompileResult> CompileAsync(Guid repository) =>
        http.PostAsync($"/api/repositories/{repository}/compile", null).Read<CompileResult>();
}
