/*
 * Plain configuration shapes for routes, signals, turnouts, staging, streets and turntables, built
 * from shared pieces such as ElementOperation, ConditionTree and PositionControlConfig. Their list
 * properties start empty rather than null. Two static helpers, SpurScheduleConfig and
 * TrainDescriptionConfig, each manage a single GUID link inside a cell's JSON config. Read
 * inspects the config read-only with JsonDocument, while Upsert edits it as a mutable JsonObject
 * so unrelated keys survive. Both treat Guid.Empty as no link, and Read returns null rather than
 * throwing on blank, malformed or non-object JSON.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>
/// Groups the track cells a route covers, its turnout requirements, the operations run on activate
/// and on deactivate, and an optional condition tree; both block ids stay null when unset.
/// </summary>
public class RouteConfig
{
    public List<Guid> TrackPath { get; set; } = new();
    public List<TurnoutStateRequirement> TurnoutStates { get; set; } = new();
    public List<ElementOperation> ActivateOperations { get; set; } = new();
    public List<ElementOperation> DeactivateOperations { get; set; } = new();
    public int DelayBetweenTurnoutsMs { get; set; }
    public Guid? StartBlockId { get; set; }
    public Guid? DestinationBlockId { get; set; }
    public ConditionTree? ConditionTree { get; set; }
}

/// <summary>
/// One action aimed at another element by id with an integer state; reused by RouteConfig,
/// StreetConfig, StateOperations and TurntableTrackExit.
/// </summary>
public class ElementOperation
{
    public Guid TargetElementId { get; set; }
    public int DesiredState { get; set; }
    public bool Lock { get; set; }
    public int DelayMs { get; set; }
}

/// <summary>
/// Recursive node: Children holds nested ConditionTree nodes and, unlike the list properties
/// elsewhere here, is nullable with no default, so a leaf may carry null; ElementId, RequiredState
/// and ExpectedValue are all optional.
/// </summary>
public class ConditionTree
{
    public string Type { get; set; } = string.Empty;
    public Guid? ElementId { get; set; }
    public int? RequiredState { get; set; }
    public string? ExpectedValue { get; set; }
    public List<ConditionTree>? Children { get; set; }
}

public class StateFeedback
{
    public int State { get; set; }
    public int FeedbackAddress { get; set; }
    public int ExpectedState { get; set; }
}

/// <summary>
/// Shared by SignalConfig and TurnoutConfig; PerStateFeedback holds StateFeedback entries, each
/// pairing a state number with a feedback address and an expected state.
/// </summary>
public class PositionControlConfig
{
    public bool Enabled { get; set; }
    public int DelayMs { get; set; }
    public bool FeedbackEnabled { get; set; }
    public List<StateFeedback> PerStateFeedback { get; set; } = new();
    public string FailureAction { get; set; } = string.Empty;
}

public class SpeedLimit
{
    public int State { get; set; }
    public int MaxSpeedMph { get; set; }
}

/// <summary>
/// Pairs a state number with the operations listed for it; TurnoutConfig keeps a list of these.
/// </summary>
public class StateOperations
{
    public int State { get; set; }
    public List<ElementOperation> Operations { get; set; } = new();
}

public class BlockSignalRef
{
    public Guid SignalElementId { get; set; }
    public string SignalType { get; set; } = string.Empty;
    public int Direction { get; set; }
}

public class TurnoutStateRequirement
{
    public Guid TurnoutId { get; set; }
    public int RequiredState { get; set; }
}

public class SignalRequest
{
    public int State { get; set; }
    public bool RequestYellow { get; set; }
}

public class SignalConfig
{
    public string SignalStyle { get; set; } = string.Empty;
    public int AspectCount { get; set; }
    public int DccAddress { get; set; }
    public bool StopRestricted { get; set; }
    public PositionControlConfig? PositionControl { get; set; }
    public ConditionTree? ConditionTree { get; set; }
}

/// Helpers for the optional spur-schedule link on a cell's configJson blob
public static class SpurScheduleConfig
{
    public const string ConfigKey = "spurScheduleId";

    static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static Guid? Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(configJson);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty(ConfigKey, out var value)) return null;
            if (value.ValueKind != System.Text.Json.JsonValueKind.String) return null;
            // Guid.TryParse accepts the usual textual forms; a parse failure and Guid.Empty both
            // read as no link, matching Upsert, which removes the key for Guid.Empty.
            return Guid.TryParse(value.GetString(), out var guid) && guid != Guid.Empty ? guid : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// Writes or clears the spur-schedule link while preserving unrelated config fields
    public static string? Upsert(string? existingConfigJson, Guid? spurScheduleId)
    {
        // Null and Guid.Empty both mean clear, so a value written here never reads back as an
        // empty GUID.
        var clearing = spurScheduleId is null || spurScheduleId == Guid.Empty;
        if (string.IsNullOrWhiteSpace(existingConfigJson) && clearing) return existingConfigJson;

        System.Text.Json.Nodes.JsonObject obj;
        if (string.IsNullOrWhiteSpace(existingConfigJson))
        {
            obj = new System.Text.Json.Nodes.JsonObject();
        }
        else
        {
            try
            {
                // A non-object root or the JSON null literal becomes an empty object, so its
                // previous content is dropped, as with malformed text below.
                obj = System.Text.Json.Nodes.JsonNode.Parse(existingConfigJson) as System.Text.Json.Nodes.JsonObject
                    ?? new System.Text.Json.Nodes.JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                obj = new System.Text.Json.Nodes.JsonObject();
            }
        }

        if (clearing)
        {
            obj.Remove(ConfigKey);
        }
        else
        {
            // Stored as a string in Guid's default hyphenated form, which Read's TryParse accepts.
            obj[ConfigKey] = spurScheduleId!.Value.ToString();
        }

        // If removing the key leaves nothing, the result is null rather than "{}".
        return obj.Count == 0 ? null : obj.ToJsonString(Options);
    }
}

/// Helpers for the optional train-description link on a route cell's configJson blob
public static class TrainDescriptionConfig
{
    /// <summary>
    /// Same read and write rules as SpurScheduleConfig, applied to the trainDescriptionId key
    /// instead.
    /// </summary>
    public const string ConfigKey = "trainDescriptionId";

    static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static Guid? Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(configJson);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty(ConfigKey, out var value)) return null;
            if (value.ValueKind != System.Text.Json.JsonValueKind.String) return null;
            return Guid.TryParse(value.GetString(), out var guid) && guid != Guid.Empty ? guid : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// Writes or clears the train-description link while preserving unrelated config fields
    public static string? Upsert(string? existingConfigJson, Guid? trainDescriptionId)
    {
        var clearing = trainDescriptionId is null || trainDescriptionId == Guid.Empty;
        if (string.IsNullOrWhiteSpace(existingConfigJson) && clearing) return existingConfigJson;

        System.Text.Json.Nodes.JsonObject obj;
        if (string.IsNullOrWhiteSpace(existingConfigJson))
        {
            obj = new System.Text.Json.Nodes.JsonObject();
        }
        else
        {
            try
            {
                obj = System.Text.Json.Nodes.JsonNode.Parse(existingConfigJson) as System.Text.Json.Nodes.JsonObject
                    ?? new System.Text.Json.Nodes.JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                obj = new System.Text.Json.Nodes.JsonObject();
            }
        }

        if (clearing)
        {
            obj.Remove(ConfigKey);
        }
        else
        {
            obj[ConfigKey] = trainDescriptionId!.Value.ToString();
        }

        return obj.Count == 0 ? null : obj.ToJsonString(Options);
    }
}

public class StagingConfig
{
    public List<string> TrackNames { get; set; } = new();
    public string? EntryBlockName { get; set; }
    public string? ExitBlockName { get; set; }
    /// <summary>
    /// Defaults to "FIFO"; this class does not validate the string.
    /// </summary>
    public string Mode { get; set; } = "FIFO";
}

public class StreetConfig
{
    public int? DccAddress { get; set; }
    public List<ElementOperation> Operations { get; set; } = new();
    public string? LinkedBlockName { get; set; }
    public bool HasRailroadCrossing { get; set; }
    /// <summary>
    /// Defaults to "Straight", and ConditionTree is optional.
    /// </summary>
    public string StreetType { get; set; } = "Straight";
    public ConditionTree? ConditionTree { get; set; }
}

public class TurnoutConfig
{
    public string TurnoutType { get; set; } = string.Empty;
    public int DccAddress { get; set; }
    /// <summary>
    /// Optional second address that stays null when unset, unlike DccAddress, which defaults to 0.
    /// </summary>
    public int? DccAddress2 { get; set; }
    public bool PulseMode { get; set; }
    public int SwitchTimeMs { get; set; }
    public int NormalState { get; set; }
    public int OutputConfiguration { get; set; }
    public PositionControlConfig? PositionControl { get; set; }
    public List<SpeedLimit> SpeedLimits { get; set; } = new();
    public List<SignalRequest> SignalRequests { get; set; } = new();
    public List<StateOperations> OperationsOnState { get; set; } = new();
    public ConditionTree? ConditionTree { get; set; }
}

/// <summary>
/// Operations reuses ElementOperation, and TrackElementId stays null when no track element is
/// linked.
/// </summary>
public class TurntableTrackExit
{
    public string Name { get; set; } = string.Empty;
    public int Position { get; set; }
    public bool Enabled { get; set; }
    public List<ElementOperation> Operations { get; set; } = new();
    public int OppositePosition { get; set; }
    public Guid? TrackElementId { get; set; }
}

/// <summary>
/// A named range given by BeginPosition and EndPosition; this class enforces no order between them.
/// </summary>
public class TurntableSegment
{
    public string Name { get; set; } = string.Empty;
    public int BeginPosition { get; set; }
    public int EndPosition { get; set; }
}

/// <summary>
/// Both indicator ids are optional GUIDs, while FeedbackAddress and FeedbackAddressCount are plain
/// integers with no range check here.
/// </summary>
public class TurntableFeedback
{
    public Guid? FeedbackIndicatorId { get; set; }
    public int FeedbackAddress { get; set; }
    public int FeedbackAddressCount { get; set; }
    public Guid? BridgeOccupancyIndicatorId { get; set; }
}
