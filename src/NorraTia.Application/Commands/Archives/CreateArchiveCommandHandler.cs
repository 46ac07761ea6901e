/*
 * Creates an archive record for an organization, but only after confirming that the requesting
 * user has a membership there with no DeletedAt set. The archive is built through the entity's
 * Create factory. Each optional group of fields is then applied only when at least one value in
 * that group is supplied. Visibility is always set last, before the entity is staged and written
 * in a single SaveChangesAsync call. Any exception from the query, the entity methods or the save
 * is logged and returned as a failure Result carrying its message, so callers never see it thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Archives;

/// <summary>
/// Handler for creating a new archive record
/// </summary>
public class CreateArchiveCommandHandler : ICommandHandler<CreateArchiveCommand, Result<CreateArchiveResult>>
{
    /// <summary>
    /// The same context serves both the membership lookup and the insert of the new archive.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateArchiveCommandHandler> _logger;

    public CreateArchiveCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateArchiveCommandHandler> logger)
    {
        // The null guards make a missing dependency fail when the handler is constructed, not
        // partway through a request.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<CreateArchiveResult>> HandleAsync(
        CreateArchiveCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // A membership row whose DeletedAt is set counts as removed, so a soft-deleted member
            // is refused just like a non-member.
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == command.OrganizationId &&
                               om.UserId == command.RequestingUserId &&
                               om.DeletedAt == null, cancellationToken);

            if (!isMember)
            {
                // Returns before the archive is built, so nothing is staged for a refused user.
                return Result<CreateArchiveResult>.Failure("You are not a member of this organization.");
            }

            // Create the archive
            var archive = Archive.Create(
                command.OrganizationId,
                command.Name,
                command.ArchiveType,
                command.CatalogNumber,
                command.Description);

            // Set date range if provided
            if (command.DateFrom.HasValue || command.DateTo.HasValue)
            {
                // This runs when either bound is present, so one side may be passed as null; for
                // example, only DateFrom set still calls UpdateDateRange with DateTo null.
                archive.UpdateDateRange(command.DateFrom, command.DateTo);
            }

            // Set historical context if provided
            if (!string.IsNullOrEmpty(command.Railroad) || !string.IsNullOrEmpty(command.OriginalOwner))
            {
                // IsNullOrEmpty treats an empty string like null; Railroad "" with OriginalOwner
                // null skips this call entirely.
                archive.UpdateHistoricalContext(command.Railroad, command.OriginalOwner);
            }

            // Set provenance if provided
            if (!string.IsNullOrEmpty(command.AcquisitionSource) || 
                command.AcquisitionDate.HasValue ||
                !string.IsNullOrEmpty(command.ProvenanceNotes))
            {
                archive.UpdateProvenance(
                    command.AcquisitionSource,
                    command.AcquisitionDate,
                    command.ProvenanceNotes);
            }

            // Set donor info if provided
            if (command.DonorUserId.HasValue || !string.IsNullOrEmpty(command.DonorName))
            {
                // RequiresDonorAttribution is only applied when a donor id or name is present; on
                // its own it has no effect here.
                archive.SetDonor(command.DonorUserId, command.DonorName, command.RequiresDonorAttribution);
            }

            // Set physical description if provided
            if (!string.IsNullOrEmpty(command.Material) || 
                !string.IsNullOrEmpty(command.Dimensions) ||
                !string.IsNullOrEmpty(command.Condition) ||
                !string.IsNullOrEmpty(command.StorageLocation))
            {
                archive.UpdatePhysicalDescription(
                    command.Material,
                    command.Dimensions,
                    command.Condition,
                    command.StorageLocation);
            }

            // Set digital info if provided
            if (command.IsDigitized && !string.IsNullOrEmpty(command.DigitalAssetUrl))
            {
                // Both conditions are required: IsDigitized true with an empty DigitalAssetUrl
                // leaves the archive undigitized without raising an error.
                archive.Digitize(
                    command.DigitalAssetUrl,
                    command.ThumbnailUrl,
                    command.DigitalFormat,
                    command.DigitalSizeMB);
            }

            // Set public visibility
            archive.SetPublicVisibility(command.IsPubliclyVisible, command.DisplayPriority);

            // Add only stages the entity, and nothing is written until SaveChangesAsync. The Id
            // and CreatedAt used below are read from the entity after the save.
            _context.Archives.Add(archive);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created archive {ArchiveId} '{Name}' for organization {OrgId}",
                archive.Id, archive.Name, command.OrganizationId);

            return Result<CreateArchiveResult>.Success(new CreateArchiveResult
            {
                ArchiveId = archive.Id,
                Name = archive.Name,
                CreatedAt = archive.CreatedAt
            });
        }
        catch (Exception ex)
        {
            // This catch also receives OperationCanceledException, so a cancelled request comes
            // back as a failure Result rather than a thrown cancellation.
            _logger.LogError(ex, "Error creating archive for organization {OrgId}", command.OrganizationId);
            return Result<CreateArchiveResult>.Failure($"Failed to create archive: {ex.Message}");
        }
    }
}
