/*
 * Turns flat node and edge records into a TrackGraph for one layout, adding all nodes first and
 * then all edges, each copying its plain fields across. The JSON text fields are parsed here;
 * blank text gives no config and empty port and route lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Topology;

/// <summary>
/// Builds a <see cref="TrackGraph"/> from the flat node and edge transfer shapes, reading each
/// node's config, ports and internal routes from their JSON text.
/// </summary>
public static class TrackGraphBuilder
{
    /// <summary>
    /// Web defaults match property names regardless of case, and the string enum converter lets
    /// enum values in port and route JSON be written by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static TrackGraph Build(Guid layoutId, IEnumerable<NodeDto> nodes, IEnumerable<EdgeDto> edges)
    {
        var graph = new TrackGraph(layoutId);
        foreach (var n in nodes)
        {
            // Config is parsed into a raw JsonElement without JsonOptions. Malformed text in any
            // of the three JSON fields makes the serializer throw, which stops the build.
            graph.AddNode(new GraphNode(n.Id, n.Name, n.NodeType)
            {
                GridX = n.GridX,
                GridY = n.GridY,
                WorldX = n.WorldX,
                WorldY = n.WorldY,
                WorldZ = n.WorldZ,
                MaxSpeedMph = n.MaxSpeedMph,
                IsNetworkGateway = n.IsNetworkGateway,
                IsModuleBoundary = n.IsModuleBoundary,
                Config = string.IsNullOrWhiteSpace(n.ConfigJson) ? null : JsonSerializer.Deserialize<JsonElement>(n.ConfigJson),
                Ports = Read<List<RSPPort>>(n.PortsJson) ?? new(),
                InternalRoutes = Read<List<RSPInternalRoute>>(n.InternalRoutesJson) ?? new(),
            });
        }

        foreach (var e in edges)
        {
            graph.AddEdge(new GraphEdge(e.Id, e.SourceNodeId, e.TargetNodeId, e.TrackClass)
            {
                IsBidirectional = e.IsBidirectional,
                LengthMm = e.LengthMm,
                MaxSpeedMph = e.MaxSpeedMph,
                SourcePortName = e.SourcePortName,
                TargetPortName = e.TargetPortName,
                TransportMode = e.TransportMode,
            });
        }

        return graph;
    }

    /// <summary>
    /// Blank text returns default, and the JSON literal null also deserializes to null, so the
    /// callers' fallback to a new list covers both cases.
    /// </summary>
    private static T? Read<T>(string? json) =>
        string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, JsonOptions);
}
