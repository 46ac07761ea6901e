/*
 * Lists the crew change points of one layout for the current organization, skipping soft-deleted
 * rows and, unless asked otherwise, disabled ones. The handler resolves the tenant, builds a
 * no-tracking query, orders it, and maps each entity with CrewMappings.ToDto. Failures of any kind
 * come back as a failed Result carrying the exception message.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Mapping.Crew;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Crew;

public class GetCrewChangePointsQuery : IQuery<Result<List<CrewChangePointDto>>>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Defaults to false, so a caller that leaves it unset sees only points whose IsEnabled is
    /// true.
    /// </summary>
    public bool IncludeDisabled { get; set; } = false;
}

public class GetCrewChangePointsQueryHandler : IQueryHandler<GetCrewChangePointsQuery, Result<List<CrewChangePointDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetCrewChangePointsQueryHandler> _logger;

    public GetCrewChangePointsQueryHandler(IApplicationDbContext context, ITenantService tenantService, ILogger<GetCrewChangePointsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<List<CrewChangePointDto>>> HandleAsync(
        GetCrewChangePointsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Result<List<CrewChangePointDto>>.Failure("No organization context available");
            }

            var queryable = _context.CrewChangePoints
                .AsNoTracking()
                .Where(p => p.OrganizationId == organizationId && 
                           p.LayoutId == query.LayoutId &&
                           p.DeletedAt == null);

            if (!query.IncludeDisabled)
            {
                queryable = queryable.Where(p => p.IsEnabled);
            }

            // Points without a scheduled time sort as TimeOnly.MaxValue, so they fall at or after
            // every timed point. Ties, including all untimed points, are ordered by name: for
            // example 08:15 Alpha, 08:15 Beta, then untimed Gamma.
            var points = await queryable
                .OrderBy(p => p.ScheduledTime ?? TimeOnly.MaxValue)
                .ThenBy(p => p.Name)
                .ToListAsync(cancellationToken);

            return Result<List<CrewChangePointDto>>.Success(points.Select(CrewMappings.ToDto).ToList());
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Failed to query crew change points for layout {LayoutId}", query.LayoutId);
            return Result<List<CrewChangePointDto>>.Failure($"An error occurred: {ex.Message}");
        }
    }
}
