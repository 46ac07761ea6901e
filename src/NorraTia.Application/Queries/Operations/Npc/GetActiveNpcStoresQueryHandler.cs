/*
 * Reads one NPC persona's skills, subagents and memory entries for a single operations session,
 * skipping soft-deleted rows and sorting each list by importance, highest first. It then counts
 * the organization's non-deleted skill baselines for the given role and era. That count and the
 * number of memory entries decide the tier. All lists, counts and the tier go back in one result.
 * The four queries run one after another on the shared context, without change tracking.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Operations.Npc;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Operations.Npc;

public class GetActiveNpcStoresQueryHandler : IQueryHandler<GetActiveNpcStoresQuery, GetActiveNpcStoresResult>
{
    private readonly IApplicationDbContext _context;

    public GetActiveNpcStoresQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<GetActiveNpcStoresResult> HandleAsync(GetActiveNpcStoresQuery query, CancellationToken cancellationToken = default)
    {
        // Ties on importance are broken by path, so equal-importance skills come back in a
        // repeatable order. The promoted flag is true whenever PromotedToBaselineAt has a value.
        var skills = await _context.NpcSessionSkills.AsNoTracking()
            .Where(s => s.OpsSessionId == query.OpsSessionId && s.NpcPersonaId == query.NpcPersonaId && s.DeletedAt == null)
            .OrderByDescending(s => s.Importance).ThenBy(s => s.Path)
            .Select(s => new NpcStoreSkillDto(s.Path, s.Name, s.Description, s.Effectiveness, s.Importance,
                s.Source, s.PromotedToBaselineAt != null))
            .ToListAsync(cancellationToken);

        var subagents = await _context.NpcSessionSubagents.AsNoTracking()
            .Where(s => s.OpsSessionId == query.OpsSessionId && s.NpcPersonaId == query.NpcPersonaId && s.DeletedAt == null)
            .OrderByDescending(s => s.Importance).ThenBy(s => s.Path)
            .Select(s => new NpcStoreSubagentDto(s.Path, s.Name, s.Description, s.Source, s.Importance))
            .ToListAsync(cancellationToken);

        // Memory ties break by the most recent LastModifiedStep first, unlike skills and
        // subagents, which break ties by path.
        var memory = await _context.NpcSessionMemory.AsNoTracking()
            .Where(m => m.OpsSessionId == query.OpsSessionId && m.NpcPersonaId == query.NpcPersonaId && m.DeletedAt == null)
            .OrderByDescending(m => m.Importance).ThenByDescending(m => m.LastModifiedStep)
            .Select(m => new NpcStoreMemoryDto(m.Path, m.Title, m.Content, m.Importance, m.LocationName))
            .ToListAsync(cancellationToken);

        // Trimming lets padded input such as " X " match a stored "X". A null RoleCode throws
        // here, before the baseline count runs.
        var roleCode = query.RoleCode.Trim();
        // This count is scoped to organization, role and era only, not to the session or persona,
        // so every session in that scope sees the same number.
        var promotedCount = await _context.NpcRoleSkillBaseline.AsNoTracking()
            .CountAsync(b => b.OrganizationId == query.OrganizationId && b.RoleCode == roleCode
                          && b.Era == query.Era && b.DeletedAt == null, cancellationToken);

        // The memory count is the length of the list already loaded, so no extra count query is
        // needed.
        var tier = NpcEmergentTierExtensions.Derive(promotedCount, memory.Count);

        return new GetActiveNpcStoresResult
        {
            Skills = skills, Subagents = subagents, Memory = memory,
            PromotedSkillCount = promotedCount, MemoryEntryCount = memory.Count, Tier = tier,
        };
    }
}
