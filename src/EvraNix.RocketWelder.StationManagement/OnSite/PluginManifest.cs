using System.Text.Json;
using System.Text.Json.Nodes;
using JetBrains.Annotations;

namespace EvraNix.RocketWelder.StationManagement.OnSite;

/// <summary>
/// One entry of a station's plugin manifest: an installed plugin's Id and its exact Version.
/// The manifest lives in the "Plugins" array of the station's appsettings.runtime.json.
/// </summary>
[PublicAPI]
public sealed record PluginEntry(string Id, string Version);

/// <summary>
/// Reads, writes and reconciles the "Plugins" array of a station's appsettings.runtime.json.
/// </summary>
public static class PluginManifest
{
    public static IReadOnlyList<PluginEntry> FromRuntimeSettings(string json)
    {
        // A document with no "Plugins" key throws rather than reading as an empty manifest, so an
        // empty manifest has to be written as [].
        var plugins = JsonNode.Parse(json)?["Plugins"]?.AsArray()
                      ?? throw new InvalidOperationException("the station's appsettings.runtime.json has no Plugins array");
        // Entries keep the file's order, and duplicate entries stay duplicated.
        return [.. plugins.Select(p => new PluginEntry(
            (string?)p?["Id"] ?? throw new InvalidOperationException($"a Plugins entry has no Id: {p?.ToJsonString()}"),
            (string?)p?["Version"] ?? throw new InvalidOperationException($"a Plugins entry has no Version: {p?.ToJsonString()}")))];
    }

    public static string RuntimeSettings(IReadOnlyList<PluginEntry> manifest)
    {
        var doc = new JsonObject
        {
            ["Plugins"] = new JsonArray(manifest.Select(e => new JsonObject
                { ["Id"] = e.Id, ["Version"] = e.Version }).ToArray())
        };
        // Only "Plugins" is written, so no other setting is carried by this text.
        return doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The full reconcile, both directions: every manifest entry must be installed —
    /// {pluginsDir}/&lt;Id&gt;/&lt;Version&gt;/&lt;Id&gt;.dll non-empty — and every directory under
    /// pluginsDir must be accounted for by the manifest. Returns one message per mismatch.
    /// </summary>
    public static IReadOnlyList<string> Mismatches(IReadOnlyList<PluginEntry> manifest, string pluginsDir)
    {
        var problems = new List<string>();
        foreach (var entry in manifest)
        {
            var dll = new FileInfo(Path.Combine(pluginsDir, entry.Id, entry.Version, entry.Id + ".dll"));
            // A zero-length dll counts as not installed and gets the same message as a missing
            // one.
            if (!dll.Exists || dll.Length == 0) problems.Add($"{entry.Id} {entry.Version} is in the manifest, but {entry.Id}/{entry.Version}/{entry.Id}.dll is not on disk");
        }
        // Ids are compared ordinally, so two Ids that differ only in case are different plugins.
        // The disk side is checked by Id only, so an extra version folder under a listed Id is not
        // reported.
        var manifested = manifest.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        // When pluginsDir does not exist, no "on disk" messages are added, and every manifest
        // entry has already been reported as missing above.
        if (Directory.Exists(pluginsDir))
            foreach (var id in Directory.GetDirectories(pluginsDir).Select(Path.GetFileName))
                if (!manifested.Contains(id)) problems.Add($"{id} is on disk, but not in the manifest");
        return problems;
    }
}
