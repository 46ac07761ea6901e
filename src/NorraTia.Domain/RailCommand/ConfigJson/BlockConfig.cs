namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>Configuration for block marker elements.</summary>
public class BlockMarker
{
    public string Type { get; set; } = string.Empty; // EntryEnabled, LocationEnabled, BothEnabled, ExitEnabled, etc.
    public string Alignment { get; set; } = string.Empty; // Parallel or Opposite
    /// <summary>
    /// Numeric codes: 0 is Follow, 1 and 2 both mean Reverse, 3 is Go In and 4 is Go Out.
    /// </summary>
    public int Direction { get; set; } // 0=Follow, 1/2=Reverse, 3=Go In, 4=Go Out
    public Guid ParentIndicatorId { get; set; }
    public int DistanceMm { get; set; }
    public int RampMm { get; set; }
    public bool ScheduledStopOnly { get; set; }
    // Conditional position formula; only meaningful with Type="Formula".
    public string? PositionFormula { get; set; }
    public System.Collections.Generic.List<Guid> AllowedTrainIds { get; set; } = new();
    public System.Collections.Generic.List<string> AllowedClassifications { get; set; } = new();
    public System.Collections.Generic.List<Guid> AllowedScheduleIds { get; set; } = new();
}

/// <summary>Train-identification sensor-zone tuning.</summary>
public class TrainIdZoneConfig
{
    // Long-entry-sensor bus address; null = automatic.
    public int? DetectionAddress { get; set; }
    // Ids of feedback sensors or feedback groups.
    public System.Collections.Generic.List<Guid> SensorIds { get; set; } = new();
}

/// <summary>Configuration for block elements (DIRO polarity-switch properties).</summary>
public class BlockConfig
{
    public List<BlockMarker> Markers { get; set; } = new();
    public List<Guid> Indicators { get; set; } = new();
    public List<BlockSignalRef> BlockSignals { get; set; } = new();
    /// <summary>
    /// A list of per-entry flags with no key tying it to Markers or Indicators, so any pairing goes
    /// by position.
    /// </summary>
    public List<bool> Bidirectional { get; set; } = new();
    // Polarity-switch properties.
    public bool CriticalSection { get; set; }
    public bool TrainTracking { get; set; }
    public int? MaxSpeedMph { get; set; }
    public int? RestrictedSpeedMph { get; set; }
    // Id of the feedback sensor that releases this block; unset until designated.
    public Guid? ReleaseContactId { get; set; }
    /// <summary>
    /// Null means no train-identification zone is configured for this block.
    /// </summary>
    public TrainIdZoneConfig? TrainIdZone { get; set; }
}

/// <summary>Configuration for control elements (switches, routes, macros, etc.).</summary>
public class ControlElementConfig
{
    public string ControlType { get; set; } = string.Empty;
    public Guid? LinkedElementId { get; set; }
    public List<ElementOperation> Operations { get; set; } = new();
    public string? ActionMode { get; set; } // Toggle, Momentary, Set
    public int? DccAddress { get; set; }
    public ConditionTree? ConditionTree { get; set; } // ComfortZone conditions for visibility/locking
}

/// <summary>Configuration for crossing elements (grade crossings with signal control).</summary>
public class CrossingConfig
{
    public string CrossingType { get; set; } = "RailRail"; // RailRail, RailHighway
    public List<int> SensorAddresses { get; set; } = new(); // Input sensors that trigger crossing signals
    public int? GateAddress { get; set; } // Output address for gate control
    public int? IndicatorAddress { get; set; } // Output address for warning indicator
    public int? WarningTimeMs { get; set; }
    public bool AutoTrigger { get; set; } // Whether detector sensors automatically trigger the crossing
}

/// <summary>Persists the <c>canReverse</c> / <c>reversePorts</c> keys of
/// <c>track_elements.config_json</c> for a switch/crossover node: the single
/// owner of those key names so writer and reader can never drift to
/// different names.</summary>
public static class NodeReversingConfig
{
    public const string CanReverseKey = "canReverse";
    public const string ReversePortsKey = "reversePorts";

