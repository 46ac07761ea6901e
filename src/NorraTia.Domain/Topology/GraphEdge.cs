using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Topology;

/// <summary>
/// Id, endpoints and TrackClass are fixed at construction, so changing a class means a new edge.
/// Signals and Sensors start empty and are never null.
/// </summary>
public class GraphEdge
{
    public Guid Id { get; }
    public Guid SourceNodeId { get; }
    public Guid TargetNodeId { get; }
    /// <summary>
    /// Feeds BlockElementTypeResolver (case-insensitive parse) and TrackClassDefaults.Get
    /// (case-insensitive lookup).
    /// </summary>
    public string TrackClass { get; }          // e.g. "Main", "Yard", "Industry"
    public bool IsBidirectional { get; set; } = true;
    public List<SignalOnEdge> Signals { get; } = new();
    public List<SensorOnEdge> Sensors { get; } = new();
    public int? LengthMm { get; set; }
    public int? MaxSpeedMph { get; set; }       // Speed limit in MPH.

    // ── Port bindings ──────────────────────────────────────

    /// <summary>
    /// Source port name — must match a <see cref="RSPPort"/>.Name on the source node.
    /// Null for unbound edges.
    /// </summary>
    public string? SourcePortName { get; set; }

    /// <summary>
    /// Target port name — must match a <see cref="RSPPort"/>.Name on the target node.
    /// Null for unbound edges.
    /// </summary>
    public string? TargetPortName { get; set; }

    /// <summary>
    /// Transport mode for this connection.
    /// </summary>
    public TransportMode TransportMode { get; set; }

    /// <summary>
    /// True when this edge has explicit port bindings.
    /// </summary>
    public bool HasPortBindings =>
        SourcePortName != null && TargetPortName != null;

    /// <summary>
    /// trackClass is not checked here. A null or unknown class is skipped by the resolver.
    /// </summary>
    public GraphEdge(Guid id, Guid sourceNodeId, Guid targetNodeId, string trackClass)
    {
        Id = id;
        SourceNodeId = sourceNodeId;
        TargetNodeId = targetNodeId;
        TrackClass = trackClass;
    }
}
