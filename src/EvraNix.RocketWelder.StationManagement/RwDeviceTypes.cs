using System.Globalization;
using EvraNix.StationManagement;

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>A device type rw2 registers, e.g. SimulatorTrack.</summary>
public sealed record RwDeviceType(string Name);

/// <summary>The properties rw2's device types take.</summary>
public static class RwDeviceTypes
{
    /// <summary>The properties that point a simulated device at its simulator.</summary>
    public static IReadOnlyDictionary<string, string> At(Endpoint simulator) =>
        new Dictionary<string, string> { ["Endpoint"] = simulator.ToString() };

    /// <summary>
    /// The properties <paramref name="type"/> has for the description's <paramref name="member"/>, as
    /// keys and values; when it has none, <paramref name="why"/> names what is not covered.
    /// </summary>
    public static bool TryKeep(RwDeviceType type, string member, IDeviceDescription description,
        out IReadOnlyDictionary<string, string> pairs, out string? why)
    {
        pairs = (type.Name, description, member) switch
        {
            ("SimulatorTrack", TrackDescription t, nameof(TrackDescription.Travel)) => new Dictionary<string, string>
                { ["TravelMinMm"] = Text(t.Travel.MinMm), ["TravelMaxMm"] = Text(t.Travel.MaxMm) },
            ("SimulatorTrack", TrackDescription t, nameof(TrackDescription.Speed)) =>
                new Dictionary<string, string> { ["Speed"] = Text(t.Speed) },
            ("SimulatorTrack", TrackDescription t, nameof(TrackDescription.Tolerance)) =>
                new Dictionary<string, string> { ["Tolerance"] = Text(t.Tolerance) },
            _ => new Dictionary<string, string>(),
        };
        why = pairs.Count > 0 ? null : $"{member.ToLowerInvariant()} ({type.Name} has no setting for it)";
        return why is null;
    }

    private static string Text(double value) => value.ToString(CultureInfo.InvariantCulture);
}
