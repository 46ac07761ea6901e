/*
 * Loads one user's saved dashboard layout within a given organization and turns it into a DTO,
 * with the active widget list produced by the entity's GetActiveWidgetsList. Both the user and the
 * organization come from the query itself rather than from a tenant service. The handler returns
 * null both when no layout row exists and when the lookup throws, logging at information or error
 * level respectively. A caller therefore cannot tell the two cases apart from the return value.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Dashboard;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Dashboard;

public class GetUserDashboardLayoutQuery : IQuery<UserDashboardLayoutDto>
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class GetUserDashboardLayoutQueryHandler : IQueryHandler<GetUserDashboardLayoutQuery, UserDashboardLayoutDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetUserDashboardLayoutQueryHandler> _logger;

    public GetUserDashboardLayoutQueryHandler(
        IApplicationDbContext context,
        ILogger<GetUserDashboardLayoutQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UserDashboardLayoutDto?> HandleAsync(
        GetUserDashboardLayoutQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // FirstOrDefaultAsync takes the first matching row. The query has no ordering, so if
            // several rows matched, the database decides which one comes back.
            var layout = await _context.UserDashboardLayouts
                .Where(x => x.UserId == query.UserId && x.OrganizationId == query.OrganizationId)
                .FirstOrDefaultAsync(cancellationToken);

            if (layout == null)
            {
                _logger.LogInformation(
                    "No dashboard layout found for user {UserId} in organization {OrganizationId}",
                    query.UserId, query.OrganizationId);
                return null;
            }

            var dto = new UserDashboardLayoutDto
            {
                Id = layout.Id,
                UserId = layout.UserId,
                OrganizationId = layout.OrganizationId,
                LayoutData = layout.LayoutData,
                ActiveWidgets = layout.GetActiveWidgetsList(),
                CreatedAt = layout.CreatedAt,
                UpdatedAt = layout.UpdatedAt
            };

            // The null-conditional counts log 0 when ActiveWidgets or LayoutData is null, instead
            // of throwing.
            _logger.LogInformation(
                "Retrieved dashboard layout for user {UserId}: {WidgetCount} widgets, LayoutData length: {Length}",
                query.UserId, dto.ActiveWidgets?.Count ?? 0, dto.LayoutData?.Length ?? 0);

            return dto;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to retrieve dashboard layout for user {UserId} in organization {OrganizationId}",
                query.UserId, query.OrganizationId);
            return null;
        }
    }
}
