/*
 * Archives one exhibit on behalf of a user who must hold an undeleted membership in the exhibit's
 * organization. HandleAsync checks that membership first, then loads the exhibit scoped to the
 * same organization and excluding soft-deleted rows, calls the entity's Archive and saves. Inside
 * HandleAsync, expected failures and caught exceptions both come back as a failed Result rather
 * than a thrown exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

public class ArchiveExhibitCommandHandler : ICommandHandler<ArchiveExhibitCommand, Result<UpdateExhibitResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ArchiveExhibitCommandHandler> _logger;

    public ArchiveExhibitCommandHandler(
        IApplicationDbContext context,
        ILogger<ArchiveExhibitCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<UpdateExhibitResult>> HandleAsync(
        ArchiveExhibitCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // Membership is checked before the exhibit is looked up, so a non-member gets the same
            // refusal whether or not the exhibit exists.
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == command.OrganizationId
                             && om.UserId == command.RequestingUserId
                             && om.DeletedAt == null, cancellationToken);

            if (!isMember)
            {
                return Result<UpdateExhibitResult>.Failure("You are not a member of this organization.");
            }

            // Matching on OrganizationId as well means an exhibit id from another organization
            // yields "Exhibit not found." instead of being archived.
            var exhibit = await _context.Exhibits
                .FirstOrDefaultAsync(e => e.Id == command.ExhibitId
                                       && e.OrganizationId == command.OrganizationId
                                       && e.DeletedAt == null, cancellationToken);

            if (exhibit is null)
            {
                return Result<UpdateExhibitResult>.Failure("Exhibit not found.");
            }

            exhibit.Archive();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Archived exhibit {ExhibitId} for organization {OrgId}",
                command.ExhibitId,
                command.OrganizationId);

            var result = new UpdateExhibitResult
            {
                ExhibitId = exhibit.Id,
                UpdatedAt = exhibit.UpdatedAt ?? exhibit.CreatedAt
            };

            return Result<UpdateExhibitResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error archiving exhibit {ExhibitId}", command.ExhibitId);
            // The exception's message is passed through into the failure text returned to the
            // caller.
            return Result<UpdateExhibitResult>.Failure($"Failed to archive exhibit: {ex.Message}");
        }
    }
}
