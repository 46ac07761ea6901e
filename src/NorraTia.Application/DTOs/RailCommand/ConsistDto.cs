/*
 * Describes a consist and its ordered members for callers. Name, ConsistType and Members are
 * marked required, so any object initializer that leaves one of them out fails to compile.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class ConsistDto
{
    public Guid    Id              { get; init; }
    public required string Name          { get; init; }
    public int?    ConsistAddress  { get; init; }
    public required string ConsistType      { get; init; }
    public bool    IsActive        { get; init; }
    public Guid?   LeadLocomotiveId { get; init; }
    public required List<ConsistMemberDto> Members { get; init; }
}

public sealed class ConsistMemberDto
{
    public Guid RollingStockId      { get; init; }
    public int  DccAddress          { get; init; }
    public int  Position            { get; init; }
    public bool FacingForward       { get; init; }
}
