/*
 * Handles a request to change the signed-in user's own profile. The command carries a target user
 * id plus optional field values. The handler rejects any id other than the current user's, loads
 * the user row, merges the supplied values over the stored ones, stamps the update time and saves.
 * It then looks up the user's primary organization and returns a profile DTO built from the saved
 * entity, turning any exception into a failure result.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Users;

/// <summary>
/// Every field except UserId is nullable, so a caller can send only what changes; UserId must match
/// the current user or the handler fails before touching the database.
/// </summary>
public class UpdateUserProfileCommand : ICommand<Result<UserProfileDto>>
{
    public Guid UserId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? DisplayName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Bio { get; set; }
    public string? Location { get; set; }
    public string? Website { get; set; }
    public string? ProfilePictureUrl { get; set; }
    /// <summary>
    /// When non-null, the handler assigns this dictionary as a whole, so keys left out are dropped
    /// rather than merged, and an empty dictionary clears every stored preference.
    /// </summary>
    public Dictionary<string, string>? Preferences { get; set; }
    /// <summary>
    /// Nullable so that false can be sent as a real change, distinct from null, which leaves the
    /// setting as it is.
    /// </summary>
    public bool? IsPublicProfile { get; set; }
}

/// <summary>
/// Applies a partial profile update for the signed-in user only; null fields keep their stored
/// values.
/// </summary>
public class UpdateUserProfileCommandHandler : ICommandHandler<UpdateUserProfileCommand, Result<UserProfileDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IUserOrganizationService _userOrganizationService;
    private readonly ILogger<UpdateUserProfileCommandHandler> _logger;

    public UpdateUserProfileCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IUserOrganizationService userOrganizationService,
        ILogger<UpdateUserProfileCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _userOrganizationService = userOrganizationService;
        _logger = logger;
    }

    public async Task<Result<UserProfileDto>> HandleAsync(
        UpdateUserProfileCommand request,
        CancellationToken cancellationToken)
    {
        try
        {
            // Check if user is updating their own profile
            if (request.UserId != _currentUserService.UserId)
            {
                return Result<UserProfileDto>.Failure("You can only update your own profile");
            }

            // Finds the row by primary key; no match yields null, which becomes the not-found
            // failure below.
            var user = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

            if (user == null)
            {
                return Result<UserProfileDto>.Failure("User not found");
            }

            // Update profile fields
            user.UpdateProfile(
                request.FirstName ?? user.FirstName,
                request.LastName ?? user.LastName,
                request.Bio ?? user.Bio,
                request.Location ?? user.Location,
                request.Website ?? user.Website);

            // Only non-empty values are reassigned after UpdateProfile, so an empty Bio, Location
            // or Website still ends up as whatever UpdateProfile stored.
            if (!string.IsNullOrEmpty(request.Bio))
            {
                user.Bio = request.Bio;
            }

            if (!string.IsNullOrEmpty(request.Location))
            {
                user.Location = request.Location;
            }

            if (!string.IsNullOrEmpty(request.Website))
            {
                user.Website = request.Website;
            }

            // DisplayName and PhoneNumber are tested only for null, unlike Bio, Location, Website
            // and ProfilePictureUrl, so sending an empty string here does store an empty value.
            if (request.DisplayName != null)
            {
                user.DisplayName = request.DisplayName;
            }

            if (request.PhoneNumber != null)
            {
                user.PhoneNumber = request.PhoneNumber;
            }

            // Update profile picture
            if (!string.IsNullOrEmpty(request.ProfilePictureUrl))
            {
                // Uses the empty check, so a picture URL can be replaced but not cleared through
                // this command; sending an empty string leaves the old one in place.
                user.ProfilePictureUrl = request.ProfilePictureUrl;
            }

            // Update preferences - store the dictionary directly
            if (request.Preferences != null)
            {
                user.Preferences = request.Preferences;
            }

            // Update public profile setting
            if (request.IsPublicProfile.HasValue)
            {
                user.IsPublicProfile = request.IsPublicProfile.Value;
            }

            // SaveChangesAsync runs before the organization lookup, so if that lookup throws, the
            // change is already saved even though a failure result is returned.
            user.UpdatedAt = DateTime.UtcNow;
            // UpdatedAt is set just before this save, so the stored row and the returned DTO carry
            // the same timestamp.
            await _context.SaveChangesAsync(cancellationToken);

            // Map to DTO
            var organizationId = await _userOrganizationService.GetPrimaryOrganizationIdAsync(user.Id, cancellationToken);
            // Built from the entity after saving, so it shows the merged values, including counts
            // and rank that the command cannot change; only OrganizationId comes from the
            // organization service rather than the user row.
            var userProfile = new UserProfileDto
            {
                Id = user.Id,
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                DisplayName = user.DisplayName,
                PhoneNumber = user.PhoneNumber,
                Bio = user.Bio,
                Location = user.Location,
                Website = user.Website,
                ProfilePictureUrl = user.ProfilePictureUrl,
                OrganizationId = organizationId,
                Role = user.Role,
                FollowerCount = user.FollowerCount,
                FollowingCount = user.FollowingCount,
                TotalPoints = user.TotalPoints,
                UserRank = user.UserRank,
                LastActivityAt = user.LastActivityAt,
                IsPublicProfile = user.IsPublicProfile,
                Preferences = user.Preferences,
                IsEmailVerified = user.IsEmailVerified,
                CreatedAt = user.CreatedAt,
                UpdatedAt = user.UpdatedAt
            };

            _logger.LogInformation("User profile updated for user {UserId}", request.UserId);
            return Result<UserProfileDto>.Success(userProfile);
        }
        catch (Exception ex)
        {
            // The catch also covers the save and the organization lookup, and it logs the user id
            // from the request together with the exception.
            _logger.LogError(ex, "Error updating user profile for user {UserId}", request.UserId);
            // The exception message is returned to the caller as part of the failure text.
            return Result<UserProfileDto>.Failure("Failed to update profile: " + ex.Message);
        }
    }
    }
