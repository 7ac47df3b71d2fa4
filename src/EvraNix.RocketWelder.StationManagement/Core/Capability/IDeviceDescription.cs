namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// Base interface for device descriptions.
/// </summary>
public interface IDeviceDescription
{
    /// <summary>
    /// Gets the name of the device.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the type of the device.
    /// </summary>
    string DeviceType { get; }
}
