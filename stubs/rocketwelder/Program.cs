// Stand-in for rw2 (RocketWelder2), what the docker stand-in runs for the image rocketwelder: its HTTP API
// on 9001. Devices and pipelines are kept under FsRoot, so a stop and start keeps them; each camera pipeline's
// gst-launch line runs for real; repositories and their programs are kept under RepositoryStoragePaths, and
// each run is recorded in the EventStore's ProgramExecution-{programId}; the hand-eye seed, only in
// Development, is kept under CalibrationPath.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RocketWelder.SDK.Http;
using RocketWelder.SDK.Http.Pipelines;
using RocketWelder.SDK.Http.Programs;
using RocketWelder.SDK.Http.Repositories;

static string Setting(string name) => Environment.GetEnvironmentVariable(name) ?? "";
static string Folder(string setting) => Directory.CreateDirectory(Inside.Path(Setting(setting))).FullName;
static IResult Refuse(int status, string why) => Results.Text(why, statusCode: status);
static T Load<T>(string file, T none) => File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file))! : none;
static void Save<T>(string file, T value) => File.WriteAllText(file, JsonSerializer.Serialize(value));

var fsRoot = Folder("FsRoot");
var calibration = Folder("CalibrationPath");
var repositories = Folder("RepositoryStoragePaths");
var devicesFile = Path.Combine(fsRoot, "devices.json");
var pipelinesFile = Path.Combine(fsRoot, "pipelines.json");
var gate = new object();
var interfaces = new Dictionary<string, string>
{
    ["SimulatorRobot"] = "IRobot", ["SimulatorTrack"] = "ITrack", ["SimulatorWelder"] = "IWelder", ["MjpegCamera"] = "ICamera",
};
var runs = new ConcurrentDictionary<Guid, Gst>();
var executing = new ConcurrentDictionary<Guid, CancellationTokenSource>();
var ran = new ConcurrentDictionary<Guid, bool>();
var eventStore = new HttpClient();

List<Device> Devices() { lock (gate) return Load(devicesFile, new List<Device>()); }
List<Pipeline> Pipelines() { lock (gate) return Load(pipelinesFile, new List<Pipeline>()); }
List<Repository> Repositories() { lock (gate) return [.. Directory.GetFiles(repositories, "*.json").Select(f => Load<Repository>(f, null!))]; }
void SaveRepository(Repository repository) => Save(Path.Combine(repositories, $"{repository.Id}.json"), repository);
Repository? Holding(Guid program) => Repositories().FirstOrDefault(r => r.Programs.Any(p => p.Id == program));
StoredProgram? ProgramOf(Guid id) => Repositories().SelectMany(r => r.Programs).FirstOrDefault(p => p.Id == id);

PipelineState StateOf(Guid id) => !runs.TryGetValue(id, out var run) ? PipelineState.Stopped
    : run.Process.HasExited ? (run.Stopping ? PipelineState.Stopped : PipelineState.Failed)
    : run.Playing ? PipelineState.Running : PipelineState.Starting;

// A camera is connected while a running pipeline pulls its MJPEG preview; any other device while its simulator answers.
(string Status, string? Message) StatusOf(Device device)
{
    if (interfaces[device.DeviceType] == "ICamera")
    {
        var url = device.Properties.GetValueOrDefault("MjpegUrl", "");
        return Pipelines().Any(p => StateOf(p.Id) == PipelineState.Running && p.Launch.Contains($"location={url} "))
            ? ("Connected", null) : ("Disconnected", $"no running pipeline pulls frames from {url}");
    }
    var endpoint = device.Properties.GetValueOrDefault("Endpoint", "");
    try
    {
        var at = Inside.Reach(new Uri($"tcp://{endpoint}"));
        using var tcp = new TcpClient();
        if (!tcp.ConnectAsync(at.Host, at.Port).Wait(TimeSpan.FromSeconds(1))) throw new TimeoutException("no answer within 1 s");
        return ("Connected", null);
    }
    catch (Exception e) { return ("Disconnected", $"its simulator at '{endpoint}' does not answer: {e.GetBaseException().Message}"); }
}

