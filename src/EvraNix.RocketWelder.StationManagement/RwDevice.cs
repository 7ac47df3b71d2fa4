/*
 * Records for rw2's device data: a bare identity and a fuller status view.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace EvraNix.RocketWelder.StationManagement;

// The IDENTITY of one device, as rw2 reports it.
public sealed record DeviceRef(string Id, string Name, string DeviceType);

public sealed record RwDevice(string Id, string Name, string DeviceType, string Status,
    [property: JsonPropertyName("statusMessage")] string? Message)
{
    public string InterfaceType { get; init; } = "";

    /// <summary>
    /// Only the exact status "Connected" counts; any other text, including different casing, is not
    /// connected.
    /// </summary>
    public bool IsConnected => Status is "Connected";

    public DeviceRef Ref => new(Id, Name, DeviceType);
}
