using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Finds the live train that a rolling stock item currently belongs to, within one organization.
/// </summary>
public sealed class TrainForRollingStockResolver : ITrainForRollingStockResolver
{
    private readonly IApplicationDbContext _context;

    public TrainForRollingStockResolver(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Guid?> ResolveTrainIdAsync(
        Guid organizationId,
        Guid rollingStockId,
        CancellationToken cancellationToken = default)
    {
        // Empty ids short-circuit to null without a query.
        if (organizationId == Guid.Empty || rollingStockId == Guid.Empty)
        {
            return null;
        }

        // RollingStock.CurrentTrainId is the denormalised pointer; the
        // Train row is the authoritative source. Join so a stale pointer
        // to a soft-deleted/tombstoned train returns null instead of
        // resolving to a dangling id.
        return await _context.RollingStocks
            .IgnoreQueryFilters()
            .Join(
                _context.Trains.IgnoreQueryFilters(),
                rs => rs.CurrentTrainId,
                t => (Guid?)t.Id,
                (rs, t) => new { rs, t })
            .Where(x =>
                x.rs.Id == rollingStockId &&
                x.rs.OrganizationId == organizationId &&
                x.rs.DeletedAt == null &&
                x.t.OrganizationId == organizationId &&
                x.t.DeletedAt == null)
            .Select(x => (Guid?)x.t.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