// Another container's URL or port, as this machine reaches it; what cannot be reached stays as it is, for gst-launch to say so.
string Reachable(string word) => Regex.Replace(word, @"^(location|port)=(.+)$", m =>
{
    try
    {
        return m.Groups[1].Value == "port" ? $"port={Inside.Port(int.Parse(m.Groups[2].Value))}"
            : $"location={Inside.Reach(new Uri(m.Groups[2].Value))}";
    }
    catch (Exception) { return m.Value; }
});

void Start(Pipeline pipeline)
{
    lock (runs)
    {
        if (StateOf(pipeline.Id) is PipelineState.Starting or PipelineState.Running) return;
        var launch = new ProcessStartInfo("gst-launch-1.0") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var word in pipeline.Launch.Split(' ', StringSplitOptions.RemoveEmptyEntries)) launch.ArgumentList.Add(Reachable(word));
        var run = new Gst(Process.Start(launch)!);
        run.Process.OutputDataReceived += (_, e) => run.Playing |= e.Data?.StartsWith("Setting pipeline to PLAYING") == true;
        run.Process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Console.Error.WriteLine($"pipeline '{pipeline.Name}': {e.Data}"); };
        run.Process.BeginOutputReadLine();
        run.Process.BeginErrorReadLine();
        runs[pipeline.Id] = run;
    }
}

