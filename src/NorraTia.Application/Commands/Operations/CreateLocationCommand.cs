/*
 * Creates an operations location on a layout and saves it. The location type text is parsed first,
 * and the organization falls back to the current tenant when the request leaves it empty. If
 * neither gives an organization, the request is refused before anything is built. Optional details
 * and a source cell are applied after creation, then the location is saved and its id returned.
 * Exceptions become a generic failure result.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class CreateLocationCommand : ICommand<CreateLocationCommandResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to empty text. Enum.TryParse rejects empty text, so every caller must supply a
    /// type.
    /// </summary>
    public string LocationType { get; set; } = string.Empty;
    public string? Division { get; set; }
    public Guid? SubdivisionId { get; set; }
    public decimal? MilePost { get; set; }
    public string? OperatingHours { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// When present, it is recorded on the location through SetSourceCell after creation.
    /// </summary>
    public Guid? SourceCellId { get; set; }
}

public class CreateLocationCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid LocationId { get; set; }
}

public class CreateLocationCommandHandler : ICommandHandler<CreateLocationCommand, CreateLocationCommandResult>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Used only when the command's OrganizationId is empty, as a fallback source for the
    /// organization.
    /// </summary>
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateLocationCommandHandler> _logger;

    public CreateLocationCommandHandler(IApplicationDbContext context, ITenantService tenantService, ILogger<CreateLocationCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateLocationCommandResult> HandleAsync(CreateLocationCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Parse enum
            if (!Enum.TryParse<OperationsLocationType>(command.LocationType, true, out var locationType))
            {
                return new CreateLocationCommandResult { Success = false, ErrorMessage = $"Invalid location type: {command.LocationType}" };
            }

            // Resolve OrganizationId from context if not provided
            var orgId = command.OrganizationId != Guid.Empty
                ? command.OrganizationId
                : _tenantService.CurrentTenantId ?? Guid.Empty;

            // Reached when the command gave no organization and the tenant service has no current
            // tenant, or has Guid.Empty as its tenant.
            if (orgId == Guid.Empty)
            {
                return new CreateLocationCommandResult { Success = false, ErrorMessage = "Organization context not found. Please refresh and try again." };
            }

            // The resolved orgId is used here rather than command.OrganizationId, so a location
            // created through the tenant fallback still carries an organization.
            var location = OperationsLocation.Create(
                orgId,
                command.LayoutId,
                command.Name,
                locationType,
                command.Division,
                command.SubdivisionId);

            // Set additional properties
            if (command.MilePost.HasValue || !string.IsNullOrWhiteSpace(command.OperatingHours) || !string.IsNullOrWhiteSpace(command.Notes))
            {
                // Called only if a milepost, operating hours or notes were given. It repeats the
                // name, type, division and subdivision so they keep the values Create set.
                location.UpdateDetails(
                    command.Name,
                    locationType,
                    command.Division,
                    command.SubdivisionId,
                    command.MilePost,
                    command.OperatingHours,
                    command.Notes);
            }

            // Skipped when the value is null, so no source cell is set in that case.
            if (command.SourceCellId.HasValue)
            {
                location.SetSourceCell(command.SourceCellId);
            }

            // Add and save come after every change to the entity, so a single save writes the
            // complete location.
            await _context.OperationsLocations.AddAsync(location, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created operations location '{Name}' ({Type}) on layout {LayoutId}",
                location.Name, location.LocationType, location.LayoutId);

            return new CreateLocationCommandResult
            {
                Success = true,
                LocationId = location.Id
            };
        }
        catch (Exception ex)
        {
            // Logs the requested name with the exception. The caller gets only a generic message.
            _logger.LogError(ex, "Error creating operations location '{Name}'", command.Name);
            return new CreateLocationCommandResult { Success = false, ErrorMessage = "An error occurred while creating the location" };
        }
    }
}
