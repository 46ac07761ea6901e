/*
 * Decides which state each route through a crossing needs and keeps a list of those requirements
 * under one key of a cell's JSON config. CrossingRequiredState treats a node as a slip when any of
 * its route names starts with "Slip". On such a node, slip routes need Thrown and other routes
 * need Closed. CrossingStateConfig.Upsert rewrites only the requiredCrossingRoutes key and keeps
 * every other key. Read turns the array back into records and yields an empty list instead of
 * failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RailCommand.ConfigJson;

public sealed record RequiredCrossingRoute(Guid CrossingCellId, string FromPort, string ToPort, string RouteName, string RequiredState);

/// Derivation rule for the states a generic crossing's slips must assume.
public static class CrossingRequiredState
{
    public const string ConfigKey = "requiredCrossingRoutes";

    const string SlipRoutePrefix = "Slip";

    /// <summary>
    /// Case-insensitive prefix test: "slipA" and "SLIP_B" match, "Straight" does not, and null or
    /// empty never matches.
    /// </summary>
    public static bool IsSlipRoute(string? routeName) =>
        !string.IsNullOrEmpty(routeName)
        && routeName.StartsWith(SlipRoutePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty sequence gives false, so a node with no named routes is not a slip.
    /// </summary>
    public static bool IsSlipNode(IEnumerable<string?> routeNames) =>
        routeNames.Any(IsSlipRoute);

    public static string? ForRoute(string? routeName, bool nodeIsSlip)
    {
        if (!nodeIsSlip) return null;
        // For example, "SlipEast" gives Thrown and "Diagonal" gives Closed; a non-slip node gets
        // null for every route.
        return IsSlipRoute(routeName) ? "Thrown" : "Closed";
    }
}

/// Round-trips the requiredCrossingRoutes array inside a cell's configJson
public static class CrossingStateConfig
{
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    sealed class Bag
    {
        public List<RequiredCrossingRoute> RequiredCrossingRoutes { get; set; } = new();
    }

    public static string? Upsert(string? existingConfigJson, IReadOnlyList<RequiredCrossingRoute>? routes)
    {
        var clearing = routes is null || routes.Count == 0;
        // With nothing to store and nothing to remove, the input comes back as is, so null stays
        // null and a blank string is not turned into "{}".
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
                // A root that is not an object, such as an array or the literal null, is replaced
                // by an empty object, and so is malformed JSON below, dropping its content.
                obj = JsonNode.Parse(existingConfigJson) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                obj = new JsonObject();
            }
        }

        if (clearing)
        {
            obj.Remove(CrossingRequiredState.ConfigKey);
        }
        else
        {
            obj[CrossingRequiredState.ConfigKey] = JsonSerializer.SerializeToNode(routes!.ToList(), Options);
        }

        // A config left with no keys collapses to null instead of "{}".
        return obj.Count == 0 ? null : obj.ToJsonString(Options);
    }

    public static IReadOnlyList<RequiredCrossingRoute> Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return Array.Empty<RequiredCrossingRoute>();
        try
        {
            var bag = JsonSerializer.Deserialize<Bag>(configJson, Options);
            // Null when the JSON is the literal null or the key holds null; a missing key leaves
            // Bag's empty default list.
            return bag?.RequiredCrossingRoutes ?? (IReadOnlyList<RequiredCrossingRoute>)Array.Empty<RequiredCrossingRoute>();
        }
        catch (JsonException)
        {
            return Array.Empty<RequiredCrossingRoute>();
        }
    }
}
