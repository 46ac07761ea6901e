/*
 * Lists the current organization's newest draft rolling stock items created within a recent time
 * window, capped at a maximum count.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RollingStock;

public class GetRecentDraftsQuery : IQuery<List<RecentDraftDto>>
{
    public int MinutesAgo { get; set; } = 30;
    public int MaxResults { get; set; } = 5;
}

public class RecentDraftDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public class GetRecentDraftsQueryHandler : IQueryHandler<GetRecentDraftsQuery, List<RecentDraftDto>>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// This stays null when the single-argument constructor is used. HandleAsync then finds no
    /// tenant and always returns an empty list.
    /// </summary>
    private readonly ITenantService? _tenantService;

    public GetRecentDraftsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public GetRecentDraftsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<RecentDraftDto>> HandleAsync(GetRecentDraftsQuery query, CancellationToken cancellationToken)
    {
        var tenantId = _tenantService?.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new List<RecentDraftDto>();
        }

        var organizationId = tenantId.Value;
        // The cutoff is taken from UtcNow. With the default MinutesAgo of 30, a call at 12:00 UTC
        // keeps drafts created at 11:30 or later.
        var cutoffTime = DateTime.UtcNow.AddMinutes(-query.MinutesAgo);

        // Soft-deleted drafts are excluded. Results run newest first with at most MaxResults rows,
        // and a null name is shown as Draft.
        return await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId)
            .Where(r => r.IsDraft == true)
            .Where(r => r.CreatedAt >= cutoffTime)
            .Where(r => r.DeletedAt == null)
            .OrderByDescending(r => r.CreatedAt)
            .Take(query.MaxResults)
            .Select(r => new RecentDraftDto
            {
                Id = r.Id,
                Name = r.Name ?? "Draft",
                CreatedAt = r.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
