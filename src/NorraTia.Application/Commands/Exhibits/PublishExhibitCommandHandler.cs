/*
 * Publishes an exhibit in the current tenant's organization and returns its full details.
 * HandleAsync validates the command first, then takes the organization from the context's
 * CurrentTenantId, loads the exhibit within that organization, calls Publish and saves. The saved
 * entity is copied into an ExhibitDto. Validation problems return a validation failure, while
 * exceptions are logged and returned as a generic failure.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

public class PublishExhibitCommandHandler : ICommandHandler<PublishExhibitCommand, Common.Result<ExhibitDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<PublishExhibitCommand> _validator;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<PublishExhibitCommandHandler> _logger;

    public PublishExhibitCommandHandler(
        IApplicationDbContext context,
        IValidator<PublishExhibitCommand> validator,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<PublishExhibitCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    public async Task<Common.Result<ExhibitDto>> HandleAsync(
        PublishExhibitCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Errors are grouped per property, so two messages on "Id" become one entry, "Id"
                // mapped to an array of both messages.
                var validationErrors = validationResult.Errors
                    .GroupBy(e => e.PropertyName)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(e => e.ErrorMessage).ToArray()
                    );

                return Common.Result<ExhibitDto>.ValidationFailure(validationErrors);
            }

            // A missing tenant throws here; the catch below turns it into the generic failure, so
            // the caller cannot tell it apart from other errors.
            if (_context.CurrentTenantId is not Guid orgId)
            {
                throw new InvalidOperationException("No organization context available");
            }

            // As in the other handlers, soft-deleted exhibits are left out by the context's query
            // filter (DeletedAt == null), so a deleted exhibit is not found.
            var exhibit = await _context.Exhibits
                .FirstOrDefaultAsync(e => e.Id == command.Id && e.OrganizationId == orgId, cancellationToken);

            if (exhibit == null)
            {
                // One message covers both a missing exhibit and an exhibit belonging to another
                // organization.
                return Common.Result<ExhibitDto>.Failure("Exhibit not found or access denied");
            }

            exhibit.Publish();
            await _context.SaveChangesAsync(cancellationToken);

            var dto = new ExhibitDto
            {
                Id = exhibit.Id,
                OrganizationId = exhibit.OrganizationId,
                MuseumId = exhibit.MuseumId,
                Name = exhibit.Name,
                Description = exhibit.Description,
                Status = exhibit.Status,
                StartDate = exhibit.StartDate,
                EndDate = exhibit.EndDate,
                ItemIds = exhibit.ItemIds.ToList(),
                CuratorNotes = exhibit.CuratorNotes,
                PublicNotes = exhibit.PublicNotes,
                ThumbnailPhotoId = exhibit.ThumbnailPhotoId,
                CreatedAt = exhibit.CreatedAt,
                UpdatedAt = exhibit.UpdatedAt
            };

            _logger.LogInformation("Exhibit {ExhibitId} published", exhibit.Id);

            return Common.Result<ExhibitDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error publishing exhibit {ExhibitId}", command.Id);
            // Unlike the failure text, the log entry keeps the exception details.
            return Common.Result<ExhibitDto>.Failure("An error occurred while publishing the exhibit");
        }
    }
}
