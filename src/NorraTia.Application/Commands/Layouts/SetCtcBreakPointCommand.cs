/*
 * Sets a layout's CTC break point to a graph node, or passes null through, for a layout in the
 * current organization. A non-null NodeId must name a non-deleted node on the same layout and
 * organization before it is stored. The tenant id comes from GetCurrentTenantId and is used
 * directly in both queries, with no separate missing-tenant result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

public class SetCtcBreakPointCommand : ICommand<SetCtcBreakPointResult>
{
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Null skips the node check and is handed to SetCtcBreakPoint unchanged.
    /// </summary>
    public Guid? NodeId { get; init; }
}

public class SetCtcBreakPointResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SetCtcBreakPointCommandHandler : ICommandHandler<SetCtcBreakPointCommand, SetCtcBreakPointResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public SetCtcBreakPointCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<SetCtcBreakPointResult> HandleAsync(
        SetCtcBreakPointCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        // A layout of another organization, or a soft-deleted one, gets the same "Layout not
        // found." result.
        var layout = await _context.Layouts
            .FirstOrDefaultAsync(l => l.Id == command.LayoutId &&
                                      l.OrganizationId == tenantId &&
                                      l.DeletedAt == null,
                cancellationToken);

        if (layout == null)
        {
            return new SetCtcBreakPointResult { Success = false, ErrorMessage = "Layout not found." };
        }

        if (command.NodeId.HasValue)
        {
            // Matching the layout and organization as well as the node id keeps the break point
            // from naming a node on a different layout.
            var nodeExists = await _context.LayoutGraphNodes
                .AnyAsync(n => n.Id == command.NodeId.Value &&
                               n.LayoutId == command.LayoutId &&
                               n.OrganizationId == tenantId &&
                               n.DeletedAt == null,
                    cancellationToken);

            if (!nodeExists)
            {
                return new SetCtcBreakPointResult { Success = false, ErrorMessage = "The specified node does not exist on this layout." };
            }
        }

        layout.SetCtcBreakPoint(command.NodeId);

        // There is no try/catch, so database exceptions propagate to the caller.
        await _context.SaveChangesAsync(cancellationToken);

        return new SetCtcBreakPointResult { Success = true };
    }
}
