/*
 * Lists the layouts of the current user's organization as summary DTOs, queried directly through
 * the application database context with Entity Framework Core. Layouts with DeletedAt set are left
 * out, and the rest are ordered by name. The projection is part of the query, so the entities
 * themselves are not returned. Failures are logged and reported with a fixed message that hides
 * the exception details.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Queries;

/// <summary>
/// Query to get layouts for the current user's organization.
/// </summary>
public record GetUserLayoutsQuery : IQuery<Result<List<LayoutSummaryDto>>>;

/// <summary>
/// DTO for layout summary information.
/// </summary>
public record LayoutSummaryDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string Scale { get; init; } = string.Empty;
    public string? Theme { get; init; }
    /// <summary>
    /// Not stored on the layout. The handler sets it to true only when the layout's Status equals
    /// LayoutStatus.Operational.
    /// </summary>
    public bool IsActive { get; init; }
}

/// <summary>
/// Handles the GetUserLayoutsQuery.
/// </summary>
public class GetUserLayoutsQueryHandler : IQueryHandler<GetUserLayoutsQuery, Result<List<LayoutSummaryDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetUserLayoutsQueryHandler> _logger;

    public GetUserLayoutsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetUserLayoutsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<List<LayoutSummaryDto>>> HandleAsync(
        GetUserLayoutsQuery request,
        CancellationToken cancellationToken)
    {
        try
        {
            // The query record has no parameters, so the organization filter comes solely from the
            // current user service.
            var organizationId = _currentUserService.OrganizationId;

            // Both filters, the ordering and the projection are built into one query executed by
            // ToListAsync. An organization with no layouts yields an empty list, which still
            // counts as success.
            var layouts = await _context.Layouts
                .Where(l => l.OrganizationId == organizationId)
                .Where(l => l.DeletedAt == null)
                .OrderBy(l => l.Name)
                .Select(l => new LayoutSummaryDto
                {
                    Id = l.Id,
                    Name = l.Name,
                    Description = l.Description,
                    Scale = l.Scale,
                    Theme = l.Theme,
                    IsActive = l.Status == Domain.Entities.LayoutStatus.Operational
                })
                .ToListAsync(cancellationToken);

            return Result<List<LayoutSummaryDto>>.Success(layouts);
        }
        catch (Exception ex)
        {
            // Unlike the message returned below, the log entry keeps the full exception, so the
            // log is the only place the cause appears.
            _logger.LogError(ex, "Failed to get layouts for organization");
            return Result<List<LayoutSummaryDto>>.Failure("Failed to load layouts");
        }
    }
}
