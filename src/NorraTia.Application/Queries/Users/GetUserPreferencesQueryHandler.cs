/*
 * Loads a user's stored preference dictionary through the Identity user manager and turns it into
 * the UserPreferences value object. An unknown user and any exception raised while loading both
 * yield the default preferences, so the caller gets a usable value instead of an error, with a
 * warning or error written to the log.
 */
using NorraTia.Domain.ValueObjects;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Users;

/// <summary>
/// Handler for GetUserPreferencesQuery.
/// Retrieves user preferences from ApplicationUser.
/// </summary>
public class GetUserPreferencesQueryHandler : IQueryHandler<GetUserPreferencesQuery, Domain.ValueObjects.UserPreferences>
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<GetUserPreferencesQueryHandler> _logger;

    public GetUserPreferencesQueryHandler(
        UserManager<ApplicationUser> userManager,
        ILogger<GetUserPreferencesQueryHandler> logger)
    {
        _userManager = userManager;
        _logger = logger;
    }

    public async Task<Domain.ValueObjects.UserPreferences> HandleAsync(GetUserPreferencesQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // The Guid is passed as its standard hyphenated string because FindByIdAsync takes a
            // string key; the cancellation token is not forwarded here.
            var user = await _userManager.FindByIdAsync(query.UserId.ToString());

            if (user == null)
            {
                _logger.LogWarning("User {UserId} not found, returning default preferences", query.UserId);
                return Domain.ValueObjects.UserPreferences.CreateDefault();
            }

            var preferences = Domain.ValueObjects.UserPreferences.FromDictionary(user.Preferences);
            _logger.LogDebug("Retrieved preferences for user {UserId}", query.UserId);

            return preferences;
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the caller cannot tell a lookup failure
            // apart from a user whose settings are simply the defaults.
            _logger.LogError(ex, "Error retrieving preferences for user {UserId}", query.UserId);
            return Domain.ValueObjects.UserPreferences.CreateDefault();
        }
    }
}
