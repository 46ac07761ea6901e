/*
 * Lists the slow orders on one layout for the caller's organization and leaves out soft-deleted
 * rows. It can also narrow the list to orders whose status is Active. The record carries the
 * layout id and the filter flag. The handler reads the tenant, runs one no-tracking database query
 * and projects each row straight into a SlowOrderDto, with Cause and Status given as their enum
 * names. Rows come back newest-issued first, wrapped in a successful Result, and exceptions are
 * not caught here.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Get slow orders for a layout; ActiveOnly (default) filters to active status.
/// </summary>
public record GetActiveSlowOrdersQuery : IQuery<Result<IReadOnlyList<SlowOrderDto>>>
{
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Defaults to true, so a query that never sets it returns only active orders; false returns
    /// orders of every status.
    /// </summary>
    public bool ActiveOnly { get; init; } = true;
}

public class GetActiveSlowOrdersQueryHandler : IQueryHandler<GetActiveSlowOrdersQuery, Result<IReadOnlyList<SlowOrderDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetActiveSlowOrdersQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<SlowOrderDto>>> HandleAsync(GetActiveSlowOrdersQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant id gives an empty successful list, not an error, so the caller sees the
        // same result as a layout with no slow orders.
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<SlowOrderDto>>.Success(Array.Empty<SlowOrderDto>());

        // When ActiveOnly is false, the !query.ActiveOnly term makes the status clause true for
        // every row, so only the organization, deletion and layout tests remain.
        var results = await _context.SlowOrderLogs
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && s.DeletedAt == null && s.LayoutId == query.LayoutId
                        && (!query.ActiveOnly || s.Status == NorraTia.Domain.Enums.RailCommand.SlowOrderStatus.Active))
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

        return Result<IReadOnlyList<SlowOrderDto>>.Success(results);
    }
}
