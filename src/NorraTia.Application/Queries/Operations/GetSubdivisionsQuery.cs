/*
 * Returns the subdivisions of one division, limited to the current tenant's organization, as a
 * list of DTOs. The handler reads the tenant from ITenantService, then runs one query that filters
 * by division, organization and non-deleted rows, orders the rows and projects each into a
 * RailroadSubdivisionDto. Failures come back through Success and ErrorMessage instead of being
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to get all railroad subdivisions in a division
/// </summary>
public class GetSubdivisionsQuery : IQuery<GetSubdivisionsQueryResult>
{
    /// <summary>
    /// Division ID (required to filter subdivisions by division)
    /// </summary>
    public Guid DivisionId { get; set; }
}

/// <summary>
/// Result of GetSubdivisionsQuery
/// </summary>
public class GetSubdivisionsQueryResult
{
    /// <summary>
    /// Whether the query succeeded
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if Success is false
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// List of subdivisions
    /// </summary>
    public List<RailroadSubdivisionDto> Subdivisions { get; set; } = new();

    /// <summary>
    /// Total count of subdivisions matching criteria
    /// </summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// Handler for GetSubdivisionsQuery
/// </summary>
public class GetSubdivisionsQueryHandler : IQueryHandler<GetSubdivisionsQuery, GetSubdivisionsQueryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetSubdivisionsQueryHandler> _logger;

    public GetSubdivisionsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetSubdivisionsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Checks the tenant, queries and builds the result. An unknown or empty division gives Success
    /// true with an empty list and TotalCount 0.
    /// </summary>
    public async Task<GetSubdivisionsQueryResult> HandleAsync(GetSubdivisionsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the handler returns a failure before touching the database, so no
            // subdivision can be read outside an organization.
            if (!tenantId.HasValue)
            {
                return new GetSubdivisionsQueryResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Ties on SortOrder are ordered by Name. For example, two subdivisions with SortOrder
            // 1 named Beta and Alpha come back as Alpha, then Beta. LocationCount and
            // DistrictCount count only children whose DeletedAt is null. Soft-deleted locations
            // and districts are left out even though the subdivision itself is returned.
            var subdivisions = await _context.RailroadSubdivisions
                .Where(s => s.DivisionId == query.DivisionId && s.OrganizationId == tenantId.Value && s.DeletedAt == null)
                .OrderBy(s => s.SortOrder)
                .ThenBy(s => s.Name)
                .Select(s => new RailroadSubdivisionDto
                {
                    Id = s.Id,
                    DivisionId = s.DivisionId,
                    DivisionName = s.Division.Name,
                    Name = s.Name,
                    Abbreviation = s.Abbreviation,
                    StartMilepost = s.StartMilepost,
                    EndMilepost = s.EndMilepost,
                    TimetableDirection = s.TimetableDirection.ToString(),
                    SignalSystem = s.SignalSystem.ToString(),
                    MaxSpeedFreight = s.MaxSpeedFreight,
                    MaxSpeedPassenger = s.MaxSpeedPassenger,
                    MaxSpeedYard = s.MaxSpeedYard,
                    DispatcherCallSign = s.DispatcherCallSign,
                    RadioChannel = s.RadioChannel,
                    TrackType = s.TrackType,
                    TrackClass = s.TrackClass,
                    SortOrder = s.SortOrder,
                    Notes = s.Notes,
                    LocationCount = s.Locations.Count(l => l.DeletedAt == null),
                    DistrictCount = s.Districts.Count(d => d.DeletedAt == null)
                })
                .ToListAsync(cancellationToken);

            // TotalCount is the length of the returned list, since this query does no paging.
            return new GetSubdivisionsQueryResult
            {
                Success = true,
                Subdivisions = subdivisions,
                TotalCount = subdivisions.Count
            };
        }
        catch (Exception ex)
        {
            // Any exception from the tenant lookup, query or projection is caught here, including
            // cancellation of the token. It is logged with the division id, and the caller gets
            // only a generic message.
            _logger.LogError(ex, "Error querying subdivisions for division {DivisionId}", query.DivisionId);
            return new GetSubdivisionsQueryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving subdivisions"
            };
        }
    }
}
