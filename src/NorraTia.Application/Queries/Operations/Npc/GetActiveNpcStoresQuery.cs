/*
 * Defines a query keyed by organization, ops session, NPC persona, role code and era, and the
 * result it returns: read-only lists of skill, subagent and memory records, plus two counts and a
 * tier.
 */
using NorraTia.Domain.Entities.Operations.Npc;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System;
using System.Collections.Generic;
namespace NorraTia.Application.Queries.Operations.Npc;
public record GetActiveNpcStoresQuery : IQuery<GetActiveNpcStoresResult>
{
    public Guid OrganizationId { get; init; }
    public Guid OpsSessionId { get; init; }
    public Guid NpcPersonaId { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a query built without a role code still holds a non-null
    /// value.
    /// </summary>
    public string RoleCode { get; init; } = string.Empty;
    public RailroadEra Era { get; init; }
}
public record GetActiveNpcStoresResult
{
    /// <summary>
    /// Each list defaults to an empty array, so a result that never sets it yields zero items
    /// rather than null.
    /// </summary>
    public IReadOnlyList<NpcStoreSkillDto> Skills { get; init; } = Array.Empty<NpcStoreSkillDto>();
    public IReadOnlyList<NpcStoreSubagentDto> Subagents { get; init; } = Array.Empty<NpcStoreSubagentDto>();
    public IReadOnlyList<NpcStoreMemoryDto> Memory { get; init; } = Array.Empty<NpcStoreMemoryDto>();
    /// <summary>
    /// Both counts are set on their own, and nothing here ties them to the lengths of the lists.
    /// </summary>
    public int PromotedSkillCount { get; init; }
    public int MemoryEntryCount { get; init; }
    public NpcEmergentTier Tier { get; init; }
}
public record NpcStoreSkillDto(
    string Path,
    string Name,
    string Description,
    float Effectiveness,
    int Importance,
    NpcStoreSource Source,
    bool IsPromoted);
public record NpcStoreSubagentDto(
    string Path,
    string Name,
    string Description,
    NpcStoreSource Source,
    int Importance);
/// <summary>
/// LocationName is the only nullable field in these records, so a memory entry may have no
/// location.
/// </summary>
public record NpcStoreMemoryDto(
    string Path,
    string Title,
    string Content,
    int Importance,
    string? LocationName);