void Stop(Guid id)
{
    if (!runs.TryGetValue(id, out var run) || run.Process.HasExited) return;
    run.Stopping = true;
    run.Process.Kill();
    run.Process.WaitForExit();
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapGet("/", () => "rw2");

app.MapGet("/api/peripheral-devices", () => Devices().Select(d =>
{
    var (status, message) = StatusOf(d);
    return new { d.Id, d.Name, d.DeviceType, InterfaceType = interfaces[d.DeviceType], Status = status, StatusMessage = message };
}));

app.MapPost("/api/peripheral-devices", (NewDevice device) =>
{
    if (!interfaces.ContainsKey(device.DeviceType))
        return Refuse(400, $"unknown device type '{device.DeviceType}'; rw2 knows {string.Join(", ", interfaces.Keys)}");
    if (device.DeviceType == "SimulatorTrack" && Setting("Devices__SimulatorTrack__Enabled") != "true")
        return Refuse(400, "the SimulatorTrack is not enabled (Devices__SimulatorTrack__Enabled)");
    if (device.Properties.TryGetValue("TravelMinMm", out var min) && device.Properties.TryGetValue("TravelMaxMm", out var max)
        && !(double.TryParse(min, CultureInfo.InvariantCulture, out var from) && double.TryParse(max, CultureInfo.InvariantCulture, out var to) && from < to))
        return Refuse(400, $"a travel of {min}..{max} mm: its minimum is not below its maximum");
    var id = Guid.NewGuid();
    lock (gate) Save(devicesFile, Devices().Append(new Device($"{id}", device.Name, device.DeviceType, device.Properties)));
    return Results.Ok(new Created(id));
});

app.MapDelete("/api/devices/{id}", (string id) =>
{
    lock (gate)
    {
        var devices = Devices();
        if (devices.RemoveAll(d => d.Id == id) == 0) return Refuse(404, $"rw2 has no device {id}");
        Save(devicesFile, devices);
    }
    return Results.NoContent();
});

app.MapPost("/api/pipeline/import", async (HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files["file"];
    if (file is null) return Refuse(400, "no .gpipe archive in the form's 'file'");
    using var archive = new ZipArchive(file.OpenReadStream());
    if (archive.GetEntry("pipeline.json") is not { } entry) return Refuse(400, $"{file.FileName} holds no pipeline.json");
    using var json = entry.Open();
    var imported = JsonSerializer.Deserialize<Imported>(json, JsonSerializerOptions.Web)!;
    var pipeline = new Pipeline(Guid.NewGuid(), imported.Name, imported.Launch, false);
    lock (gate) Save(pipelinesFile, Pipelines().Append(pipeline));
    return Results.Ok(new Created(pipeline.Id));
});

app.MapPatch("/api/pipeline/{id:guid}/autostart", (Guid id, AutostartSetting setting) =>
{
    lock (gate)
    {
        var pipelines = Pipelines();
        var at = pipelines.FindIndex(p => p.Id == id);
        if (at < 0) return Refuse(404, $"rw2 has no pipeline {id}");
        pipelines[at] = pipelines[at] with { Autostart = setting.Autostart };
        Save(pipelinesFile, pipelines);
    }
    return Results.Ok();
});

app.MapGet("/api/pipelines", () => Pipelines().Select(p => new PipelineInfo(p.Id, p.Name, StateOf(p.Id))));

app.MapGet("/api/pipelines/{id:guid}", (Guid id) => Pipelines().FirstOrDefault(p => p.Id == id) is { } p
    ? Results.Ok(new PipelineInfo(p.Id, p.Name, StateOf(p.Id))) : Refuse(404, $"rw2 has no pipeline {id}"));

app.MapPost("/api/pipelines/{id:guid}/start", (Guid id) =>
{
    if (Pipelines().FirstOrDefault(p => p.Id == id) is not { } pipeline) return Refuse(404, $"rw2 has no pipeline {id}");
    Start(pipeline);
    return Results.Ok();
});

app.MapPost("/api/pipelines/{id:guid}/stop", (Guid id) =>
{
    Stop(id);
    return Results.Ok();
});

// The hand-eye calibration of a camera bound to a robot; the endpoint exists only in Development.
if (Setting("ASPNETCORE_ENVIRONMENT") == "Development")
    app.MapPost("/api/cameras/calibration/seed-handeye", (JsonElement seed) =>
    {
        var devices = Devices();
        foreach (var (role, kind) in new[] { ("camera", "ICamera"), ("robot", "IRobot") })
            if (!devices.Any(d => d.Id == seed.GetProperty(role).GetString() && interfaces[d.DeviceType] == kind))
                return Refuse(400, $"rw2 has no {role} {seed.GetProperty(role)}");
        File.WriteAllText(Path.Combine(calibration, $"{seed.GetProperty("camera").GetString()}.json"), seed.GetRawText());
        return Results.Ok();
    });

app.MapGet("/api/repositories", () => Repositories().Select(r => new RepositoryInfo(r.Id, r.Name)));

app.MapPost("/api/repositories", (Named repository) =>
{
    var id = Guid.NewGuid();
    lock (gate) SaveRepository(new Repository(id, repository.Name, []));
    return Results.Ok(new Created(id));
});

app.MapPost("/api/repositories/{id:guid}/programs", (Guid id, Named program) =>
{
    var made = Guid.NewGuid();
    lock (gate)
    {
        if (Repositories().FirstOrDefault(r => r.Id == id) is not { } repository) return Refuse(404, $"rw2 has no repository {id}");
        SaveRepository(repository with { Programs = [.. repository.Programs, new StoredProgram(made, program.Name, [], false)] });
    }
    return Results.Ok(new Created(made));
});

app.MapPost("/api/repositories/{id:guid}/compile", (Guid id) =>
{
    lock (gate)
    {
        if (Repositories().FirstOrDefault(r => r.Id == id) is not { } repository) return Refuse(404, $"rw2 has no repository {id}");
        if (repository.Programs.FirstOrDefault(p => p.Steps.Count == 0) is { } empty)
            return Results.Ok(new CompileResult(false, $"program '{empty.Name}' has no steps", []));
        var compiled = repository with { Programs = [.. repository.Programs.Select(p => p with { Compiled = true })] };
        SaveRepository(compiled);
        return Results.Ok(new CompileResult(true, null, [.. compiled.Programs.Select(p => new ProgramInfo(p.Id, p.Name, true))]));
    }
});

app.MapGet("/api/programs", () => Repositories().SelectMany(r => r.Programs).Select(p => new ProgramInfo(p.Id, p.Name, p.Compiled)));

app.MapPut("/api/programs/{id:guid}/steps", (Guid id, List<ProgramStep> steps) =>
{
    lock (gate)
    {
        if (Holding(id) is not { } repository) return Refuse(404, $"rw2 has no program {id}");
        SaveRepository(repository with { Programs = [.. repository.Programs.Select(p => p.Id == id ? p with { Steps = steps, Compiled = false } : p)] });
    }
    return Results.Ok();
});

// A program opens when every device its steps use is in the roster.
app.MapGet("/api/programs/{id:guid}/tree", (Guid id) =>
{
    if (ProgramOf(id) is not { } program) return Refuse(404, $"rw2 has no program {id}");
    var roster = Devices().Select(d => d.Name).ToHashSet();
    var missing = program.Steps.Select((step, i) => (step, i)).Where(s => !roster.Contains(s.step.Device))
        .Select(s => $"step {s.i + 1} ({s.step.Action}) uses device '{s.step.Device}', which is not in rw2's roster").ToList();
    return missing.Count > 0 ? Refuse(422, string.Join("; ", missing)) : Results.Ok(new { program.Name, program.Steps });
});

app.MapGet("/api/programs/{id:guid}/status", (Guid id) => ran.ContainsKey(id)
    ? Results.Ok(new ProgramStatus(executing.ContainsKey(id) ? ProgramExecutionState.Executing : ProgramExecutionState.Idle))
    : Refuse(404, $"program {id} has not run"));

app.MapPost("/api/programs/{id:guid}/execute", async (Guid id) =>
{
    if (ProgramOf(id) is not { } program) return Refuse(404, $"rw2 has no program {id}");
    if (!program.Compiled) return Refuse(409, $"program '{program.Name}' is not compiled");
    var cancel = new CancellationTokenSource();
    if (!executing.TryAdd(id, cancel)) return Refuse(409, $"program '{program.Name}' is already executing");
    ran[id] = true;
    var run = Guid.NewGuid();
    await Record(id, "ProgramExecutionStarted", new { RunId = run, ProgramId = id });
    _ = Task.Run(() => Execute(program, run, cancel.Token));
    return Results.Ok(new Created(run));
});

app.MapPost("/api/programs/{id:guid}/cancel", (Guid id) =>
{
    if (!executing.TryGetValue(id, out var cancel)) return Refuse(409, $"program {id} is not executing");
    cancel.Cancel();
    return Results.Ok();
});

// Each step takes a moment, and fails the run when its device is not connected.
async Task Execute(StoredProgram program, Guid run, CancellationToken cancel)
{
    string? error = null;
    try
    {
        for (var i = 0; i < program.Steps.Count && error is null; i++)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancel);
            var step = program.Steps[i];
            var (status, message) = Devices().FirstOrDefault(d => d.Name == step.Device) is { } device
                ? StatusOf(device) : ("not in the roster", null);
            if (status != "Connected")
                error = $"step {i + 1} ({step.Action}): device '{step.Device}' is not connected — {status}{(message is null ? "" : $", {message}")}";
        }
    }
    catch (OperationCanceledException) { error = "cancelled"; }
    try { await Record(program.Id, error is null ? "ProgramExecutionFinished" : "ProgramExecutionFailed", new { RunId = run, Error = error }); }
    finally { executing.TryRemove(program.Id, out _); }
}

