/*
 * Creates an exhibit for a user who holds an undeleted membership in the target organization.
 * HandleAsync checks membership, builds the entity through Exhibit.Create, applies each optional
 * part only when the command supplies it, then adds and saves in one call. The result is read back
 * from the saved entity, and any exception is logged and returned as a failed Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

public class CreateExhibitCommandHandler : ICommandHandler<CreateExhibitCommand, Result<CreateExhibitResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateExhibitCommandHandler> _logger;

    public CreateExhibitCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateExhibitCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<CreateExhibitResult>> HandleAsync(
        CreateExhibitCommand command,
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
                return Result<CreateExhibitResult>.Failure("You are not a member of this organization.");
            }

            // The command's OrganizationId is passed as the museumId argument of the factory.
            var exhibit = Exhibit.Create(
                museumId: command.OrganizationId,
                name: command.Name,
                description: command.Description,
                status: command.Status,
                startDate: command.StartDate,
                endDate: command.EndDate
            );

            // An empty list skips AddItems entirely.
            if (command.ItemIds.Any())
            {
                exhibit.AddItems(command.ItemIds);
            }

            // Null and empty strings are both skipped, so notes stay at whatever Create left them;
            // the same holds for public notes below.
            if (!string.IsNullOrEmpty(command.CuratorNotes))
            {
                exhibit.UpdateCuratorNotes(command.CuratorNotes);
            }

            if (!string.IsNullOrEmpty(command.PublicNotes))
            {
                exhibit.UpdatePublicNotes(command.PublicNotes);
            }

            if (command.ThumbnailPhotoId.HasValue)
            {
                exhibit.SetThumbnail(command.ThumbnailPhotoId.Value);
            }

            // Nothing is written until SaveChangesAsync; if it throws, the catch block returns a
            // failure and no exhibit is reported as created.
            _context.Exhibits.Add(exhibit);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created exhibit {ExhibitId} for organization {OrgId}",
                exhibit.Id,
                command.OrganizationId);

            var result = new CreateExhibitResult
            {
                ExhibitId = exhibit.Id,
                Name = exhibit.Name,
                CreatedAt = exhibit.CreatedAt
            };

            return Result<CreateExhibitResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating exhibit for organization {OrgId}", command.OrganizationId);
            // The exception's message is included in the failure text.
            return Result<CreateExhibitResult>.Failure($"Failed to create exhibit: {ex.Message}");
        }
    }
}
