/*
 * Looks up which economy industry has the given graph node as its nearest node, returning that
 * industry's id, or null when none matches.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;

namespace NorraTia.Application.Services.RailCommand.Manufacturing;

public sealed class IndustryNodeResolver : IIndustryNodeResolver
{
    private readonly IApplicationDbContext _db;

    public IndustryNodeResolver(IApplicationDbContext db) { _db = db ?? throw new ArgumentNullException(nameof(db)); }

    /// <inheritdoc />
    public async Task<Guid?> ResolveEconomyIndustryIdAsync(Guid graphNodeId, CancellationToken cancellationToken = default)
    {
        // An empty id can never match a real node, so no query is issued.
        if (graphNodeId == Guid.Empty) return null;
        // Only the id is projected and the query is read-only, so no entities are tracked. Several
        // industries may share a nearest node, and with no ordering the first row the database
        // returns wins.
        return await _db.EconomyIndustries.AsNoTracking()
            .Where(e => e.NearestNodeId == graphNodeId)
            .Select(e => (Guid?)e.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
