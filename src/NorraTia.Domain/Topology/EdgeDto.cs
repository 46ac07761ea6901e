/*
 * Mutable, all-settable carrier for one edge's fields, parallel to GraphEdge but without its
 * signal and sensor lists and with configuration held as a JSON string.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Topology;

public class EdgeDto
{
    public Guid Id { get; set; }
    public Guid SourceNodeId { get; set; }
    public Guid TargetNodeId { get; set; }
    /// <summary>
    /// Defaults to "Main", which is a key in the TrackClassDefaults registry.
    /// </summary>
    public string TrackClass { get; set; } = "Main";
    public bool IsBidirectional { get; set; } = true;
    public int? LengthMm { get; set; }

    /// <summary>Speed limit in MPH.</summary>
    public int? MaxSpeedMph { get; set; }

    public string? ConfigJson { get; set; }

    // ── Port bindings ────────────────────────────────────────
    public string? SourcePortName { get; set; }
    public string? TargetPortName { get; set; }
    public TransportMode TransportMode { get; set; }
}
