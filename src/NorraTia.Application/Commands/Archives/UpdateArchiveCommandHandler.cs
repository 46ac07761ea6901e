/*
 * Applies an edit to an archive record scoped to one organization. The requesting user must hold a
 * membership in that organization that is not soft-deleted, and the archive must belong to it and
 * not be soft-deleted. The command's values then go to the archive's domain update methods in a
 * fixed sequence, followed by a single save, so either all changes persist or, if any step throws,
 * none do.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Archives;

/// <summary>
/// Command handler for updating an existing archive.
/// </summary>
public class UpdateArchiveCommandHandler : ICommandHandler<UpdateArchiveCommand, Result<UpdateArchiveResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateArchiveCommandHandler> _logger;

    public UpdateArchiveCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateArchiveCommandHandler> logger)
    {
        // Null dependencies fail at construction with ArgumentNullException rather than at first
        // use.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns a Result instead of throwing: the membership, lookup and exception paths all become
    /// Failure, and only a completed save yields Success.
    /// </summary>
    public async Task<Result<UpdateArchiveResult>> HandleAsync(
        UpdateArchiveCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // Verify user is a member of this archive's organization
            var membership = await _context.OrganizationMemberships
                .AnyAsync(m => m.OrganizationId == command.OrganizationId
                             && m.UserId == command.RequestingUserId
                             && m.DeletedAt == null,
                         cancellationToken);

            // Membership is checked before the archive is loaded, so a non-member gets the
            // membership message even for an archive id that does not exist.
            if (!membership)
                return Result<UpdateArchiveResult>.Failure("You are not a member of this organization.");

            // Get existing archive
            var archive = await _context.Archives
                .FirstOrDefaultAsync(a => a.Id == command.ArchiveId
                                       && a.OrganizationId == command.OrganizationId
                                       && a.DeletedAt == null,
                                   cancellationToken);

            // Because of the organization filter, an archive id from another organization is
            // reported as not found rather than updated.
            if (archive == null)
                return Result<UpdateArchiveResult>.Failure("Archive not found.");

            // Update basic details
            archive.UpdateDetails(
                command.Name,
                command.ArchiveType,
                command.CatalogNumber,
                command.Description);

            // Update date range
            archive.UpdateDateRange(command.DateFrom, command.DateTo);

            // Update historical context
            archive.UpdateHistoricalContext(command.Railroad, command.OriginalOwner);

            // Update provenance
            archive.UpdateProvenance(
                command.AcquisitionSource,
                command.AcquisitionDate,
                command.ProvenanceNotes);

            // Update donor
            archive.SetDonor(
                command.DonorUserId,
                command.DonorName,
                command.RequiresDonorAttribution);

            // Update physical description
            archive.UpdatePhysicalDescription(
                command.Material,
                command.Dimensions,
                command.Condition,
                command.StorageLocation);

            // Update digital asset
            if (command.IsDigitized && !string.IsNullOrEmpty(command.DigitalAssetUrl))
            {
                // Digitize runs only when IsDigitized is true and a URL is given; with IsDigitized
                // true and an empty URL neither branch runs, and any existing digital asset stays
                // as it was.
                archive.Digitize(
                    command.DigitalAssetUrl,
                    command.ThumbnailUrl,
                    command.DigitalFormat,
                    command.DigitalSizeMB);
            }
            else if (!command.IsDigitized)
            {
                // IsDigitized false clears the digital asset regardless of any URL sent alongside
                // it.
                archive.RemoveDigitalAsset();
            }

            // Update public visibility
            archive.SetPublicVisibility(command.IsPubliclyVisible, command.DisplayPriority);

            // Save changes
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated archive {ArchiveId} for organization {OrgId}",
                archive.Id,
                command.OrganizationId);

            // UpdatedAt may be unset, in which case CreatedAt is reported as the last-change time.
            return Result<UpdateArchiveResult>.Success(new UpdateArchiveResult
            {
                ArchiveId = archive.Id,
                UpdatedAt = archive.UpdatedAt ?? archive.CreatedAt
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating archive {ArchiveId}", command.ArchiveId);
            // Unlike the guard failures, this message includes the exception text, so callers see
            // the underlying error.
            return Result<UpdateArchiveResult>.Failure($"Failed to update archive: {ex.Message}");
        }
    }
}
