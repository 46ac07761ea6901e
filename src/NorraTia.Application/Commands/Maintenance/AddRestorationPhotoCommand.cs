/*
 * Adds a photo record to a restoration project for the current tenant organization and returns it
 * as a DTO inside a Result. The handler resolves the tenant and parses the string photo type and
 * optional phase into enums. It then confirms that both the project and the document exist, belong
 * to that organization and are not soft-deleted. Only after all of that does it create the entity,
 * save it and map it back. Each failed check returns a Result failure with a message instead of
 * throwing, and nothing is added to the context until every check has passed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.Domain.Enums.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to add a photo to a restoration project.
/// </summary>
public sealed record AddRestorationPhotoCommand : ICommand<Result<RestorationPhotoDto>>
{
    /// <summary>
    /// Restoration project the photo belongs to.
    /// </summary>
    public Guid RestorationProjectId { get; init; }

    /// <summary>
    /// Document containing the photo.
    /// </summary>
    public Guid DocumentId { get; init; }

    /// <summary>
    /// Type of photo.
    /// </summary>
    public string PhotoType { get; init; } = string.Empty;

    /// <summary>
    /// Photo caption.
    /// </summary>
    public string? Caption { get; init; }

    /// <summary>
    /// Display order in gallery.
    /// </summary>
    public int DisplayOrder { get; init; }

    /// <summary>
    /// Associated restoration phase (optional).
    /// </summary>
    public string? Phase { get; init; }
}

/// <summary>
/// Handler for AddRestorationPhotoCommand.
/// </summary>
public sealed class AddRestorationPhotoCommandHandler : ICommandHandler<AddRestorationPhotoCommand, Result<RestorationPhotoDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AddRestorationPhotoCommandHandler> _logger;

    public AddRestorationPhotoCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<AddRestorationPhotoCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<RestorationPhotoDto>> HandleAsync(
        AddRestorationPhotoCommand command,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        // Guid.Empty from the tenant service is treated as having no tenant, so the request stops
        // before any database query runs.
        if (organizationId == Guid.Empty)
        {
            return Result<RestorationPhotoDto>.Failure("No organization context available");
        }

        // Parse photo type
        if (!Enum.TryParse<RestorationPhotoType>(command.PhotoType, true, out var photoType))
        {
            // Parsing ignores case, so any casing of a member name matches; Enum.TryParse also
            // accepts numeric strings, which succeed even when no named member has that value.
            return Result<RestorationPhotoDto>.Failure($"Invalid photo type: {command.PhotoType}");
        }

        // Parse phase (optional)
        RestorationPhase? phase = null;
        // Null and empty both mean no phase, but whitespace-only text is not empty, so it goes on
        // to parsing and fails there.
        if (!string.IsNullOrEmpty(command.Phase))
        {
            if (!Enum.TryParse<RestorationPhase>(command.Phase, true, out var parsedPhase))
            {
                return Result<RestorationPhotoDto>.Failure($"Invalid restoration phase: {command.Phase}");
            }
            phase = parsedPhase;
        }

        // Verify project exists and belongs to organization
        var projectExists = await _context.RestorationProjects
            .AnyAsync(p =>
                p.Id == command.RestorationProjectId &&
                p.OrganizationId == organizationId &&
                p.DeletedAt == null,
                cancellationToken);

        // The query matches id, organization and a null DeletedAt together, so a project of
        // another tenant, a soft-deleted project and an unknown id all produce this same message.
        if (!projectExists)
        {
            return Result<RestorationPhotoDto>.Failure($"Restoration project {command.RestorationProjectId} not found");
        }

        // Verify document exists and belongs to organization
        var documentExists = await _context.Documents
            .AnyAsync(d =>
                d.Id == command.DocumentId &&
                d.OrganizationId == organizationId &&
                d.DeletedAt == null,
                cancellationToken);

        // The project is checked first, so when both the project and the document are missing,
        // only the project is reported.
        if (!documentExists)
        {
            return Result<RestorationPhotoDto>.Failure($"Document {command.DocumentId} not found");
        }

        // Create receives the enums parsed above rather than the command's strings.
        var photo = RestorationPhoto.Create(
            organizationId: organizationId,
            restorationProjectId: command.RestorationProjectId,
            documentId: command.DocumentId,
            photoType: photoType,
            caption: command.Caption,
            displayOrder: command.DisplayOrder,
            phase: phase);

        _context.RestorationPhotos.Add(photo);
        await _context.SaveChangesAsync(cancellationToken);

        // The DTO is built from the entity after SaveChangesAsync, so values set during creation
        // or saving appear in the response; enums go back out as their declared member names,
        // whatever casing the request used, and a null phase stays null.
        var dto = new RestorationPhotoDto
        {
            Id = photo.Id,
            RestorationProjectId = photo.RestorationProjectId,
            DocumentId = photo.DocumentId,
            PhotoType = photo.PhotoType.ToString(),
            Caption = photo.Caption,
            DisplayOrder = photo.DisplayOrder,
            Phase = photo.Phase?.ToString(),
            CreatedAt = photo.CreatedAt
        };

        // Logged only after the save succeeds, so only persisted photos are recorded.
        _logger.LogInformation(
            "Added photo {PhotoId} to restoration project {ProjectId} in organization {OrganizationId}",
            photo.Id, command.RestorationProjectId, organizationId);

        return Result<RestorationPhotoDto>.Success(dto);
    }
}
