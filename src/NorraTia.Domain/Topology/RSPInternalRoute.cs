/*
 * Describes a path through a node from one named port to another, usable both ways unless
 * IsBidirectional is false.
 */
namespace NorraTia.Domain.Topology;

public sealed record RSPInternalRoute
{
    public required string FromPort { get; init; }
    public required string ToPort { get; init; }
    public required string RouteName { get; init; }
    public int CostMs { get; init; }
    public bool IsBidirectional { get; init; } = true;
}
