/*
 * Creates a collaborator for the current tenant from a command. The handler builds the entity
 * through its factory and applies contact, platform, niche, notes and tag details, each only when
 * the command supplies something for it. It then adds the entity and saves once. Errors are
 * caught, logged and returned as a failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Dpp.Collaborator;

/// <summary>
/// Command to create a new DPP collaborator.
/// </summary>
public class CreateDppCollaboratorCommand : ICommand<CreateDppCollaboratorResult>
{
    /// <summary>
    /// Not read by the handler; the organization comes from the tenant service.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Company { get; set; }
    public DppCollaboratorType CollaboratorType { get; set; }
    public string? Platform { get; set; }
    public string? Handle { get; set; }
    public string? ProfileUrl { get; set; }
    public int? FollowerCount { get; set; }
    public decimal? EngagementRate { get; set; }
    public string? Niche { get; set; }
    /// <summary>
    /// Stored as one comma-joined string, so ["beauty", "travel"] becomes "beauty,travel"; an empty
    /// list skips SetTags.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public string? Notes { get; set; }
}

/// <summary>
/// Result of creating a DPP collaborator.
/// </summary>
public class CreateDppCollaboratorResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? CollaboratorName { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateDppCollaboratorCommand.
/// </summary>
public class CreateDppCollaboratorCommandHandler : ICommandHandler<CreateDppCollaboratorCommand, CreateDppCollaboratorResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateDppCollaboratorCommandHandler> _logger;

    public CreateDppCollaboratorCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateDppCollaboratorCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateDppCollaboratorResult> HandleAsync(
        CreateDppCollaboratorCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // With no tenant the handler returns before building anything.
            if (tenantId == null)
            {
                return new CreateDppCollaboratorResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Creating DPP collaborator for organization {OrganizationId}",
                tenantId.Value);

            // Create collaborator
            var collaborator = DppCollaborator.Create(
                tenantId.Value,
                command.Name,
                command.CollaboratorType,
                command.Email,
                command.Platform);

            // Update contact info
            if (!string.IsNullOrWhiteSpace(command.Phone) || !string.IsNullOrWhiteSpace(command.Company))
            {
                // Phone and company are packed into one JSON object passed as the third argument,
                // with the first two null. The serializer writes both properties, so Phone "x"
                // with no company gives {"phone":"x","company":null}.
                collaborator.UpdateContactInfo(
                    null,
                    null,
                    System.Text.Json.JsonSerializer.Serialize(new { phone = command.Phone, company = command.Company }));
            }

            // Update platform info for influencers
            if (!string.IsNullOrWhiteSpace(command.Handle) ||
                !string.IsNullOrWhiteSpace(command.ProfileUrl) ||
                command.FollowerCount.HasValue ||
                command.EngagementRate.HasValue)
            {
                // Platform is passed again here after Create. This block runs when any of handle,
                // profile URL, follower count or engagement rate is present, and the missing ones
                // go in as null.
                collaborator.UpdatePlatformInfo(
                    command.Platform,
                    command.Handle,
                    command.ProfileUrl,
                    command.FollowerCount,
                    command.EngagementRate);
            }

            if (!string.IsNullOrWhiteSpace(command.Niche))
            {
                collaborator.SetNiche(command.Niche);
            }

            if (!string.IsNullOrWhiteSpace(command.Notes))
            {
                collaborator.SetNotes(command.Notes);
            }

            // A null Tags list, which the setter allows, makes Count throw, and that ends in the
            // catch below as a failure result.
            if (command.Tags.Count > 0)
            {
                collaborator.SetTags(string.Join(",", command.Tags));
            }

            // AddAsync only tracks the entity; the save below writes it, and Id and Name are read
            // from the entity afterwards for the result.
            await _context.DppCollaborators.AddAsync(collaborator, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created DPP collaborator {CollaboratorId} for organization {OrganizationId}",
                collaborator.Id,
                tenantId.Value);

            return new CreateDppCollaboratorResult
            {
                Success = true,
                Id = collaborator.Id,
                CollaboratorName = collaborator.Name
            };
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged with its details, while the caller
            // gets only the generic message.
            _logger.LogError(ex, "Error creating DPP collaborator");

            return new CreateDppCollaboratorResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the collaborator"
            };
        }
    }
}
