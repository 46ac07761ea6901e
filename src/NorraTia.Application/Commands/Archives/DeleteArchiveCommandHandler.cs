/*
 * Soft-deletes an archive by stamping its DeletedAt with the current UTC time instead of removing
 * the row. The handler first checks that the requester has an active membership in the
 * organization. It then looks the archive up by id, scoped to that organization and to rows not
 * already deleted. A refused user, a missing archive or any exception is returned as a failure
 * Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Archives;

/// <summary>
/// Handler for soft-deleting an archive record
/// </summary>
public class DeleteArchiveCommandHandler : ICommandHandler<DeleteArchiveCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteArchiveCommandHandler> _logger;

    public DeleteArchiveCommandHandler(
        IApplicationDbContext context,
        ILogger<DeleteArchiveCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<bool>> HandleAsync(
        DeleteArchiveCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == command.OrganizationId &&
                               om.UserId == command.RequestingUserId &&
                               om.DeletedAt == null, cancellationToken);

            if (!isMember)
            {
                return Result<bool>.Failure("You are not a member of this organization.");
            }

            // Filtering on OrganizationId means an id belonging to another organization reports
            // "not found". Excluding rows with DeletedAt set means a second delete of the same
            // archive also fails.
            var archive = await _context.Archives
                .FirstOrDefaultAsync(a =>
                    a.Id == command.ArchiveId &&
                    a.OrganizationId == command.OrganizationId &&
                    a.DeletedAt == null, cancellationToken);

            if (archive == null)
            {
                return Result<bool>.Failure("Archive not found.");
            }

            // The row stays in the table, and the DeletedAt == null filters used in these handlers
            // are what hide it afterwards.
            archive.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Soft deleted archive {ArchiveId} for organization {OrgId}",
                archive.Id, command.OrganizationId);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting archive {ArchiveId}", command.ArchiveId);
            // The raw exception message is passed back to the caller inside the failure Result.
            return Result<bool>.Failure($"Failed to delete archive: {ex.Message}");
        }
    }
}
