/*
 * Saves which organization a user has selected in their UserPreference row. It looks up a
 * non-deleted preference for the user with global query filters ignored, so a row under any
 * organization can be found. With no row, an organization id is required, and the new row uses it
 * as both OrganizationId and SelectedOrganizationId. With a row, the id, which may be null, goes
 * to SetSelectedOrganization. There is no try/catch, so database exceptions reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.UserPreferences;

/// <summary>
/// Command to explicitly persist user's organizational context/selection.
/// </summary>
public record SetSelectedOrganizationCommand(Guid UserId, Guid? OrganizationId) : ICommand<Result>;

/// <summary>
/// Handler that updates the user's UserPreference record.
/// </summary>
public class SetSelectedOrganizationCommandHandler : ICommandHandler<SetSelectedOrganizationCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SetSelectedOrganizationCommandHandler> _logger;

    public SetSelectedOrganizationCommandHandler(
        IApplicationDbContext context,
        ILogger<SetSelectedOrganizationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// The user id comes from the command, not from the current request context.
    /// </summary>
    public async Task<Result> HandleAsync(SetSelectedOrganizationCommand command, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Setting selected organization {OrganizationId} for user {UserId}", 
            command.OrganizationId, command.UserId);

        // FirstOrDefaultAsync has no ordering, so if a user has rows in several organizations, the
        // one updated is not determined here.
        var preference = await _context.UserPreferences
            .IgnoreQueryFilters() // Include all preferences even if they somehow have a different OrgId
            .FirstOrDefaultAsync(p => p.UserId == command.UserId && p.DeletedAt == null, cancellationToken);

        if (preference == null)
        {
            // Creating a row needs a concrete organization, because it also becomes the row's
            // OrganizationId.
            if (!command.OrganizationId.HasValue)
            {
                _logger.LogWarning("Cannot create preference without target organization for user {UserId}", command.UserId);
                return Result.Failure("Target organization is required.");
            }

            // Unlike the interface-preferences handler, no timestamps are set on this new row.
            preference = new UserPreference
            {
                UserId = command.UserId,
                OrganizationId = command.OrganizationId.Value,
                SelectedOrganizationId = command.OrganizationId
            };
            _context.UserPreferences.Add(preference);
            _logger.LogInformation("Created new user preference for user {UserId} with OrganizationId {OrgId}", 
                command.UserId, command.OrganizationId);
        }
        else
        {
            // A null here passes straight through, letting an existing row hold no selected
            // organization.
            preference.SetSelectedOrganization(command.OrganizationId);
            _logger.LogInformation("Updated user preference for user {UserId}: SelectedOrganizationId = {OrgId}", 
                command.UserId, command.OrganizationId);
        }

        // Both the insert and the update are written here.
        await _context.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("✅ Successfully persisted organization preference {OrgId} for user {UserId}", 
            command.OrganizationId, command.UserId);
            
        return Result.Success();
    }
}
