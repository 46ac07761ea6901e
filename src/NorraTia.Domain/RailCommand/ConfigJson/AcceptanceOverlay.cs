using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>
/// Designer-set acceptance rules for an industry track.
///
/// Stored in <c>track_elements.config_json</c> under three sibling keys, the same
/// flat layout as <see cref="NodeReversingConfig"/>:
/// <code>
///   "acceptedCarTypes": ["BL", "IM"],     // omitted / empty -> accept all
///   "acceptedRoads":    ["BNSF"],         // omitted / empty -> accept all
///   "lengthCapacity":   2700              // positive mm; omitted -> unlimited
/// </code>
///
/// An empty / omitted list or an omitted capacity is the permissive default, so
/// an industry whose designer set nothing accepts every car.
/// </summary>
public sealed record AcceptanceOverlay(
    IReadOnlyList<string> AcceptedCarTypes,
    IReadOnlyList<string> AcceptedRoads,
    int? LengthCapacityMm)
{
    /// <summary>
    /// The "no overlay configured" value: accepts every type and road, no
    /// capacity limit.
    /// </summary>
    public static readonly AcceptanceOverlay AcceptAll = new(Array.Empty<string>(), Array.Empty<string>(), null);

    /// <summary>
    /// Matching ignores case, so "bl" accepts a car listed as "BL".
    /// </summary>
    public bool AcceptsCarType(string aarCarType) =>
        AcceptedCarTypes.Count == 0 // empty set = accept all (the designer did not configure this)
        || AcceptedCarTypes.Any(t => string.Equals(t, aarCarType, StringComparison.OrdinalIgnoreCase));

    public bool AcceptsRoad(string road) =>
        AcceptedRoads.Count == 0 // empty set = accept all (the designer did not configure this)
        || AcceptedRoads.Any(r => string.Equals(r, road, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when <paramref name="carLengthMm"/> still fits beside the cars
    /// already spotted on the siding's spur. No capacity configured = always fits.</summary>
    public bool AcceptsLength(decimal alreadySpottedMm, decimal carLengthMm) =>
        LengthCapacityMm is not > 0 // no capacity configured = unlimited siding
        || alreadySpottedMm + carLengthMm <= LengthCapacityMm.Value;
}

/// <summary>
/// The designer vocabulary for acceptance config — the single owner of the keys
/// the editor writes and the spotting gate reads, and of the merge the editor
/// persists with.
/// </summary>
public static class AcceptanceOverlayConfig
{
    /// <summary>
    /// These key names are shared by the editor's writer and the spotting reader; renaming one
    /// orphans the values already stored.
    /// </summary>
    public const string AcceptedCarTypesKey = "acceptedCarTypes";
    public const string AcceptedRoadsKey = "acceptedRoads";
    public const string LengthCapacityKey = "lengthCapacity";

    /// <summary>
    /// Case-insensitive property names so reads tolerate keys written in a different case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Reads the overlay from a track element's config_json. Permissive by design:
    /// null/empty JSON, non-object root, an absent key, or a null/non-array/non-string/
    /// non-number value all collapse to the empty/default for that field — a
    /// malformed or absent value is NEVER a spotting error.
    /// </summary>
    public static AcceptanceOverlay Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return AcceptanceOverlay.AcceptAll;
        }

        try
        {
            using var document = JsonDocument.Parse(configJson);
            // A JSON array or scalar root carries no acceptance keys, so it reads as accept-all
            // rather than an error.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return AcceptanceOverlay.AcceptAll;
            }

            var types = ReadStringArray(document.RootElement, AcceptedCarTypesKey);
            var roads = ReadStringArray(document.RootElement, AcceptedRoadsKey);
            // A capacity that is zero, negative, fractional or beyond Int32 reads as unlimited.
            var capacity = ReadPositiveInt(document.RootElement, LengthCapacityKey);

            return new AcceptanceOverlay(types, roads, capacity);
        }
        catch (JsonException)
        {
            return AcceptanceOverlay.AcceptAll;
        }
    }

    /// <summary>
    /// Returns <paramref name="existingConfigJson"/> with the acceptance keys set
    /// to <paramref name="overlay"/> (a full replace: an empty set OMITS its key,
    /// a missing or non-positive capacity omits the key). Every other key is left
    /// untouched — the overlay never clobbers unrelated config (including the
    /// sibling canReverse/reversePorts keys).
    /// </summary>
    public static string? Upsert(string? existingConfigJson, AcceptanceOverlay? overlay)
    {
        // Nothing to write and nothing already there: leave the blob untouched
        // (no spurious JSON rewrite).
        if (string.IsNullOrWhiteSpace(existingConfigJson) && (overlay is null || (overlay.AcceptedCarTypes.Count == 0 && overlay.AcceptedRoads.Count == 0 && overlay.LengthCapacityMm is null)))
        {
            return existingConfigJson;
        }

        JsonObject node;
        if (string.IsNullOrWhiteSpace(existingConfigJson))
        {
            node = new JsonObject();
        }
        else
        {
            try
            {
                // A valid non-object root, such as an array, is replaced by an empty object and
                // its content is lost.
                node = JsonNode.Parse(existingConfigJson) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                // An unreadable existing blob is overwritten rather than
                // propagated — the editor is the authoritative writer.
                node = new JsonObject();
            }
        }

        if (overlay is null || overlay.AcceptedCarTypes.Count == 0)
        {
            node.Remove(AcceptedCarTypesKey);
        }
        else
        {
            node[AcceptedCarTypesKey] = JsonSerializer.SerializeToNode(overlay.AcceptedCarTypes.ToList(), Options);
        }

        if (overlay is null || overlay.AcceptedRoads.Count == 0)
        {
            node.Remove(AcceptedRoadsKey);
        }
        else
        {
            node[AcceptedRoadsKey] = JsonSerializer.SerializeToNode(overlay.AcceptedRoads.ToList(), Options);
        }

        // A non-positive capacity is written as absent, matching Read, which treats it as
        // unlimited anyway.
        if (overlay?.LengthCapacityMm is > 0)
        {
            node[LengthCapacityKey] = overlay.LengthCapacityMm.Value;
        }
        else
        {
            node.Remove(LengthCapacityKey);
        }

        // An object left empty is stored as null, not "{}", so a cleared overlay leaves no blob
        // behind.
        return node.Count == 0 ? null : node.ToJsonString(Options);
    }

    private static IReadOnlyList<string> ReadStringArray(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var values = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            // Blank and non-string entries are dropped and the rest trimmed; an array holding only
            // blanks reads as empty, so it accepts all.
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            {
                values.Add(item.GetString()!.Trim());
            }
        }

        return values;
    }

    private static int? ReadPositiveInt(JsonElement root, string key)
    {
        // TryGetInt32 fails on fractional or out-of-range numbers, so 2700.5 becomes null as well.
        if (!root.TryGetProperty(key, out var element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt32(out var value)
            || value <= 0)
        {
            return null;
        }

        return value;
    }
}
