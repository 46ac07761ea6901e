/*
 * Returns the non-deleted districts of one subdivision for the current organization as
 * OperationsDistrictDto objects. HandleAsync checks for a tenant, projects the districts to DTOs
 * inside the database query, and wraps the list with its count. A missing tenant or any exception
 * yields Success false with a message instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to get all districts within a subdivision
/// </summary>
public class GetDistrictsQuery : IQuery<GetDistrictsQueryResult>
{
    /// <summary>
    /// Subdivision ID to get districts for
    /// </summary>
    public Guid SubdivisionId { get; set; }
}

/// <summary>
/// Result of districts query
/// </summary>
public class GetDistrictsQueryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Ordered by StartMilepost, with Name breaking ties between districts that start at the same
    /// milepost.
    /// </summary>
    public List<OperationsDistrictDto> Districts { get; set; } = new();
    /// <summary>
    /// Always equal to Districts.Count; there is no paging, so it never counts rows beyond those
    /// returned.
    /// </summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// Handler for GetDistrictsQuery
/// </summary>
public class GetDistrictsQueryHandler : IQueryHandler<GetDistrictsQuery, GetDistrictsQueryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetDistrictsQueryHandler> _logger;

    public GetDistrictsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetDistrictsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetDistrictsQueryResult> HandleAsync(
        GetDistrictsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the districts cannot be scoped to an organization, so a failure is
            // returned.
            if (!tenantId.HasValue)
            {
                return new GetDistrictsQueryResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Filtering on OrganizationId as well as SubdivisionId means a subdivision id from
            // another tenant, or an unknown one, returns an empty list with Success true rather
            // than a failure. Because the projection runs in the query, SubdivisionName is read
            // through the Subdivision navigation without an Include, and DistrictType is returned
            // as text via ToString.
            var districts = await _context.OperationsDistricts
                .Where(d => d.SubdivisionId == query.SubdivisionId &&
                            d.OrganizationId == tenantId.Value &&
                            d.DeletedAt == null)
                .OrderBy(d => d.StartMilepost)
                .ThenBy(d => d.Name)
                .Select(d => new OperationsDistrictDto
                {
                    Id = d.Id,
                    SubdivisionId = d.SubdivisionId,
                    SubdivisionName = d.Subdivision.Name,
                    Name = d.Name,
                    DistrictType = d.DistrictType.ToString(),
                    StartMilepost = d.StartMilepost,
                    EndMilepost = d.EndMilepost,
                    Supervisor = d.Supervisor,
                    Notes = d.Notes
                })
                .ToListAsync(cancellationToken);

            // An empty list is still a success, with TotalCount 0.
            return new GetDistrictsQueryResult
            {
                Success = true,
                Districts = districts,
                TotalCount = districts.Count
            };
        }
        catch (Exception ex)
        {
            // The exception is logged with the subdivision id; the caller only sees a generic
            // message.
            _logger.LogError(ex, "Error querying districts for subdivision {SubdivisionId}", query.SubdivisionId);
            return new GetDistrictsQueryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving districts"
            };
        }
    }
}
