/*
 * Creates or updates the current user's interface preferences for the current organization:
 * interface style, phosphor color, CRT effects and uppercase mode. The user and tenant ids come
 * from the database context, and if either is null it returns a failure without querying.
 * Otherwise it looks up the non-deleted row for that user and organization. If none exists it
 * builds one with timestamps. If one exists it updates it through the entity's setter methods.
 * Either way it then saves. Exceptions from the lookup or save are logged and returned as a failed
 * result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.UserPreferences;

/// <summary>
/// Result of the save interface preferences command
/// </summary>
public record SaveInterfacePreferencesResult(bool Success, string? ErrorMessage = null);

/// <summary>
/// Handler for saving interface preferences (Style and Color)
/// </summary>
public class SaveInterfacePreferencesCommandHandler : ICommandHandler<SaveInterfacePreferencesCommand, SaveInterfacePreferencesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SaveInterfacePreferencesCommandHandler> _logger;

    public SaveInterfacePreferencesCommandHandler(
        IApplicationDbContext context,
        ILogger<SaveInterfacePreferencesCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Reads InterfaceStyle, PhosphorColor, CrtEffects and UppercaseMode from the command; none of
    /// them is validated here.
    /// </summary>
    public async Task<SaveInterfacePreferencesResult> HandleAsync(SaveInterfacePreferencesCommand command, CancellationToken cancellationToken)
    {
        _logger.LogInformation("SaveInterfacePreferencesCommandHandler.HandleAsync called: Style={Style}, Color={Color}",
            command.InterfaceStyle, command.PhosphorColor);

        // Both ids are nullable and come from the context itself rather than from a current-user
        // service.
        var userId = _context.CurrentUserId;
        var organizationId = _context.CurrentTenantId;

        _logger.LogInformation("Context values: UserId={UserId}, OrganizationId={OrganizationId}", userId, organizationId);

        // This check sits outside the try block, so only the lookup and the save are covered by
        // the catch below.
        if (userId == null || organizationId == null)
        {
            _logger.LogInformation("Cannot save interface preferences: User={UserId}, Org={OrgId} (one or both are null)",
                userId, organizationId);
            return new SaveInterfacePreferencesResult(false, "User or organization context not available");
        }

        try
        {
            // Matching on both user and organization gives a user a separate row in each
            // organization.
            var preference = await _context.UserPreferences
                .FirstOrDefaultAsync(p => p.UserId == userId.Value && p.OrganizationId == organizationId.Value && p.DeletedAt == null, cancellationToken);

            if (preference == null)
            {
                // CreatedAt and UpdatedAt come from two separate DateTime.UtcNow reads. The
                // terminal fields take the command values directly.
                preference = new Domain.Entities.UserPreference
                {
                    UserId = userId.Value,
                    OrganizationId = organizationId.Value,
                    InterfaceStyle = command.InterfaceStyle,
                    TerminalPhosphorColor = command.PhosphorColor,
                    TerminalCrtEffects = command.CrtEffects,
                    TerminalUppercaseMode = command.UppercaseMode,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };
                _context.UserPreferences.Add(preference);
                _logger.LogInformation("Created new interface preferences for user {UserId} org {OrgId}: Style={Style}, Color={Color}",
                    userId.Value, organizationId.Value, command.InterfaceStyle, command.PhosphorColor);
            }
            else
            {
                // Existing rows are changed through the domain methods rather than by assigning
                // properties. Any timestamp handling is left to those methods.
                preference.SetInterfaceStyle(command.InterfaceStyle);
                preference.SetTerminalPreferences(command.PhosphorColor, command.CrtEffects, command.UppercaseMode);
                _logger.LogInformation("Updated interface preferences for user {UserId} org {OrgId}: Style={Style}, Color={Color}",
                    userId.Value, organizationId.Value, command.InterfaceStyle, command.PhosphorColor);
            }

            // Add only starts tracking the new entity; the insert or update is written here.
            await _context.SaveChangesAsync(cancellationToken);

            return new SaveInterfacePreferencesResult(true);
        }
        catch (Exception ex)
        {
            // The error log carries only the user id, which is non-null here.
            _logger.LogError(ex, "Error saving interface preferences for user {UserId}", userId);
            return new SaveInterfacePreferencesResult(false, "Failed to save preferences");
        }
    }
}
