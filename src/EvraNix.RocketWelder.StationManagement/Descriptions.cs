namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// The axis travel — the closed stroke in mm a single-axis device brokers
/// between, at any pose.
/// </summary>
public readonly record struct Travel(double MinMm, double MaxMm)
{
    /// <summary>
    /// Shows at most two decimals, e.g. 12.5 and 600 give "12.5..600 mm".
    /// </summary>
    public override string ToString() => $"{MinMm:0.##}..{MaxMm:0.##} mm";
}

/// <summary>
/// The robot arm.
/// </summary>
public sealed record RobotDescription(string Name, string DeviceType) : IDeviceDescription;

/// <summary>
/// The track axis: its travel envelope plus the speed and tolerance it moves with.
/// </summary>
public sealed record TrackDescription(
    string Name,
    string DeviceType,
    Travel Travel,
    double Speed,
    double Tolerance) : IDeviceDescription;

/// <summary>
/// The welding torch — on/off.
/// </summary>
public sealed record WelderDescription(string Name, string DeviceType) : IDeviceDescription;

/// <summary>
/// The camera, from the station record. The calibration is set by initializer.
/// </summary>
public sealed record CameraDescription(
    string Name,
    string DeviceType) : IDeviceDescription
{
    /// <summary>
    /// Null when no calibration was set.
    /// </summary>
    public Calibration? Calibration { get; init; }
}

/// <summary>A pose in 3D space — position (mm) plus orientation. Pure data.</summary>
public readonly record struct Pose(
    double X,
    double Y,
    double Z,
    double Rx,
    double Ry,
    double Rz);

/// <summary>
/// The camera calibration — intrinsics plus the hand-eye transform — as the
/// station record keeps it.
/// </summary>
public sealed record Calibration(
    int Width,
    int Height,
    double Fx,
    double Fy,
    double Cx,
    double Cy,
    Pose HandEye);

/// <summary>
/// The static description of the bay — its named devices and their
/// configuration — as it stands now.
/// </summary>
public sealed class StationDescription
{
    private readonly List<IDeviceDescription> _devices = [];

    private StationDescription(string name)
    {
        Name = name;
    }

    public static StationDescription Named(string name) => new(name);

    public string Name { get; }

    /// <summary>
    /// This is a live read-only view, so it also shows devices added later.
    /// </summary>
    public IReadOnlyList<IDeviceDescription> Devices => _devices;

    public StationDescription Device(IDeviceDescription device)
    {
        // Names are compared case-sensitively. The check runs before the add, so a duplicate
        // leaves the list unchanged.
        if (_devices.Any(d => d.Name == device.Name))
            throw new ArgumentException($"station '{Name}' already describes a device named '{device.Name}'", nameof(device));
        _devices.Add(device);
        // Returning the same instance lets calls be chained.
        return this;
    }

    /// <summary>
    /// The robot described under <paramref name="name"/>.
    /// </summary>
    public RobotDescription Robot(string name) => Get<RobotDescription>(name);

    public TrackDescription Track(string name) => Get<TrackDescription>(name);

    public WelderDescription Welder(string name) => Get<WelderDescription>(name);

    public CameraDescription Camera(string name) => Get<CameraDescription>(name);

    private T Get<T>(string name) where T : class, IDeviceDescription
    {
        // Names are unique, so the first match is the only one. A device that has this name but
        // another type also fails here, and the message lists every device with its type.
        if (_devices.FirstOrDefault(d => d.Name == name) is not T typed)
            throw new KeyNotFoundException(
                $"station '{Name}' describes no {typeof(T).Name.Replace("Description", "").ToLowerInvariant()} named '{name}'. " +
                $"It describes: {string.Join(", ", _devices.Select(d => $"{d.Name} ({d.DeviceType})"))}");
        return typed;
    }
}
