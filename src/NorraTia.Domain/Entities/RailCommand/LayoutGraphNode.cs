/*
 * Represents one node of a layout's track graph, holding its grid cell, 3D world position,
 * rotation, track attributes and JSON text for configuration, ports and internal routes. Code
 * outside the class builds instances only through Create, which needs a non-blank name. After
 * that, apart from OrganizationId, which has a public setter, properties change only through the
 * Set and Update methods, and each of them also stamps UpdatedAt with the current UTC time. Edges
 * attach through the OutgoingEdges and IncomingEdges collections, while division and product line
 * are optional nullable references.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class LayoutGraphNode : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Public setter, so unlike the other properties it can be reassigned from outside the class
    /// after creation.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }

    public GraphNodeType NodeType { get; private set; }
    public int GridX { get; private set; }
    public int GridY { get; private set; }
    public double WorldX { get; private set; }
    public double WorldY { get; private set; }
    public double WorldZ { get; private set; }
    public double Rotation { get; private set; }
    public decimal? FrogNumber { get; private set; }
    public string? TrackClass { get; private set; }
    public string? ManufacturerPartCode { get; private set; }
    public int? MaxSpeedMph { get; private set; }
    public bool IsNetworkGateway { get; private set; }
    public bool IsModuleBoundary { get; private set; }
    /// <summary>
    /// ConfigJson, PortsJson and InternalRoutesJson are stored exactly as given; nothing in this
    /// class parses them or checks that they hold valid JSON.
    /// </summary>
    public string? ConfigJson { get; private set; }
    public OperationalStatus OperationalStatus { get; private set; }
    public string? PortsJson { get; private set; }
    public string? InternalRoutesJson { get; private set; }
    /// <summary>
    /// Optional division membership. Null = no division assigned.
    /// </summary>
    public Guid? DivisionId { get; private set; }
    /// <summary>
    /// Human-readable name for the node.
    /// </summary>
    public string Name { get; private set; } = string.Empty;
    public bool IsAccessible { get; private set; }
    public Guid? ProductLineId { get; private set; }
    public virtual NorraTia.Domain.Entities.Model.ModelProductLine? ProductLine { get; private set; }
    /// <summary>
    /// Both edge collections start as empty lists, so a new node can be enumerated before any edges
    /// are loaded; being virtual lets an ORM lazy-loading proxy override them.
    /// </summary>
    public virtual ICollection<LayoutGraphEdge> OutgoingEdges { get; private set; } = new List<LayoutGraphEdge>();
    public virtual ICollection<LayoutGraphEdge> IncomingEdges { get; private set; } = new List<LayoutGraphEdge>();

    /// <summary>
    /// Private parameterless constructor for the ORM to materialize rows; other code has to go
    /// through Create.
    /// </summary>
    private LayoutGraphNode() { }

    /// <summary>
    /// Grid coordinates are required while world coordinates default to 0,0,0; Rotation,
    /// FrogNumber, OperationalStatus and both flags keep their type defaults until a setter runs. A
    /// null, empty or whitespace name throws before anything is built.
    /// </summary>
    public static LayoutGraphNode Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        GraphNodeType nodeType,
        int gridX,
        int gridY,
        double worldX = 0,
        double worldY = 0,
        double worldZ = 0)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Node name is required", nameof(name));

        return new LayoutGraphNode
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            NodeType = nodeType,
            GridX = gridX,
            GridY = gridY,
            WorldX = worldX,
            WorldY = worldY,
            WorldZ = worldZ,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetNetworkGateway(bool isGateway)
    {
        IsNetworkGateway = isGateway;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDivision(Guid? divisionId)
    {
        // Guid.Empty is rejected so that "no division" has the single representation null; passing
        // null clears the membership.
        if (divisionId == Guid.Empty)
            throw new ArgumentException("DivisionId cannot be Guid.Empty; use null to clear", nameof(divisionId));
        DivisionId = divisionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetModuleBoundary(bool isBoundary)
    {
        IsModuleBoundary = isBoundary;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetWorldPosition(double x, double y, double z)
    {
        WorldX = x;
        WorldY = y;
        WorldZ = z;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRotation(double rotation)
    {
        Rotation = rotation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetFrogNumber(decimal? frogNumber)
    {
        // The range is inclusive and the value is a decimal, so fractions pass: 4.5 and 24 are
        // accepted, while 1.9 and 24.5 throw. Null clears the value without any check.
        if (frogNumber.HasValue && (frogNumber.Value < 2 || frogNumber.Value > 24))
            throw new ArgumentException("Frog number must be between 2 and 24", nameof(frogNumber));
        FrogNumber = frogNumber;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTrackClass(string? trackClass)
    {
        TrackClass = trackClass;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetManufacturerPartCode(string? manufacturerPartCode)
    {
        ManufacturerPartCode = manufacturerPartCode;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetMaxSpeed(int? maxSpeedMph)
    {
        MaxSpeedMph = maxSpeedMph;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Node name is required", nameof(name));
        Name = name;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetConfig(string? configJson)
    {
        ConfigJson = configJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetOperationalStatus(OperationalStatus status)
    {
        OperationalStatus = status;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPorts(string? portsJson)
    {
        PortsJson = portsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetInternalRoutes(string? internalRoutesJson)
    {
        InternalRoutesJson = internalRoutesJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The name is validated first, so a blank name throws and leaves NodeType and both grid values
    /// unchanged; world position and rotation are not touched here and have their own setters.
    /// </summary>
    public void UpdateDetails(string name, GraphNodeType nodeType, int gridX, int gridY)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Node name is required", nameof(name));

        Name = name;
        NodeType = nodeType;
        GridX = gridX;
        GridY = gridY;
        UpdatedAt = DateTime.UtcNow;
    }
}