    /// <summary>
    /// Same options as AcceptanceOverlayConfig, so both writers emit camelCase into the shared
    /// blob.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Returns <paramref name="existingConfigJson"/> with the reversing
    /// keys set to <paramref name="state"/> (written as a whole — callers compute
    /// the full new state). A null state OMITS the keys; a non-null state writes
    /// <c>canReverse</c> as an explicit bool. Every other key in the blob is
    /// preserved.</summary>
    public static string? Upsert(string? existingConfigJson, NodeReversingState? state)
    {
        // Nothing to write and nothing to remove: leave the blob untouched.
        if (string.IsNullOrWhiteSpace(existingConfigJson) && state is null)
        {
            // Returns the input unchanged, null or whitespace included, rather than normalizing
            // it.
            return existingConfigJson;
        }

        System.Text.Json.Nodes.JsonObject node;
        if (string.IsNullOrWhiteSpace(existingConfigJson))
        {
            node = new System.Text.Json.Nodes.JsonObject();
        }
        else
        {
            try
            {
                node = System.Text.Json.Nodes.JsonNode.Parse(existingConfigJson) as System.Text.Json.Nodes.JsonObject
                    ?? new System.Text.Json.Nodes.JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                // An unreadable existing blob is overwritten rather than
                // propagated — the editor is the authoritative writer.
                node = new System.Text.Json.Nodes.JsonObject();
            }
        }

        if (state is null)
        {
            node.Remove(CanReverseKey);
            node.Remove(ReversePortsKey);
        }
        else
        {
            // CanReverse is always written, false included, because Read treats a missing or
            // non-boolean key as no explicit state.
            node[CanReverseKey] = state.CanReverse;
            // An empty port list omits its key; Read turns a missing key back into an empty list,
            // so the round trip holds.
            if (state.ReversePorts.Count > 0)
            {
                node[ReversePortsKey] = System.Text.Json.JsonSerializer.SerializeToNode(
                    state.ReversePorts.ToList(), Options);
            }
            else
            {
                node.Remove(ReversePortsKey);
            }
        }

        return node.Count == 0 ? null : node.ToJsonString(Options);
    }

    /// <summary>
    /// Reads the reversing keys back from a track element's config_json (the
    /// inverse of <see cref="Upsert"/>): returns the state ONLY when
    /// <c>canReverse</c> is present and a JSON BOOLEAN. Every other shape
    /// (null/empty, no key, non-JSON, non-boolean) means "no explicit state"
    /// and returns null.
    /// </summary>
    public static NodeReversingState? Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !document.RootElement.TryGetProperty(CanReverseKey, out var element)
                || (element.ValueKind != System.Text.Json.JsonValueKind.True
                    && element.ValueKind != System.Text.Json.JsonValueKind.False))
            {
                // Without a boolean canReverse, any reversePorts present are ignored and the node
                // falls back to topology.
                return null;
            }

            // Read ONLY the two reversing keys — the blob also carries
            // other designer-owned keys that a caller merging this back
            // must not drag along.
            var ports = new List<string>();
            if (document.RootElement.TryGetProperty(ReversePortsKey, out var p)
                && p.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in p.EnumerateArray())
                {
                    if (item.ValueKind == System.Text.Json.JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(item.GetString()))
                    {
                        // Ports are kept untrimmed, unlike acceptance values, so Upsert writes
                        // them back exactly as they came.
                        ports.Add(item.GetString()!);
                    }
                }
            }

            return new NodeReversingState(element.GetBoolean(), ports);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// The designer's explicit per-node reversing state. A null state means absent —
/// topology derives the answer; a non-null value is what the designer set.
/// Empty <c>ReversePorts</c> = the empty subset.
/// </summary>
public sealed record NodeReversingState(
    bool CanReverse,
    IReadOnlyList<string> ReversePorts);
