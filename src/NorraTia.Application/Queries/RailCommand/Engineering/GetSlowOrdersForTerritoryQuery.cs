/*
 * Reads the current tenant's slow orders for one layout, newest first, as untracked SlowOrderDto
 * rows. Two optional filters narrow the result: a set of edges, and a switch that keeps only
 * orders in Active status. Soft-deleted rows are always excluded, and a request with no tenant
 * gets an empty success instead of a failure.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

public record GetSlowOrdersForTerritoryQuery : IQuery<Result<IReadOnlyList<SlowOrderDto>>>
{
    public Guid LayoutId { get; init; }
    public IReadOnlyList<Guid> EdgeIds { get; init; } = [];
    /// <summary>
    /// Defaults to true, which keeps only Active orders; set it to false to get every status,
    /// including lifted orders.
    /// </summary>
    public bool ActiveOnly { get; init; } = true;
}

public class GetSlowOrdersForTerritoryQueryHandler : IQueryHandler<GetSlowOrdersForTerritoryQuery, Result<IReadOnlyList<SlowOrderDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetSlowOrdersForTerritoryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<SlowOrderDto>>> HandleAsync(
        GetSlowOrdersForTerritoryQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no tenant resolved there is nothing to scope the query to, so the handler returns
        // an empty list as a success.
        if (organizationId == Guid.Empty)
        {
            return Result<IReadOnlyList<SlowOrderDto>>.Success(Array.Empty<SlowOrderDto>());
        }

        // A null or empty EdgeIds becomes a null set, which turns the edge test into a no-op. For
        // example, EdgeIds = [] returns every edge in the layout.
        var edgeIds = query.EdgeIds is { Count: > 0 } ? query.EdgeIds.ToHashSet() : null;

        // Cause and Status are projected as their enum names through ToString, so callers get text
        // rather than numbers.
        var orders = await _context.SlowOrderLogs
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                        && s.DeletedAt == null
                        && s.LayoutId == query.LayoutId
                        && (!query.ActiveOnly || s.Status == Domain.Enums.RailCommand.SlowOrderStatus.Active)
                        && (edgeIds == null || edgeIds.Contains(s.EdgeId)))
            .OrderByDescending(s => s.IssuedAt)
            .Select(s => new SlowOrderDto
            {
                Id = s.Id,
                PublicId = s.PublicId,
                LayoutId = s.LayoutId,
                EdgeId = s.EdgeId,
                RestrictedSpeedMph = s.RestrictedSpeedMph,
                NormalSpeedMph = s.NormalSpeedMph,
                AffectedLengthFt = s.AffectedLengthFt,
                Cause = s.Cause.ToString(),
                Status = s.Status.ToString(),
                IssuedAt = s.IssuedAt,
                LiftedAt = s.LiftedAt,
                IssuedByUserId = s.IssuedByUserId,
                Reason = s.Reason
            })
            .ToListAsync(cancellationToken);

        return Result<IReadOnlyList<SlowOrderDto>>.Success(orders);
    }
}
