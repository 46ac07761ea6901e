/*
 * Collects the cars for a switching move in two queries and one in-memory sort. The first query
 * fetches the qualifying groups with their names. Those names then serve as both a sort key and a
 * label on each result. The second query joins group members to rolling stock for just those group
 * ids. Ordering and DTO shaping happen only after both lists are in memory.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public sealed partial class GetSwitchingContextQueryHandler
{
    /// <summary>
    /// The cars on the switch path: the train's own consist and every Actual or ActualWaybill
    /// group standing on the head block, ordered by group then position in the group.
    /// </summary>
    private async Task<IReadOnlyList<SwitchingCandidateDto>> BuildCandidatesAsync(
        Guid organizationId, Guid trainGroupId, Guid headBlockId, CancellationToken cancellationToken)
    {
        // The train's group is taken by id whatever its type or block. Other groups qualify only
        // by standing on the head block with an Actual or ActualWaybill type.
        var groups = await _db.Set<Group>()
            .Where(g => g.OrganizationId == organizationId
                     && g.DeletedAt == null
                     && (g.Id == trainGroupId
                         || (g.HeadBlockId == headBlockId
                             && (g.Type == GroupType.Actual || g.Type == GroupType.ActualWaybill))))
            .Select(g => new { g.Id, g.Name })
            .ToListAsync(cancellationToken);
        var groupIds = groups.Select(g => g.Id).ToList();

        // The inner join plus the rolling stock filters drop members whose car is deleted, missing
        // or owned by another organisation.
        var rows = await (
            from m in _db.Set<GroupMember>()
            join rs in _db.RollingStocks on m.AssetId equals rs.Id
            where groupIds.Contains(m.GroupId)
                  && m.DeletedAt == null
                  && rs.OrganizationId == organizationId
                  && rs.DeletedAt == null
            select new { m.GroupId, m.Position, rs.Id, rs.ReportingMark, rs.RoadNumber, rs.AarType })
            .ToListAsync(cancellationToken);

        var names = groups.ToDictionary(g => g.Id, g => g.Name);
        // The train's own cars sort first (key 0), then the other groups by name in ordinal order.
        // Group id breaks name ties so two groups with the same name don't interleave, and
        // position orders cars within a group. names[r.GroupId] always finds a key because rows
        // only come from groupIds. A null AarType becomes an empty string.
        return rows
            .OrderBy(r => r.GroupId == trainGroupId ? 0 : 1)
            .ThenBy(r => names[r.GroupId], StringComparer.Ordinal)
            .ThenBy(r => r.GroupId)
            .ThenBy(r => r.Position)
            .Select(r => new SwitchingCandidateDto(
                r.Id, r.ReportingMark, r.RoadNumber, r.AarType ?? string.Empty,
                r.Position, r.GroupId, names[r.GroupId]))
            .ToList();
    }
}
