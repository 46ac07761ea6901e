/*
 * Loads the current user's saved pan and zoom for one panel, or null when nothing is stored or an
 * identifying key is missing. The organization comes from the tenant service and falls back to the
 * user's own organization when no tenant is set.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetUserPanelViewportQuery : IQuery<UserPanelViewportDto?>
{
    public Guid PanelId { get; set; }
}

public class GetUserPanelViewportQueryHandler : IQueryHandler<GetUserPanelViewportQuery, UserPanelViewportDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly ITenantService _tenantService;

    public GetUserPanelViewportQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        ITenantService tenantService)
    {
        _context = context;
        _currentUser = currentUser;
        _tenantService = tenantService;
    }

    public async Task<UserPanelViewportDto?> HandleAsync(GetUserPanelViewportQuery query, CancellationToken cancellationToken = default)
    {
        var userId = _currentUser.UserId;
        var organizationId = _tenantService.CurrentTenantId ?? _currentUser.OrganizationId;

        // If any of the three keys is Guid.Empty, null is returned before the database is touched.
        if (userId == Guid.Empty || organizationId == Guid.Empty || query.PanelId == Guid.Empty)
            return null;

        // The row is only read and mapped, so it is not tracked. User, panel and organization must
        // all match and the row must not be soft-deleted, so a viewport saved by another user or
        // organization for the same panel is not returned.
        var viewport = await _context.UserPanelViewports
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.UserId == userId
                && v.PanelId == query.PanelId
                && v.OrganizationId == organizationId
                && v.DeletedAt == null, cancellationToken);

        if (viewport == null)
            return null;

        return new UserPanelViewportDto
        {
            PanelId = viewport.PanelId,
            PanX = viewport.PanX,
            PanY = viewport.PanY,
            Zoom = viewport.Zoom
        };
    }
}
