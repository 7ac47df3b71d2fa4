namespace EvraNix.StationManagement.KurrentDb;

/// <summary>A KurrentDB server in a container; it answers gRPC and HTTP on <see cref="Port"/>.</summary>
public sealed record KurrentDb(Container Container)
{
    public const int Port = 2113;

    public static async Task<KurrentDb> Start(StationHost host) =>
        new(await host.Container(new ContainerSpec("kurrentdb", "kurrentdb/kurrentdb") { Publish = [Port] }));

    public string ConnectionString(Consumer consumer, string scheme) =>
        $"{scheme}://{Container.EndpointFor(Port, consumer)}?tls=false";
}
