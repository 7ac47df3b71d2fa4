// Stand-in for the KurrentDB server, what the docker stand-in runs for the image kurrentdb: its HTTP API
// on 2113 appends an event to a stream (POST /streams/{stream}, its type in the ES-EventType header, a JSON
// body) and reads a stream newest first (GET /streams/{stream}/head/backward/{count}?embed=body), 404 while
// the stream is empty. Each stream is a file under /var/lib/kurrentdb, one JSON line per event.
using System.Text.Json;

var data = Directory.CreateDirectory(Inside.Path("/var/lib/kurrentdb")).FullName;
var gate = new object();
string StreamFile(string stream) => Path.Combine(data, stream + ".jsonl");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapPost("/streams/{stream}", async (string stream, HttpRequest request) =>
{
    var type = request.Headers["ES-EventType"].ToString();
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    if (type.Length == 0) return Results.Text("an event needs its type in the ES-EventType header", statusCode: 400);
    try { JsonDocument.Parse(body).Dispose(); }
    catch (JsonException e) { return Results.Text($"the event's body is not JSON: {e.Message}", statusCode: 400); }
    lock (gate) File.AppendAllText(StreamFile(stream), JsonSerializer.Serialize(new Event(type, body)) + "\n");
    return Results.Created($"/streams/{stream}", null);
});

app.MapGet("/streams/{stream}/head/backward/{count:int}", (string stream, int count, string? embed) =>
{
    string[] lines;
    lock (gate) lines = File.Exists(StreamFile(stream)) ? File.ReadAllLines(StreamFile(stream)) : [];
    if (lines.Length == 0) return Results.NotFound();
    var entries = lines.Select((line, number) => (Event: JsonSerializer.Deserialize<Event>(line)!, Number: number))
        .Reverse().Take(count)
        .Select(e => new { eventType = e.Event.Type, eventNumber = e.Number, data = embed == "body" ? e.Event.Data : null });
    return Results.Json(new { title = $"Event stream '{stream}'", entries });
});

app.Run($"http://localhost:{Inside.Port(2113)}");

record Event(string Type, string Data);
