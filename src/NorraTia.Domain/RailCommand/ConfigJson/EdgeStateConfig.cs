/*
 * Works out whether an edge running through a turnout needs it Closed or Thrown, and keeps those
 * requirements under the requiredTurnoutStates key of a cell's JSON config. ForPort compares the
 * edge's port with the turnout's continuing route. ReadContinuingRoute supplies that route from
 * the turnout cell's own config, and a null from there falls back to "Normal". Upsert and Read
 * keep unrelated keys, remove the key for an empty list and read blank or malformed input as an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RailCommand.ConfigJson;

public sealed record RequiredTurnoutState(Guid TurnoutCellId, string Port, string RequiredState);

/// Derivation rule for the state an embedded turnout on an edge must assume.
public static class TurnoutRequiredState
{
    public const string Closed = "Closed";
    public const string Thrown = "Thrown";
    public const string TrunkPort = "Trunk";
    public const string DefaultContinuingRoute = "Normal";
    public const string ConfigKey = "requiredTurnoutStates";

    public static string? ForPort(string? portName, string? continuingRoute)
    {
        // The trunk, in any letter case, or an unnamed port imposes no state.
        if (string.IsNullOrEmpty(portName) || string.Equals(portName, TrunkPort, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var continuing = string.IsNullOrWhiteSpace(continuingRoute) ? DefaultContinuingRoute : continuingRoute;
        // For example, with no continuing route, port "normal" gives Closed and "Reverse" gives
        // Thrown; with continuing route "Left", port "Normal" gives Thrown.
        return string.Equals(portName, continuing, StringComparison.OrdinalIgnoreCase) ? Closed : Thrown;
    }
}

/// Round-trips the requiredTurnoutStates array inside a cell's configJson
public static class EdgeStateConfig
{
    const string ContinuingRouteKey = "continuingRoute";

    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    sealed class Bag
    {
        public List<RequiredTurnoutState> RequiredTurnoutStates { get; set; } = new();
    }

    public static string? Upsert(string? existingConfigJson, IReadOnlyList<RequiredTurnoutState>? states)
    {
        var clearing = states is null || states.Count == 0;
        // Same shortcut as the crossing version: no existing config and nothing to write returns
        // the input unchanged, and an emptied object collapses to null below.
        if (string.IsNullOrWhiteSpace(existingConfigJson) && clearing) return existingConfigJson;

        JsonObject obj;
        if (string.IsNullOrWhiteSpace(existingConfigJson))
        {
            obj = new JsonObject();
        }
        else
        {
            try
            {
                obj = JsonNode.Parse(existingConfigJson) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                obj = new JsonObject();
            }
        }

        if (clearing)
        {
            obj.Remove(TurnoutRequiredState.ConfigKey);
        }
        else
        {
            obj[TurnoutRequiredState.ConfigKey] = JsonSerializer.SerializeToNode(states!.ToList(), Options);
        }

        return obj.Count == 0 ? null : obj.ToJsonString(Options);
    }

    public static IReadOnlyList<RequiredTurnoutState> Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return Array.Empty<RequiredTurnoutState>();
        try
        {
            var bag = JsonSerializer.Deserialize<Bag>(configJson, Options);
            return bag?.RequiredTurnoutStates ?? (IReadOnlyList<RequiredTurnoutState>)Array.Empty<RequiredTurnoutState>();
        }
        catch (JsonException)
        {
            return Array.Empty<RequiredTurnoutState>();
        }
    }

    public static string? ReadContinuingRoute(string? cellConfigJson)
    {
        if (string.IsNullOrWhiteSpace(cellConfigJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(cellConfigJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Only a string value counts; a missing key, a number or JSON null yields null, which
            // ForPort treats as the default "Normal".
            return doc.RootElement.TryGetProperty(ContinuingRouteKey, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
