/*
 * Sets up one RocketWelder 2.4 instance on a host with a uniquely generated name, shared by every
 * test in the "rw2" collection. It runs a store and a simulator container that publishes port
 * 8080, and gives the RocketWelder sink ports 5000 to 5002. Disposing the host tears all of it
 * down.
 */
using EvraNix.StationManagement;
using EvraNix.StationManagement.KurrentDb;

namespace EvraNix.RocketWelder.StationManagement.Tests;

/// <summary>One rw2 on a station host, against a store, beside a simulator, with three engine-picked sinks.</summary>
public sealed class Rw2Fixture : IAsyncLifetime
{
    /// <summary>
    /// The name is "t" followed by the first eight hex digits of a GUID, so it is nine characters
    /// long, for example "t3f2a9c1b".
    /// </summary>
    public StationHost Host { get; } = new($"t{Guid.NewGuid():N}"[..9]);
    public RocketWelder Rw { get; private set; } = null!;
    public Endpoint Simulator { get; private set; } = null!;

    /// <summary>
    /// This works only after InitializeAsync has assigned Simulator.
    /// </summary>
    public Uri Preview(string camera) => new(Simulator.Http, $"mjpeg?camera={camera}");

    public async Task InitializeAsync()
    {
        var store = await KurrentDb.Start(Host);
        Simulator = (await Host.Container(new ContainerSpec("simulator", "simulator") { Publish = [8080] })).EndpointFor(8080, Consumer.Container);
        // The store has to be started first because it is passed in here.
        Rw = await Host.RocketWelder("2.4", store, simulatorTrack: true, sinkPorts: [5000, 5001, 5002], publishSinks: SinkPublishing.EnginePicked);
    }

    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

[CollectionDefinition("rw2")]
public class Rw2Collection : ICollectionFixture<Rw2Fixture>;
