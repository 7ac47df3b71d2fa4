using System.Net.Http.Json;
using EvraNix.StationManagement;
using EvraNix.StationManagement.Matching;

namespace EvraNix.RocketWelder.StationManagement;

/// <summary>
/// rw2's peripheral-device roster, asked at its HTTP API. Every device is matched to the
/// station's description when it is registered; <see cref="Verify"/> looks at the whole
/// roster afterwards.
/// </summary>
public sealed class RwDevices
{
    private readonly HttpClient _http;
    private readonly Differences _differences;

    /// <summary>Over <paramref name="http"/>, whose base address is the station's own host.</summary>
    public RwDevices(HttpClient http, Differences differences)
    {
        _http = http;
        _differences = differences;
    }

    /// <summary>
    /// The roster as the station reports it. Empty is a roster the box answered and that
    /// lists nothing.
    /// </summary>
    public Task<IReadOnlyList<RwDevice>> List() => List(_http);

    /// <summary>
    /// A JSON null body reads as an empty roster. A non-success status throws from
    /// GetFromJsonAsync.
    /// </summary>
    internal static async Task<IReadOnlyList<RwDevice>> List(HttpClient http) =>
        await http.GetFromJsonAsync<List<RwDevice>>("/api/peripheral-devices")
        ?? [];

    /// <summary>
    /// Has a device of the registration's type and name — nothing is registered twice.
    /// Otherwise registers it with the registration's properties, waits until the box's read
    /// model lists it, and matches it against what the station describes — refusal included,
    /// because rw2 reports no device configuration and has no device PUT: a device registered
    /// by an earlier run carries the values it was registered with, and <see cref="Replace"/>
    /// is the way to get the ones the registration says.
    /// </summary>
    /// <exception cref="InvalidOperationException">rw2 refused the registration.</exception>
    public async Task<DeviceRef> Ensure(DeviceRegistration registration, TimeSpan? timeout = null)
    {
        // An existing device is matched by exact type and name. A device with the same name but
        // another type is not reused, and a second device gets posted.
        var existing = (await List()).FirstOrDefault(d =>
            d.DeviceType == registration.DeviceType
            && d.Name == registration.Name);

        if (existing is not null)
        {
            Log.Step($"device '{registration.Name}' ({registration.DeviceType}) already there: {existing.Id}");
            // The kept values cannot be confirmed on a device that already exists, so they move to
            // NotCovered.
            _differences.Add(Unverifiable(registration.Match));
            return existing.Ref;
        }

        var match = registration.Match;
        var refusal = await Post(registration.DeviceType, registration.Name, registration.Properties);

        if (refusal is not null)
        {
            // A refused registration is retried without the keys the registration keeps, and
            // the match records those keys as refused.
            var keptKeys = registration.KeptKeys.Values.SelectMany(k => k).ToHashSet();

            // With no kept keys there is nothing to drop, and a retry would send the same body, so
            // the refusal is thrown.
            if (keptKeys.Count == 0)
            {
                throw new InvalidOperationException(
                    $"rw2 refused device '{registration.Name}' ({registration.DeviceType}): {refusal}");
            }

            Log.Step($"rw2 refused the station's values for '{registration.Name}': {refusal}");
            // For example, properties {A, B, C} with KeptKeys {travel: [B, C]} are retried as {A}.
            var withoutKept = registration.Properties.Where(p => !keptKeys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            var retryRefusal = await Post(registration.DeviceType, registration.Name, withoutKept);

            if (retryRefusal is not null)
            {
                throw new InvalidOperationException(
                    $"rw2 refused device '{registration.Name}' ({registration.DeviceType}) even without the " +
                    $"station's values: {retryRefusal}");
            }

            // The first refusal is recorded, because that one named the station's values.
            match = Refused(match, registration.KeptKeys.Keys, refusal);
        }

        RwDevice? made = null;

        // Until returns only once the check gives null, which happens only with made set, so made!
        // holds after the wait.
        await Wait.Until(
            what: $"device '{registration.Name}' ({registration.DeviceType}) listed by rw2",
            timeout: timeout ?? TimeSpan.FromSeconds(30),
            check: async () =>
            {
                var devices = await List();
                made = devices.FirstOrDefault(d =>
                    d.DeviceType == registration.DeviceType
                    && d.Name == registration.Name);
                return made is null ? "accepted, but the read model does not list it yet" : null;
            });

        // The match is recorded only once the device is listed. A timeout throws and records
        // nothing.
        _differences.Add(match);
        return made!.Ref;
    }

    /// <summary>
    /// Removes every device with the registration's name but another type than the
    /// registration, then registers the registration, recorded as replacing what was removed.
    /// </summary>
    /// <exception cref="InvalidOperationException">rw2 refused a removal, or did not let go.</exception>
    public async Task<DeviceRef> Replace(DeviceRegistration registration, TimeSpan? timeout = null)
    {
        // A device of the same type and name survives the eviction, and Ensure then reuses it.
        var replaced = await Evict(registration.Name, registration.DeviceType, timeout);
        return await Ensure(Replacing(registration, replaced), timeout);
    }

    /// <summary>
    /// Removes every peripheral device with the name but not the type the caller will register
    /// next; with no registration to follow, every device with the name goes. Returns the
    /// replaced type, or null when the roster had nothing to replace.
    /// </summary>
    internal async Task<string?> Evict(string name, string? replacementType, TimeSpan? timeout)
    {
        var roster = await List();
        // With a null replacementType, every device with the name is evicted.
        var evict = ToEvict(roster, name, replacementType);

        if (evict.Count == 0)
        {
            Log.Step($"no device '{name}' of another type than {replacementType} in rw2's roster — nothing to replace");
            return null;
        }

        // Devices are removed one at a time. A refusal partway through throws, leaving the earlier
        // removals done.
        foreach (var device in evict)
        {
            var response = await _http.DeleteAsync($"/api/devices/{device.Id}");

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"rw2 refused to remove the station's '{name}' ({device.DeviceType}, {device.Id}): " +
                    $"{await Refusal(response)}");
            }

            Log.Step($"the station's '{name}' ({device.DeviceType}) removed: {device.Id}");
        }

