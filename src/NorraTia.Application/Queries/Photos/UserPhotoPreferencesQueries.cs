using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Photos;

/// <summary>
/// Query to get photo preferences for a specific user
/// </summary>
public class GetUserPhotoPreferencesQuery : IQuery<UserPhotoPreferencesDto>
{
    public Guid UserId { get; set; }
}

/// <summary>
/// DTO containing user's photo preferences
/// </summary>
public class UserPhotoPreferencesDto
{
    /// <summary>
    /// Whether to strip EXIF data when importing from Files app
    /// </summary>
    public bool StripExifData { get; set; }

    /// <summary>
    /// Whether to preserve original date taken when stripping EXIF
    /// </summary>
    public bool PreserveDateTaken { get; set; } = true;
}

/// <summary>
/// Handler for getting user photo preferences from ApplicationUser.Preferences
/// </summary>
public class GetUserPhotoPreferencesQueryHandler : IQueryHandler<GetUserPhotoPreferencesQuery, UserPhotoPreferencesDto>
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<GetUserPhotoPreferencesQueryHandler> _logger;

    public GetUserPhotoPreferencesQueryHandler(
        UserManager<ApplicationUser> userManager,
        ILogger<GetUserPhotoPreferencesQueryHandler> logger)
    {
        _userManager = userManager;
        _logger = logger;
    }

    public async Task<UserPhotoPreferencesDto> HandleAsync(
        GetUserPhotoPreferencesQuery query,
        CancellationToken cancellationToken)
    {
        var user = await _userManager.FindByIdAsync(query.UserId.ToString());
        if (user == null)
        {
            _logger.LogWarning("User {UserId} not found, returning default preferences", query.UserId);
            // An unknown user gets the same defaults as a user with no stored preferences rather
            // than an error.
            return new UserPhotoPreferencesDto
            {
                StripExifData = false, // Default: keep EXIF
                PreserveDateTaken = true
            };
        }

        // These defaults hold unless a stored value overrides them; they must match the DTO
        // defaults for missing keys.
        var _stripExif = false;
        var _preserveDate = true;

        if (user.Preferences != null)
        {
            if (user.Preferences.TryGetValue("Photo.StripExifData", out var stripExifValue))
            {
                // A value that fails to parse makes TryParse write false, which overrides the
                // default. For PreserveDateTaken this means a malformed value turns it off instead
                // of keeping true.
                bool.TryParse(stripExifValue, out _stripExif);
            }
            // Preference keys are plain strings. Renaming them here orphans values already stored
            // under the old key.
            if (user.Preferences.TryGetValue("Photo.PreserveDateTaken", out var preserveDateValue))
            {
                bool.TryParse(preserveDateValue, out _preserveDate);
            }
        }

        return new UserPhotoPreferencesDto
        {
            StripExifData = _stripExif,
            PreserveDateTaken = _preserveDate
        };
    }
}
