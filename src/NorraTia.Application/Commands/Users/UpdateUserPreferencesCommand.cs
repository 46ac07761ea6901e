/*
 * Saves a user's preferences through ASP.NET Core Identity's UserManager. The handler loads the
 * user by id and converts the typed preferences to a dictionary. It overwrites the stored
 * preferences with that dictionary, stamps UpdatedAt and persists the user with UpdateAsync. A
 * missing user, an Identity failure or an exception each come back as a failed Result.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Identity;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Users;

using UserPreferences = NorraTia.Domain.ValueObjects.UserPreferences;

/// <summary>
/// Command to update user preferences.
/// This command saves user preferences to the ApplicationUser.Preferences property.
/// </summary>
public class UpdateUserPreferencesCommand : ICommand<Result>
{
    /// <summary>
    /// The ID of the user whose preferences to update.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// The new preferences to save.
    /// </summary>
    public UserPreferences Preferences { get; set; } = UserPreferences.CreateDefault();
}

/// <summary>
/// Handler for the UpdateUserPreferencesCommand.
/// </summary>
public class UpdateUserPreferencesCommandHandler : ICommandHandler<UpdateUserPreferencesCommand, Result>
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<UpdateUserPreferencesCommandHandler> _logger;

    public UpdateUserPreferencesCommandHandler(
        UserManager<ApplicationUser> userManager,
        ILogger<UpdateUserPreferencesCommandHandler> logger)
    {
        _userManager = userManager;
        _logger = logger;
    }

    public async Task<Result> HandleAsync(UpdateUserPreferencesCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // FindByIdAsync takes the id as a string, so the Guid is converted first.
            var user = await _userManager.FindByIdAsync(command.UserId.ToString());
            if (user == null)
            {
                _logger.LogWarning("User {UserId} not found for preferences update", command.UserId);
                return Result.Failure("User not found");
            }

            // Convert typed preferences to dictionary for storage
            // Update user preferences
            user.Preferences = command.Preferences.ToDictionary();
            // The stored preferences are replaced whole rather than merged. If a command never
            // sets Preferences, it carries the CreateDefault values, and those overwrite what was
            // saved.
            user.UpdatedAt = DateTime.UtcNow;

            var result = await _userManager.UpdateAsync(user);
            if (!result.Succeeded)
            {
                // All Identity error descriptions are joined with ", ", so errors "A" and "B" give
                // "A, B" in both the log and the returned message.
                var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                _logger.LogError("Failed to update preferences for user {UserId}: {Errors}", command.UserId, errors);
                return Result.Failure("Failed to update preferences: " + errors);
            }

            _logger.LogInformation("Successfully updated preferences for user {UserId}", command.UserId);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating preferences for user {UserId}", command.UserId);
            // Unlike the Identity failure above, the returned message here is generic; the
            // exception details go only to the log.
            return Result.Failure("An error occurred while updating preferences");
        }
    }
}
