/*
 * Updates an exhibit on behalf of a user. It verifies the user holds an active membership in the
 * organization, then loads the exhibit scoped to that organization and not soft-deleted. It
 * overwrites the exhibit's details, status, items, notes and thumbnail, then saves once and logs.
 * The result carries the exhibit id and its update time, and any exception is logged and turned
 * into a failed Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

/// <summary>Handles updating an existing exhibit's metadata and item list.</summary>
public class UpdateExhibitCommandHandler : ICommandHandler<UpdateExhibitCommand, Result<UpdateExhibitResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateExhibitCommandHandler> _logger;

    public UpdateExhibitCommandHandler(IApplicationDbContext context, ILogger<UpdateExhibitCommandHandler> logger)
    {
        // Null dependencies fail at construction rather than at first use.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<UpdateExhibitResult>> HandleAsync(UpdateExhibitCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Authorization: caller must be an org member
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == command.OrganizationId
                                && om.UserId == command.RequestingUserId
                                && om.DeletedAt == null, cancellationToken);
            // Membership is checked before the lookup, so a non-member gets this message even for
            // an exhibit that does not exist.
            if (!isMember)
                return Result<UpdateExhibitResult>.Failure("You are not a member of this organization.");

            var exhibit = await _context.Exhibits
                .FirstOrDefaultAsync(e => e.Id == command.ExhibitId && e.OrganizationId == command.OrganizationId && e.DeletedAt == null, cancellationToken);

            if (exhibit == null)
                return Result<UpdateExhibitResult>.Failure("Exhibit not found.");

            exhibit.Update(command.Name, command.Description, command.StartDate, command.EndDate);
            exhibit.UpdateStatus(command.Status);
            // The item list is replaced, not merged: an empty ItemIds leaves the exhibit with no
            // items.
            exhibit.ClearItems();
            if (command.ItemIds.Any())
                exhibit.AddItems(command.ItemIds);
            exhibit.UpdateCuratorNotes(command.CuratorNotes);
            exhibit.UpdatePublicNotes(command.PublicNotes);
            exhibit.SetThumbnail(command.ThumbnailPhotoId);

            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Updated exhibit {ExhibitId} for organization {OrgId}", exhibit.Id, command.OrganizationId);

            // UpdatedAt falls back to CreatedAt when it is null.
            return Result<UpdateExhibitResult>.Success(new UpdateExhibitResult
            {
                ExhibitId = exhibit.Id,
                UpdatedAt = exhibit.UpdatedAt ?? exhibit.CreatedAt
            });
        }
        catch (Exception ex)
        {
            // Logs the id from the command, since the exhibit may not have loaded.
            _logger.LogError(ex, "Error updating exhibit {ExhibitId}", command.ExhibitId);
            return Result<UpdateExhibitResult>.Failure($"Failed to update exhibit: {ex.Message}");
        }
    }
}
