/*
 * Builds a train's view by loading roster data for its units and their group memberships within
 * one layout and organization, then passing both lookups to TrainViewProjection.Project. Each
 * query bypasses global query filters, so organization and soft-delete checks are written out
 * explicitly.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.RailCommand.Trains;

namespace NorraTia.Application.Services.RailCommand;

public sealed class TrainViewAssembler : ITrainViewAssembler
{
    private readonly IApplicationDbContext _context;

    public TrainViewAssembler(IApplicationDbContext context) => _context = context;

    public async Task<TrainView> AssembleAsync(
        Guid organizationId, Guid layoutId, TrainState train, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(train);

        // Duplicate unit ids are removed so each unit is queried once, and a train with no units
        // returns an empty view without touching the database.
        var unitIds = train.Units.Select(u => u.UnitId).Distinct().ToList();
        if (unitIds.Count == 0) return new TrainView(); // empty projection

        // Weight falls back to tare when gross is null, and negative length or weight becomes
        // null; for example, 1234.5 kg rounds to 1235.
        var rosterLookup = (await _context.RollingStocks.IgnoreQueryFilters()
            .Where(r => unitIds.Contains(r.Id)
                     && r.OrganizationId == organizationId
                     && r.DeletedAt == null)
            .Select(r => new { r.Id, r.Type, r.LengthMm, r.GrossWeightKg, r.TareWeightKg })
            .ToListAsync(cancellationToken))
            .ToDictionary(r => r.Id, r => new TrainViewProjection.RosterUnit(
                r.Type, NonNeg(r.LengthMm), ToKg(r.GrossWeightKg ?? r.TareWeightKg)));

        var layoutGroupIds = await _context.Set<Group>()
            .IgnoreQueryFilters()
            .Where(g => g.OrganizationId == organizationId
                     && g.LayoutId == layoutId
                     && g.DeletedAt == null)
            .Select(g => g.Id)
            .ToListAsync(cancellationToken);

        var membershipsByUnit = new Dictionary<Guid, IReadOnlySet<Guid>>();
        // When the layout has no live groups, the membership query is skipped and every unit ends
        // up with no membership entry.
        if (layoutGroupIds.Count > 0)
        {
            var orderedAssignments = await _context.Set<GroupMember>()
                .IgnoreQueryFilters()
                .Where(m => unitIds.Contains(m.AssetId)
                         && m.OrganizationId == organizationId
                         && layoutGroupIds.Contains(m.GroupId)
                         && m.DeletedAt == null)
                .Select(m => new { m.AssetId, m.GroupId })
                .ToListAsync(cancellationToken);

            // Units without memberships get no dictionary entry at all, rather than an empty set.
            foreach (var grp in orderedAssignments.GroupBy(m => m.AssetId))
                membershipsByUnit[grp.Key] = grp.Select(m => m.GroupId).ToHashSet();
        }

        return TrainViewProjection.Project(train, rosterLookup, membershipsByUnit);
    }

    /// <summary>
    /// A null or negative input yields null, because comparing null with zero is false.
    /// </summary>
    private static int? ToKg(decimal? value)
        => value >= 0 ? (int)Math.Round(value.Value, MidpointRounding.AwayFromZero) : null;

    private static int? NonNeg(int? value) => value >= 0 ? value : null;
}
