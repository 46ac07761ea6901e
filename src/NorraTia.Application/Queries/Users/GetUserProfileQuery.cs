/*
 * Builds a profile DTO either for the id given in the query or, when that is null, for the current
 * user. The user is loaded together with their memberships and each membership's organization. The
 * organization id comes from the organization service, and the organization name comes from the
 * first non-deleted membership flagged primary. A missing id, an unknown user or any exception is
 * returned as a failed Result instead of being thrown.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Users;

/// <summary>
/// Query to get user profile information
/// </summary>
public class GetUserProfileQuery : IQuery<Result<UserProfileDto>>
{
    /// <summary>
    /// Optional: null selects the current user from ICurrentUserService.
    /// </summary>
    public Guid? UserId { get; set; }
}

/// <summary>
/// Handler for getting user profile
/// </summary>
public class GetUserProfileQueryHandler : IQueryHandler<GetUserProfileQuery, Result<UserProfileDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IUserOrganizationService _userOrganizationService;
    private readonly ILogger<GetUserProfileQueryHandler> _logger;

    public GetUserProfileQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IUserOrganizationService userOrganizationService,
        ILogger<GetUserProfileQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _userOrganizationService = userOrganizationService;
        _logger = logger;
    }

    public async Task<Result<UserProfileDto>> HandleAsync(GetUserProfileQuery request, CancellationToken cancellationToken)
    {
        try
        {
            // An explicit id takes precedence. An explicitly supplied empty Guid does not fall
            // back to the current user, because ?? only replaces null, so it is rejected as
            // unauthenticated too.
            var userId = request.UserId ?? _currentUserService.UserId;
            
            if (userId == Guid.Empty)
            {
                return Result<UserProfileDto>.Failure("User not authenticated");
            }

            // Query the actual user from the database
            var user = await _context.Users
                .Include(u => u.Memberships)
                .ThenInclude(m => m.Organization)
                .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);

            if (user == null)
            {
                return Result<UserProfileDto>.Failure("User not found");
            }

            // Get primary organization
            var primaryOrgId = await _userOrganizationService.GetPrimaryOrganizationIdAsync(userId, cancellationToken);

            // OrganizationId and OrganizationName are resolved independently: one by the
            // organization service, the other from the loaded memberships. The Include/ThenInclude
            // above is what lets Organization be read here. The name is null when no non-deleted
            // primary membership exists.
            var profile = new UserProfileDto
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
                OrganizationId = primaryOrgId,
                OrganizationName = user.Memberships?
                    .FirstOrDefault(m => m.IsPrimary && m.DeletedAt == null)?.Organization?.Name,
                Role = user.Role,
                FollowerCount = user.FollowerCount,
                FollowingCount = user.FollowingCount,
                TotalPoints = user.TotalPoints,
                UserRank = user.UserRank,
                LastActivityAt = user.LastActivityAt,
                IsPublicProfile = user.IsPublicProfile,
                Preferences = user.Preferences,
                IsEmailVerified = user.IsEmailVerified,
                IsMfaEnabled = user.IsMfaEnabled,
                LastLogin = user.LastLoginAt,
                PasswordChangedDate = user.PasswordChangedDate,
                CreatedAt = user.CreatedAt,
                UpdatedAt = user.UpdatedAt
            };

            return Result<UserProfileDto>.Success(profile);
        }
        catch (Exception ex)
        {
            // request.UserId is logged, so this shows null when the id came from the current user
            // service.
            _logger.LogError(ex, "Error retrieving user profile for user {UserId}", request.UserId);
            // The exception message is copied into the failure text returned to the caller.
            return Result<UserProfileDto>.Failure($"Failed to retrieve profile: {ex.Message}");
        }
    }
}