async Task Record(Guid program, string type, object data)
{
    var store = Inside.Reach(new Uri($"http://{new Uri(Setting("EventStore")).Authority}/"));
    using var append = new HttpRequestMessage(HttpMethod.Post, new Uri(store, $"streams/ProgramExecution-{program}"))
        { Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json") };
    append.Headers.Add("ES-EventType", type);
    (await eventStore.SendAsync(append)).EnsureSuccessStatusCode();
}

foreach (var pipeline in Pipelines().Where(p => p.Autostart)) Start(pipeline);

app.Run($"http://localhost:{Inside.Port(int.Parse(Setting("ASPNETCORE_URLS").Split(':')[^1]))}");

record Device(string Id, string Name, string DeviceType, Dictionary<string, string> Properties);
record NewDevice(string DeviceType, string Name, Dictionary<string, string> Properties);
record Pipeline(Guid Id, string Name, string Launch, bool Autostart);
record Imported(string Name, string Launch);
record AutostartSetting(bool Autostart);
record Named(string Name);
record Repository(Guid Id, string Name, List<StoredProgram> Programs);
record StoredProgram(Guid Id, string Name, List<ProgramStep> Steps, bool Compiled);

sealed class Gst(Process process)
{
    public Process Process => process;
    public volatile bool Playing;
    public volatile bool Stopping;
}
