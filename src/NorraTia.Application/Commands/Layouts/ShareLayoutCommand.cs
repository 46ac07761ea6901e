/*
 * Publishes a layout of the current organization to the gallery with an optional description and
 * tags. The handler loads the layout only if it belongs to the tenant and is not soft-deleted,
 * calls ShareToGallery, and saves. A missing tenant or layout returns Success false; other
 * failures propagate as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

public class ShareLayoutCommand : ICommand<ShareLayoutResult>
{
    public Guid LayoutId { get; set; }
    public string? ShareDescription { get; set; }
    /// <summary>
    /// A single string passed to ShareToGallery as given. Null values for description or tags are
    /// passed through as well.
    /// </summary>
    public string? ShareTags { get; set; }
}

public class ShareLayoutResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ShareLayoutCommandHandler : ICommandHandler<ShareLayoutCommand, ShareLayoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ShareLayoutCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<ShareLayoutResult> HandleAsync(ShareLayoutCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new ShareLayoutResult { Success = false, ErrorMessage = "Organization context not found" };
        }

        var layout = await _context.Layouts
            .Where(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (layout == null)
        {
            return new ShareLayoutResult { Success = false, ErrorMessage = "Layout not found" };
        }

        // The fork handler accepts only layouts with SharedAt set and IsPublic true, so what this
        // sets decides whether others can fork the layout.
        layout.ShareToGallery(command.ShareDescription, command.ShareTags);
        await _context.SaveChangesAsync(cancellationToken);

        return new ShareLayoutResult { Success = true };
    }
}
