using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Operations.Npc;

/// <summary>
/// One evolution run of an NPC's harness in a session: the result JSON of each pass (null when
/// the pass failed or had nothing to apply) and the store sizes after the run. Rows are only
/// appended.
/// </summary>
public class NpcEvolutionGeneration : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid OpsSessionId { get; private set; }
    public Guid NpcPersonaId { get; private set; }
    public int Generation { get; private set; }
    public int StepNumber { get; private set; }
    public DateTime OccurredAtUtc { get; private set; }

    public string? PromptPassJson { get; private set; }
    public string? SubagentsPassJson { get; private set; }
    public string? SkillsPassJson { get; private set; }
    public string? MemoryPassJson { get; private set; }
    public string StoreCountsJson { get; private set; } = "{}";

    private NpcEvolutionGeneration() { } // EF Core

    public static NpcEvolutionGeneration Append(
        Guid organizationId,
        Guid opsSessionId,
        Guid npcPersonaId,
        int generation,
        int stepNumber,
        string storeCountsJson,
        string? passPromptResultJson,
        string? passSubagentsResultJson,
        string? passSkillsResultJson,
        string? passMemoryResultJson,
        string? createdBy)
    {
        var now = DateTime.UtcNow;
        return new NpcEvolutionGeneration
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            NpcPersonaId = npcPersonaId,
            Generation = generation,
            StepNumber = stepNumber,
            OccurredAtUtc = now,
            PromptPassJson = passPromptResultJson,
            SubagentsPassJson = passSubagentsResultJson,
            SkillsPassJson = passSkillsResultJson,
            MemoryPassJson = passMemoryResultJson,
            StoreCountsJson = storeCountsJson,
            CreatedAt = now,
            CreatedBy = createdBy
        };
    }
}
