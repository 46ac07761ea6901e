/*
 * Soft-deletes an exhibit for a user who holds an undeleted membership in its organization.
 * HandleAsync checks membership, finds the exhibit in that organization among rows whose DeletedAt
 * is null, stamps DeletedAt with the current UTC time and saves. Failures and exceptions come back
 * as a failed Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

public class DeleteExhibitCommandHandler : ICommandHandler<DeleteExhibitCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteExhibitCommandHandler> _logger;

    public DeleteExhibitCommandHandler(
        IApplicationDbContext context,
        ILogger<DeleteExhibitCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<bool>> HandleAsync(
        DeleteExhibitCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == command.OrganizationId
                             && om.UserId == command.RequestingUserId
                             && om.DeletedAt == null, cancellationToken);

            if (!isMember)
            {
                return Result<bool>.Failure("You are not a member of this organization.");
            }

            var exhibit = await _context.Exhibits
                .FirstOrDefaultAsync(e => e.Id == command.ExhibitId
                                       && e.OrganizationId == command.OrganizationId
                                       && e.DeletedAt == null, cancellationToken);

            if (exhibit is null)
            {
                return Result<bool>.Failure("Exhibit not found.");
            }

            // The row is kept and only marked; because lookups here filter on DeletedAt == null,
            // deleting the same exhibit again returns "Exhibit not found."
            exhibit.DeletedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Deleted exhibit {ExhibitId} from organization {OrgId}",
                command.ExhibitId,
                command.OrganizationId);

            // Success always carries true; every failure path uses Result.Failure instead of
            // false.
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting exhibit {ExhibitId}", command.ExhibitId);
            return Result<bool>.Failure($"Failed to delete exhibit: {ex.Message}");
        }
    }
}
