using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// An edge in the layout graph representing a track segment.
/// Contains geometry and metadata for track topology, plus the
/// source/target port names linking it port-to-port.
/// </summary>
public class LayoutGraphEdge : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public Guid SourceNodeId { get; private set; }
    public Guid TargetNodeId { get; private set; }

    /// <summary>
    /// Geometry type: Straight, Arc, Spline.
    /// </summary>
    public string GeometryType { get; private set; } = "Straight";

    /// <summary>
    /// Track classification: Main, Branch, Siding, Yard, Industry,
    /// Staging, Interchange, Lead, Runaround.
    /// </summary>
    public string TrackClass { get; private set; } = "Main";

    /// <summary>
    /// Whether traffic can flow in both directions on this track segment.
    /// </summary>
    public bool IsBidirectional { get; private set; } = true;

    /// <summary>
    /// Length of the edge in millimetres, or null if not measured.
    /// </summary>
    public int? LengthMm { get; private set; }

    /// <summary>
    /// Maximum speed in mph for this track segment; null if not set.
    /// </summary>
    public int? MaxSpeedMph { get; private set; }

    /// <summary>
    /// Radius for Arc geometry, in millimeters. Null when not set.
    /// </summary>
    public decimal? RadiusMm { get; private set; }

    /// <summary>
    /// Arc angle in degrees for Arc geometry. Null when not set.
    /// </summary>
    public decimal? ArcAngleDeg { get; private set; }

    /// <summary>
    /// Grade percentage for elevation change along this edge: positive
    /// for uphill toward the target, negative for downhill, 0 for flat track.
    /// Stored as a decimal (e.g. 2.5 for 2.5% grade, -1.25 for -1.25%).
    /// </summary>
    public decimal GradePct { get; private set; }

    /// <summary>
    /// Manufacturer part code linking this track segment to a catalog entry.
    /// </summary>
    public string? ManufacturerPartCode { get; private set; }

    /// <summary>
    /// Geometry data as JSON: <c>[[x1,y1],[x2,y2],...]</c>.
    /// Nullable for edges that don't yet carry explicit geometry.
    /// </summary>
    public string? GeometryJson { get; private set; }

    /// <summary>
    /// Edge configuration as JSON; stored verbatim.
    /// </summary>
    public string? ConfigJson { get; private set; }

    /// <summary>
    /// Operational status of this edge.
    /// </summary>
    public OperationalStatus OperationalStatus { get; private set; }

    /// <summary>
    /// Name of the source port. Nullable for edges without port information.
    /// </summary>
    public string? SourcePortName { get; private set; }

    /// <summary>
    /// Name of the target port. Nullable for edges without port information.
    /// </summary>
    public string? TargetPortName { get; private set; }

    /// <summary>
    /// Transport mode of this edge.
    /// </summary>
    public TransportMode TransportMode { get; private set; }
    public virtual LayoutGraphNode? SourceNode { get; private set; }
    public virtual LayoutGraphNode? TargetNode { get; private set; }

    /// <summary>
    /// This private constructor leaves GeometryType "Straight", TrackClass "Main" and
    /// IsBidirectional true. OperationalStatus and TransportMode hold their enum default values.
    /// </summary>
    private LayoutGraphEdge() { }

    /// <summary>
    /// Valid geometry types for layout graph edges, matched case-insensitively
    /// and normalized to PascalCase.
    /// </summary>
    private static readonly Dictionary<string, string> ValidGeometryTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Straight"] = "Straight",
        ["Arc"] = "Arc",
        ["Spline"] = "Spline"
    };

    /// <summary>
    /// Valid track classes for layout graph edges, matched case-insensitively
    /// and normalized to PascalCase.
    /// </summary>
    private static readonly Dictionary<string, string> ValidTrackClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Main"] = "Main",
        ["Branch"] = "Branch",
        ["Siding"] = "Siding",
        ["Yard"] = "Yard",
        ["Industry"] = "Industry",
        ["Staging"] = "Staging",
        ["Interchange"] = "Interchange",
        ["Lead"] = "Lead",
        ["Runaround"] = "Runaround"
    };

    public static LayoutGraphEdge Create(
        Guid layoutId,
        Guid organizationId,
        Guid sourceNodeId,
        Guid targetNodeId,
        string geometryType,
        string trackClass,
        int? lengthMm,
        int? maxSpeedMph)
    {
        // A self-loop is rejected only at creation; nothing else in this class changes the node
        // ids afterwards.
        if (sourceNodeId == targetNodeId)
            throw new ArgumentException("Source and target cannot be the same node");

        // Validate and normalize geometry type
        if (!ValidGeometryTypes.TryGetValue(geometryType, out var normalizedGeometryType))
            throw new ArgumentException($"Invalid geometry type: {geometryType}", nameof(geometryType));

        // Validate and normalize track class
        if (!ValidTrackClasses.TryGetValue(trackClass, out var normalizedTrackClass))
            throw new ArgumentException($"Invalid track class: {trackClass}", nameof(trackClass));

        // Null means "not measured" and is allowed; zero and negative values are rejected. The
        // same rule applies in SetLengthMm and UpdateDetails.
        if (lengthMm.HasValue && lengthMm.Value <= 0)
            throw new ArgumentException("Edge length must be positive", nameof(lengthMm));

        // Null means "no limit set"; zero and negative values are rejected.
        if (maxSpeedMph.HasValue && maxSpeedMph.Value <= 0)
            throw new ArgumentException("Max speed must be positive", nameof(maxSpeedMph));

        // Arc radius and angle, grade, ports and JSON payloads are not set here; they start null
        // or zero until their setters are called.
        return new LayoutGraphEdge
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SourceNodeId = sourceNodeId,
            TargetNodeId = targetNodeId,
            // Store normalized PascalCase values (internal casing convention)
            GeometryType = normalizedGeometryType,
            TrackClass = normalizedTrackClass,
            LengthMm = lengthMm,
            MaxSpeedMph = maxSpeedMph,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Changing the geometry type does not clear RadiusMm or ArcAngleDeg, so an edge switched away
    /// from Arc keeps its arc values.
    /// </summary>
    public void SetGeometryType(string geometryType)
    {
        // Validate and normalize
        if (!ValidGeometryTypes.TryGetValue(geometryType, out var normalized))
            throw new ArgumentException($"Invalid geometry type: {geometryType}", nameof(geometryType));

        // Store normalized PascalCase value (internal casing convention)
        GeometryType = normalized;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Passing null clears a measured length.
    /// </summary>
    public void SetLengthMm(int? lengthMm)
    {
        if (lengthMm.HasValue && lengthMm.Value <= 0)
            throw new ArgumentException("Edge length must be positive", nameof(lengthMm));
        
        LengthMm = lengthMm;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetMaxSpeed(int? maxSpeedMph)
    {
        if (maxSpeedMph.HasValue && maxSpeedMph.Value <= 0)
            throw new ArgumentException("Max speed must be positive", nameof(maxSpeedMph));
        
        MaxSpeedMph = maxSpeedMph;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetOperationalStatus(OperationalStatus status)
    {
        OperationalStatus = status;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetBidirectional(bool bidirectional)
    {
        IsBidirectional = bidirectional;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets arc geometry parameters; both must be positive.
    /// </summary>
    public void SetArcGeometry(decimal radiusMm, decimal arcAngleDeg)
    {
        if (radiusMm <= 0)
            throw new ArgumentException("Radius must be positive", nameof(radiusMm));
        if (arcAngleDeg <= 0)
            throw new ArgumentException("Arc angle must be positive", nameof(arcAngleDeg));
        
        RadiusMm = radiusMm;
        ArcAngleDeg = arcAngleDeg;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the grade percentage for this edge. Positive values indicate
    /// uphill grade toward the target node, negative values downhill, zero flat.
    /// </summary>
    public void SetGrade(decimal gradePct)
    {
        GradePct = gradePct;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTrackClass(string trackClass)
    {
        // Validate and normalize
        if (!ValidTrackClasses.TryGetValue(trackClass, out var normalized))
            throw new ArgumentException($"Invalid track class: {trackClass}", nameof(trackClass));

        // Store normalized PascalCase value (internal casing convention)
        TrackClass = normalized;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces track class, length and max speed together.
    /// </summary>
    public void UpdateDetails(string trackClass, int? lengthMm, int? maxSpeedMph)
    {
        // Validate and normalize
        if (!ValidTrackClasses.TryGetValue(trackClass, out var normalized))
            throw new ArgumentException($"Invalid track class: {trackClass}", nameof(trackClass));
        if (lengthMm.HasValue && lengthMm.Value <= 0)
            throw new ArgumentException("Edge length must be positive", nameof(lengthMm));
        if (maxSpeedMph.HasValue && maxSpeedMph.Value <= 0)
            throw new ArgumentException("Max speed must be positive", nameof(maxSpeedMph));

        // Store normalized PascalCase value (internal casing convention)
        TrackClass = normalized;
        LengthMm = lengthMm;
        MaxSpeedMph = maxSpeedMph;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces this edge's geometry payload, stored verbatim.
    /// Explicit null clears the stored geometry.
    /// </summary>
    public void SetGeometryJson(string? geometryJson)
    {
        GeometryJson = geometryJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets or clears the manufacturer part code.
    /// Explicit null clears the existing value and marks the row as updated.
    /// </summary>
    public void SetManufacturerPartCode(string? manufacturerPartCode)
    {
        ManufacturerPartCode = manufacturerPartCode;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the source port name. Accepts null to clear; the name is not validated.
    /// </summary>
    public void SetSourcePort(string? portName)
    {
        SourcePortName = portName;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the target port name. Accepts null to clear; the name is not validated.
    /// </summary>
    public void SetTargetPort(string? portName)
    {
        TargetPortName = portName;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets both port names together.
    /// </summary>
    public void SetPorts(string? sourcePortName, string? targetPortName)
    {
        SourcePortName = sourcePortName;
        TargetPortName = targetPortName;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces the edge configuration JSON. Accepts null to clear.
    /// </summary>
    public void SetConfig(string? configJson)
    {
        ConfigJson = configJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTransportMode(TransportMode mode)
    {
        TransportMode = mode;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Track segment (default) or wire link; an Isolated wire link means CTC has lost the field.
    /// </summary>
    public GraphEdgeKind Kind { get; set; }
}
