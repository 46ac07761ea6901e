/*
 * Returns the non-deleted divisions of one layout for the current organization, each with a count
 * of its non-deleted subdivisions. HandleAsync follows the same steps as the districts query:
 * tenant check, a filtered and ordered database projection to DTOs, then a result carrying the
 * list and its count. A missing tenant or any exception yields Success false with a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to get all divisions within a layout
/// </summary>
public class GetDivisionsQuery : IQuery<GetDivisionsQueryResult>
{
    /// <summary>
    /// Rail layout ID to get divisions for
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result of divisions query
/// </summary>
public class GetDivisionsQueryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Ordered by SortOrder, with Name breaking ties between divisions that share a SortOrder.
    /// </summary>
    public List<RailroadDivisionDto> Divisions { get; set; } = new();
    /// <summary>
    /// Always equal to Divisions.Count, since the query does no paging.
    /// </summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// Handler for GetDivisionsQuery
/// </summary>
public class GetDivisionsQueryHandler : IQueryHandler<GetDivisionsQuery, GetDivisionsQueryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetDivisionsQueryHandler> _logger;

    public GetDivisionsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetDivisionsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetDivisionsQueryResult> HandleAsync(
        GetDivisionsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the divisions cannot be scoped to an organization, so a failure is
            // returned.
            if (!tenantId.HasValue)
            {
                return new GetDivisionsQueryResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // SubdivisionCount is computed in the database and counts only subdivisions whose
            // DeletedAt is null, so a division with four subdivisions, one of them soft-deleted,
            // reports 3. An unknown or foreign layout id gives an empty list with Success true.
            var divisions = await _context.RailroadDivisions
                .Where(d => d.LayoutId == query.LayoutId &&
                            d.OrganizationId == tenantId.Value &&
                            d.DeletedAt == null)
                .OrderBy(d => d.SortOrder)
                .ThenBy(d => d.Name)
                .Select(d => new RailroadDivisionDto
                {
                    Id = d.Id,
                    LayoutId = d.LayoutId,
                    Name = d.Name,
                    Abbreviation = d.Abbreviation,
                    Superintendent = d.Superintendent,
                    HeadquartersCity = d.HeadquartersCity,
                    SortOrder = d.SortOrder,
                    Notes = d.Notes,
                    SubdivisionCount = d.Subdivisions.Count(s => s.DeletedAt == null)
                })
                .ToListAsync(cancellationToken);

            // An empty list is still a success, with TotalCount 0.
            return new GetDivisionsQueryResult
            {
                Success = true,
                Divisions = divisions,
                TotalCount = divisions.Count
            };
        }
        catch (Exception ex)
        {
            // The exception is logged with the layout id; the caller only sees a generic message.
            _logger.LogError(ex, "Error querying divisions for layout {LayoutId}", query.LayoutId);
            return new GetDivisionsQueryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving divisions"
            };
        }
    }
}
