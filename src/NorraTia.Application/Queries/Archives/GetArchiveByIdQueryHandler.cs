/*
 * Returns one archive of an organization as an ArchiveDto, but only to a caller who holds a
 * non-deleted membership in that organization. The handler first checks membership, then loads the
 * archive through one projection that skips soft-deleted rows and computes the photo and document
 * counts alongside the other fields. Every outcome, including any exception, comes back as a
 * Result rather than being thrown to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Archives;

public class GetArchiveByIdQueryHandler : IQueryHandler<GetArchiveByIdQuery, Result<ArchiveDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetArchiveByIdQueryHandler> _logger;

    public GetArchiveByIdQueryHandler(
        IApplicationDbContext context,
        ILogger<GetArchiveByIdQueryHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<ArchiveDto>> HandleAsync(GetArchiveByIdQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // Membership is checked before the archive is looked up, so a non-member gets the same
            // failure whether or not the archive exists; memberships with DeletedAt set do not
            // count.
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == query.OrganizationId
                    && om.UserId == query.RequestingUserId
                    && om.DeletedAt == null, cancellationToken);

            if (!isMember)
            {
                return Result<ArchiveDto>.Failure("You are not a member of this organization.");
            }

            // Matching OrganizationId as well as Id means an archive owned by another organization
            // is treated as not found. In the projection, documents are linked by LinkedEntityId
            // plus the type string "Archive", and UpdatedAt falls back to CreatedAt for a
            // never-updated archive.
            var archive = await _context.Archives
                .Where(a => a.Id == query.ArchiveId
                    && a.OrganizationId == query.OrganizationId
                    && a.DeletedAt == null)
                .Select(a => new ArchiveDto
                {
                    Id = a.Id,
                    OrganizationId = a.OrganizationId,
                    Name = a.Name,
                    Description = a.Description,
                    CatalogNumber = a.CatalogNumber,
                    ArchiveType = a.ArchiveType,
                    ArchiveTypeName = a.ArchiveType.ToString(),
                    DateFrom = a.DateFrom,
                    DateTo = a.DateTo,
                    Railroad = a.Railroad,
                    OriginalOwner = a.OriginalOwner,
                    AcquisitionSource = a.AcquisitionSource,
                    AcquisitionDate = a.AcquisitionDate,
                    ProvenanceNotes = a.ProvenanceNotes,
                    DonorUserId = a.DonorUserId,
                    DonorName = a.DonorName,
                    RequiresDonorAttribution = a.RequiresDonorAttribution,
                    Material = a.Material,
                    Dimensions = a.Dimensions,
                    Condition = a.Condition,
                    StorageLocation = a.StorageLocation,
                    IsDigitized = a.IsDigitized,
                    DigitalAssetUrl = a.DigitalAssetUrl,
                    ThumbnailUrl = a.ThumbnailUrl,
                    DigitalFormat = a.DigitalFormat,
                    DigitalSizeMB = a.DigitalSizeMB,
                    IsPubliclyVisible = a.IsPubliclyVisible,
                    DisplayPriority = a.DisplayPriority,
                    PhotoCount = a.Photos.Count(p => p.DeletedAt == null),
                    DocumentCount = _context.Documents
                        .Count(d => d.LinkedEntityId == a.Id && d.LinkedEntityType == "Archive" && d.DeletedAt == null),
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.UpdatedAt ?? a.CreatedAt
                })
                .FirstOrDefaultAsync(cancellationToken);

            // A null result covers three cases: an unknown id, a soft-deleted archive, or an
            // archive belonging to another organization.
            if (archive == null)
            {
                return Result<ArchiveDto>.Failure("Archive not found.");
            }

            return Result<ArchiveDto>.Success(archive);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching archive {ArchiveId}", query.ArchiveId);
            // The exception message is copied into the failure text that callers receive. A
            // cancelled token also lands here and is returned as a failure.
            return Result<ArchiveDto>.Failure($"Failed to fetch archive: {ex.Message}");
        }
    }
}
