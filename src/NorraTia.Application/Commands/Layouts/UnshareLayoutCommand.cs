/*
 * Removes a layout of the current organization from the gallery. The lookup matches the id, the
 * tenant's organization and a null DeletedAt, so only the owning organization can unshare. A
 * missing tenant or layout gives Success false; exceptions propagate.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

public class UnshareLayoutCommand : ICommand<UnshareLayoutResult>
{
    public Guid LayoutId { get; set; }
}

public class UnshareLayoutResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UnshareLayoutCommandHandler : ICommandHandler<UnshareLayoutCommand, UnshareLayoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UnshareLayoutCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<UnshareLayoutResult> HandleAsync(UnshareLayoutCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new UnshareLayoutResult { Success = false, ErrorMessage = "Organization context not found" };
        }

        var layout = await _context.Layouts
            .Where(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (layout == null)
        {
            return new UnshareLayoutResult { Success = false, ErrorMessage = "Layout not found" };
        }

        // Called without first checking whether the layout is currently shared.
        layout.UnshareFromGallery();
        await _context.SaveChangesAsync(cancellationToken);

        return new UnshareLayoutResult { Success = true };
    }
}
