/*
 * Builds the division, subdivision and district tree of one layout for the current organization.
 * HandleAsync checks for a tenant, loads the matching divisions together with their non-deleted
 * subdivisions, districts and locations through filtered Includes, then shapes the loaded entities
 * in memory into DivisionTreeNode and SubdivisionTreeNode objects. The divisions are sorted by the
 * database, while subdivisions and districts are sorted in memory during that shaping. A missing
 * tenant or any exception returns Success false with a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to get the full geographic hierarchy tree for a layout
/// Returns Layout > Divisions > Subdivisions > Districts hierarchy
/// </summary>
public class GetLayoutGeographyQuery : IQuery<GetLayoutGeographyQueryResult>
{
    /// <summary>
    /// Rail layout ID to get the geography tree for
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result containing the full geographic hierarchy for a layout
/// </summary>
public class GetLayoutGeographyQueryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Ordered by SortOrder then Name; empty when the layout has no non-deleted divisions for this
    /// tenant or the layout id is unknown.
    /// </summary>
    public List<DivisionTreeNode> Divisions { get; set; } = new();
}

/// <summary>
/// Division node in the geography tree
/// </summary>
public class DivisionTreeNode
{
    /// <summary>
    /// The handler always assigns this; a node created elsewhere with new holds null here despite
    /// the non-nullable type.
    /// </summary>
    public RailroadDivisionDto Division { get; set; } = null!;
    /// <summary>
    /// Ordered by SortOrder then Name, and only non-deleted subdivisions appear.
    /// </summary>
    public List<SubdivisionTreeNode> Subdivisions { get; set; } = new();
}

/// <summary>
/// Subdivision node in the geography tree
/// </summary>
public class SubdivisionTreeNode
{
    /// <summary>
    /// The handler always assigns this; a node created elsewhere with new holds null here despite
    /// the non-nullable type.
    /// </summary>
    public RailroadSubdivisionDto Subdivision { get; set; } = null!;
    /// <summary>
    /// Ordered by Name only, unlike the districts query, which orders by StartMilepost first.
    /// </summary>
    public List<OperationsDistrictDto> Districts { get; set; } = new();
}

/// <summary>
/// Handler for GetLayoutGeographyQuery
/// Loads the full Division > Subdivision > District hierarchy for a rail layout
/// </summary>
public class GetLayoutGeographyQueryHandler : IQueryHandler<GetLayoutGeographyQuery, GetLayoutGeographyQueryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetLayoutGeographyQueryHandler> _logger;

    public GetLayoutGeographyQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetLayoutGeographyQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetLayoutGeographyQueryResult> HandleAsync(
        GetLayoutGeographyQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the hierarchy cannot be scoped to an organization, so a failure is
            // returned.
            if (!tenantId.HasValue)
            {
                return new GetLayoutGeographyQueryResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Load full hierarchy with a single query using Include
            var divisions = await _context.RailroadDivisions
                .Where(d => d.LayoutId == query.LayoutId &&
                            d.OrganizationId == tenantId.Value &&
                            d.DeletedAt == null)
                .OrderBy(d => d.SortOrder)
                .ThenBy(d => d.Name)
                .Include(d => d.Subdivisions
                    .Where(s => s.DeletedAt == null))
                    .ThenInclude(s => s.Districts
                        .Where(dist => dist.DeletedAt == null))
                .Include(d => d.Subdivisions
                    .Where(s => s.DeletedAt == null))
                    .ThenInclude(s => s.Locations
                        .Where(l => l.DeletedAt == null))
                .AsNoTracking()
                .ToListAsync(cancellationToken);

            // The query repeats the identical Subdivisions filter in both Include chains because
            // EF Core requires every Include of the same navigation to use the same filter; that
            // is how both Districts and Locations are loaded beneath the filtered subdivisions.
            // AsNoTracking suits this read-only load. The projection here runs on the loaded
            // objects, so every count reflects only what the filtered Includes brought in: a
            // subdivision with five locations, two of them soft-deleted, gets LocationCount 3.
            // DivisionName and SubdivisionName are copied from the parent object in the loop
            // rather than read through a navigation.
            var tree = divisions.Select(d => new DivisionTreeNode
            {
                Division = new RailroadDivisionDto
                {
                    Id = d.Id,
                    LayoutId = d.LayoutId,
                    Name = d.Name,
                    Abbreviation = d.Abbreviation,
                    Superintendent = d.Superintendent,
                    HeadquartersCity = d.HeadquartersCity,
                    SortOrder = d.SortOrder,
                    Notes = d.Notes,
                    SubdivisionCount = d.Subdivisions.Count
                },
                Subdivisions = d.Subdivisions
                    .OrderBy(s => s.SortOrder)
                    .ThenBy(s => s.Name)
                    .Select(s => new SubdivisionTreeNode
                    {
                        Subdivision = new RailroadSubdivisionDto
                        {
                            Id = s.Id,
                            DivisionId = s.DivisionId,
                            DivisionName = d.Name,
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
                            LocationCount = s.Locations.Count,
                            DistrictCount = s.Districts.Count
                        },
                        Districts = s.Districts
                            .OrderBy(dist => dist.Name)
                            .Select(dist => new OperationsDistrictDto
                            {
                                Id = dist.Id,
                                SubdivisionId = dist.SubdivisionId,
                                SubdivisionName = s.Name,
                                Name = dist.Name,
                                DistrictType = dist.DistrictType.ToString(),
                                StartMilepost = dist.StartMilepost,
                                EndMilepost = dist.EndMilepost,
                                Supervisor = dist.Supervisor,
                                Notes = dist.Notes
                            })
                            .ToList()
                    })
                    .ToList()
            }).ToList();

            // Unlike the list queries, this result has no TotalCount, so callers count Divisions
            // themselves.
            return new GetLayoutGeographyQueryResult
            {
                Success = true,
                Divisions = tree
            };
        }
        catch (Exception ex)
        {
            // The exception is logged with the layout id; the caller only sees a generic message.
            _logger.LogError(ex, "Error loading geography for layout {LayoutId}", query.LayoutId);
            return new GetLayoutGeographyQueryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while loading the geographic hierarchy"
            };
        }
    }
}
