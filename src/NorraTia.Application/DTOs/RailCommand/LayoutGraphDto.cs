/*
 * Carries a layout's track graph: nodes, edges that join two node ids, power districts, and a
 * separate link list that assigns edges to districts by id. The container and district types use
 * init-only properties, while the node and edge types use settable ones, so node and edge
 * instances can still be changed after they are built.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class LayoutGraphDto
{
    public Guid LayoutId { get; init; }
    public required List<GraphNodeDto> Nodes { get; init; }
    public required List<GraphEdgeDto> Edges { get; init; }
    public required List<PowerDistrictDto> PowerDistricts { get; init; }
    public required List<PowerDistrictEdgeDto> PowerDistrictEdges { get; init; }
}

public sealed class GraphNodeDto
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public required string NodeType { get; set; }
    /// <summary>
    /// Each node has integer grid coordinates and double world coordinates plus a rotation, and the
    /// two sets are stored independently.
    /// </summary>
    public int GridX { get; set; }
    public int GridY { get; set; }
    public double WorldX { get; set; }
    public double WorldY { get; set; }
    public double WorldZ { get; set; }
    public double Rotation { get; set; }
    public decimal? FrogNumber { get; set; }
    public string? TrackClass { get; set; }
    public string? ManufacturerPartCode { get; set; }
    public int? MaxSpeedMph { get; set; }
    public bool IsNetworkGateway { get; set; }
    public bool IsModuleBoundary { get; set; }
    public string? ConfigJson { get; set; }
}

public sealed class GraphEdgeDto
{
    public Guid Id { get; set; }
    public Guid SourceNodeId { get; set; }
    public Guid TargetNodeId { get; set; }
    public required string GeometryType { get; set; }
    public required string TrackClass { get; set; }
    public decimal? RadiusMm { get; set; }
    public decimal? ArcAngleDeg { get; set; }
    public decimal GradePct { get; set; }
    public string? ManufacturerPartCode { get; set; }
    public string? GeometryJson { get; set; }
    public int? LengthMm { get; set; }
    public int? MaxSpeedMph { get; set; }
    public bool IsBidirectional { get; set; }
    public string? ConfigJson { get; set; }
}

public sealed class PowerDistrictDto
{
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public required string DeviceType { get; init; }
    public int? HardwareAddress { get; init; }
}

public sealed class PowerDistrictEdgeDto
{
    /// <summary>
    /// One link pairs one district id with one edge id; nothing here stops an edge id from
    /// appearing under several districts.
    /// </summary>
    public Guid PowerDistrictId { get; init; }
    public Guid EdgeId { get; init; }
}