        await Wait.Until(
            what: $"the station's '{name}' gone from rw2's roster",
            timeout: timeout ?? TimeSpan.FromSeconds(30),
            check: async () =>
            {
                // The wait follows the evicted Ids, not the name, so a new device under the same
                // name does not stall it.
                var remaining = (await List()).Where(d => evict.Any(e => e.Id == d.Id)).Select(d => d.Id).ToList();
                return remaining.Count == 0 ? null
                    : $"removal accepted, the read model still lists {string.Join(", ", remaining)}";
            });

        // The distinct evicted types joined, e.g. "A, B".
        return string.Join(", ", evict.Select(d => d.DeviceType).Distinct());
    }

    internal static IReadOnlyList<RwDevice> ToEvict(IReadOnlyList<RwDevice> roster, string name, string? replacementType) =>
        [.. roster.Where(d => d.Name == name && d.DeviceType != replacementType)];

    /// <summary>
    /// The registration, recorded as the device its name stood for before.
    /// </summary>
    internal static T Replacing<T>(T registration, string? replacedType) where T : DeviceRegistration
    {
        if (replacedType is null)
        {
            return registration;
        }

        // A record's with clones the runtime type, so the result is still a T even though the
        // expression is typed as the base.
        return (T)((DeviceRegistration)registration with
        {
            Match = registration.Match with { By = $"the station's {replacedType} replaced by {registration.DeviceType}" }
        });
    }

    /// <summary>
    /// Every device in rw2's roster, checked against what the station describes: by name,
    /// reported per described device and once per device the description does not say.
    /// <paramref name="notCovering"/> adds what is not covered, keyed by the device's name.
    /// </summary>
    public async Task<IReadOnlyList<Match>> Verify(
        StationDescription description,
        IReadOnlyDictionary<string, string[]>? notCovering = null)
    {
        var matches = Compare(description, await List(), notCovering ?? new Dictionary<string, string[]>());

        foreach (var match in matches)
        {
            _differences.Add(match);
        }

        return matches;
    }

    internal static IReadOnlyList<Match> Compare(
        StationDescription description,
        IReadOnlyList<RwDevice> roster,
        IReadOnlyDictionary<string, string[]> notCovering)
    {
        var matches = new List<Match>();

        foreach (var device in description.Devices)
        {
            // notCovering entries whose name is not in the description are ignored.
            var unmatched = notCovering.TryGetValue(device.Name, out var given) ? given : Array.Empty<string>();

            var here = roster.Where(r => r.Name == device.Name).ToList();

            Match match;

            // Two or more devices with the name count as absent, even when one of them has the
            // right type.
            if (here.Count > 1)
            {
                match = Match.Absent(device.Name, $"{here.Count} devices of that name in rw2's roster: {string.Join(", ", here.Select(f => f.Id))}");
            }
            else if (here.Count == 0)
            {
                match = Match.Absent(device.Name, "not in rw2's roster");
            }
            else if (here[0].DeviceType != device.DeviceType)
            {
                match = Match.Absent(device.Name, $"rw2 has it as {here[0].DeviceType}, the station describes {device.DeviceType}");
            }
            else
            {
                // What rw2 can say back is the type; the values were given when it was registered.
                match = Match.Real(device.Name) with
                {
                    By = device.DeviceType,
                    Kept = ["the station's own configuration"]
                };
            }

            // The caller's not-covered items are added whatever the verdict.
            matches.Add(match with { NotCovered = [.. match.NotCovered, .. unmatched] });
        }

        // Each roster device whose name the description lacks gives its own match, so duplicated
        // extras appear twice.
        foreach (var extra in roster.Where(r => description.Devices.All(d => d.Name != r.Name)))
        {
            matches.Add(Match.Real(extra.Name) with { By = extra.DeviceType, NotCovered = ["not in the station's description"] });
        }

        return matches;
    }

    /// <summary>
    /// Waits until the box reports the device connected to its source. A timeout names the
    /// status and the message.
    /// </summary>
    /// <exception cref="TimeoutException">Still not connected after the timeout.</exception>
    public Task WaitConnected(DeviceRef device, TimeSpan? timeout = null)
    {
        // A device that drops off the roster keeps the wait going, reported as "no longer listed",
        // until the timeout.
        return Wait.Until(
            what: $"'{device.Name}' connected",
            timeout: timeout ?? TimeSpan.FromSeconds(60),
            check: async () =>
            {
                var devices = await List();
                var peripheral = devices.FirstOrDefault(x => x.Id == device.Id);

                if (peripheral is null)
                {
                    return "no longer listed";
                }

                return peripheral.IsConnected
                    ? null
                    : peripheral.Status + (peripheral.Message is null ? "" : $" — {peripheral.Message}");
            });
    }

    /// <summary>
    /// The match after rw2 refused what registering carried: the keys the twin retried
    /// without stop being kept, and the refusal is recorded where the keys were.
    /// </summary>
    internal static Match Refused(Match match, IEnumerable<string> retriedWithout, string refusal)
    {
        // Keys are compared lowercased, in line with Keeping, which stores kept members
        // lowercased.
        var demoted = retriedWithout.Select(k => k.ToLowerInvariant()).ToHashSet();
        var refused = match.Kept.Where(k => demoted.Contains(k.ToLowerInvariant())).ToArray();

        // When none of the retried keys were kept, the refusal is not recorded.
        if (refused.Length == 0)
        {
            return match;
        }

        return match with
        {
            Kept = [.. match.Kept.Where(k => !demoted.Contains(k.ToLowerInvariant()))],
            NotCovered = [.. match.NotCovered, $"{string.Join(", ", refused)} (rw2 refused: {refusal})"]
        };
    }

    /// <summary>
    /// The match after registering landed on a device already in rw2's roster: nothing rw2
    /// reports contains the kept values, because rw2 offers no reading of a device's
    /// configuration and no edit of one, so they are moved to what is not covered.
    /// </summary>
    internal static Match Unverifiable(Match match)
    {
        if (match.Kept.Count == 0)
        {
            return match;
        }

        return match with
        {
            Kept = Array.Empty<string>(),
            NotCovered = [.. match.NotCovered, $"{string.Join(", ", match.Kept)} (registered by an earlier run; " +
                "rw2 reports no device configuration and has no device PUT, so this twin cannot confirm it)"]
        };
    }

    /// <summary>Registers one device; null when rw2 accepted it, its refusal otherwise.</summary>
    private async Task<string?> Post(string deviceType, string name, IReadOnlyDictionary<string, string> properties)
    {
        var response = await _http.PostAsJsonAsync(
            "/api/peripheral-devices",
            new RegisterDeviceRequest(deviceType, name, new Dictionary<string, string>(properties)));

        return response.IsSuccessStatusCode ? null : await Refusal(response);
    }

    internal static async Task<string> Refusal(HttpResponseMessage response)
    {
        var body = (await response.Content.ReadAsStringAsync()).Trim();
        // For example "400 BadRequest name taken". An empty body leaves no trailing space.
        return $"{(int)response.StatusCode} {response.StatusCode}{(body.Length == 0 ? "" : $" {body}")}";
    }

    /// <summary>rw2's create-device body: a type, a name, and the device's properties.</summary>
    private sealed record RegisterDeviceRequest(string DeviceType, string Name, Dictionary<string, string> Properties);
}
