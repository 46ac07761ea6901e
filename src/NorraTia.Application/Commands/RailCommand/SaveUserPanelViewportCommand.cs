/*
 * Stores the pan and zoom a user last had on a switchboard panel, keeping one viewport row per
 * user, panel and organization. The handler works out the user and organization and confirms the
 * panel is live in that organization. It then either creates the viewport or updates the existing
 * one, and saves. It returns only true or false, with no reason given for a false.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class SaveUserPanelViewportCommand : ICommand<bool>
{
    public Guid PanelId { get; set; }
    public float PanX { get; set; }
    public float PanY { get; set; }
    public float Zoom { get; set; } = 1f;
}

public class SaveUserPanelViewportCommandHandler : ICommandHandler<SaveUserPanelViewportCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly NorraTia.Application.Interfaces.ICurrentUserService _currentUser;
    private readonly ITenantService _tenantService;

    public SaveUserPanelViewportCommandHandler(
        IApplicationDbContext context,
        NorraTia.Application.Interfaces.ICurrentUserService currentUser,
        ITenantService tenantService)
    {
        _context = context;
        _currentUser = currentUser;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(SaveUserPanelViewportCommand command, CancellationToken cancellationToken = default)
    {
        var userId = _currentUser.UserId;
        // The tenant service takes priority; the current user's organization is used only when no
        // tenant id is set.
        var organizationId = _tenantService.CurrentTenantId ?? _currentUser.OrganizationId;

        // If any of the three ids is empty, the call does nothing and returns false.
        if (userId == Guid.Empty || organizationId == Guid.Empty || command.PanelId == Guid.Empty)
        {
            return false;
        }

        var panelExists = await _context.SwitchboardPanels
            .AnyAsync(p => p.Id == command.PanelId && p.OrganizationId == organizationId && p.DeletedAt == null, cancellationToken);

        if (!panelExists)
        {
            return false;
        }

        // Only non-deleted viewports match here, so a soft-deleted row is left as it is and a new
        // row is created in its place.
        var viewport = await _context.UserPanelViewports
            .FirstOrDefaultAsync(v => v.UserId == userId && v.PanelId == command.PanelId && v.OrganizationId == organizationId && v.DeletedAt == null, cancellationToken);

        if (viewport == null)
        {
            viewport = UserPanelViewport.Create(userId, command.PanelId, organizationId, command.PanX, command.PanY, command.Zoom);
            await _context.UserPanelViewports.AddAsync(viewport, cancellationToken);
        }
        else
        {
            viewport.SetViewport(command.PanX, command.PanY, command.Zoom);
        }

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
