/*
 * Points an industry at the same source cell as an operations location so the two are linked. The
 * handler loads the location, then the industry, both limited to the caller's organization and to
 * rows that are not soft-deleted. It requires the industry to sit on the location's layout, copies
 * the location's SourceCellId onto it and saves. Failures come back as a result with Success false
 * and a message instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Links a layout industry to an operations location by setting the industry's
/// source cell to the location's source cell.
/// </summary>
public class LinkIndustryToLocationCommand : ICommand<LinkIndustryToLocationCommandResult>
{
    public Guid LocationId { get; set; }
    public Guid IndustryId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class LinkIndustryToLocationCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class LinkIndustryToLocationCommandHandler : ICommandHandler<LinkIndustryToLocationCommand, LinkIndustryToLocationCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<LinkIndustryToLocationCommandHandler> _logger;

    public LinkIndustryToLocationCommandHandler(
        IApplicationDbContext context,
        ILogger<LinkIndustryToLocationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<LinkIndustryToLocationCommandResult> HandleAsync(
        LinkIndustryToLocationCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The location is read first because its LayoutId and SourceCellId drive both the
            // industry lookup and the update.
            var location = await _context.OperationsLocations
                .FirstOrDefaultAsync(l => l.Id == command.LocationId &&
                    l.OrganizationId == command.OrganizationId && l.DeletedAt == null, cancellationToken);

            if (location == null)
                return new LinkIndustryToLocationCommandResult { Success = false, ErrorMessage = "Location not found" };

            // Matching LayoutId against the location rejects an industry from another layout with
            // the same message as one that does not exist.
            var industry = await _context.LayoutIndustries
                .FirstOrDefaultAsync(i => i.Id == command.IndustryId &&
                    i.OrganizationId == command.OrganizationId && i.LayoutId == location.LayoutId && i.DeletedAt == null, cancellationToken);

            if (industry == null)
                return new LinkIndustryToLocationCommandResult { Success = false, ErrorMessage = "Industry not found or belongs to a different layout" };

            // The change goes through the industry entity's own method and is only written to the
            // database by SaveChangesAsync below.
            industry.SetSourceCell(location.SourceCellId);

            // This is logged before the save, so if SaveChangesAsync throws, the log shows this
            // line followed by the error from the catch block.
            _logger.LogInformation("Linked industry {IndustryId} ({IndustryName}) to location {LocationId} ({LocationName}) via source cell {SourceCellId}",
                command.IndustryId, industry.Name, command.LocationId, location.Name, location.SourceCellId);

            await _context.SaveChangesAsync(cancellationToken);
            return new LinkIndustryToLocationCommandResult { Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error linking industry {IndustryId} to location {LocationId}", command.IndustryId, command.LocationId);
            return new LinkIndustryToLocationCommandResult { Success = false, ErrorMessage = "An error occurred while linking the industry" };
        }
    }
}
