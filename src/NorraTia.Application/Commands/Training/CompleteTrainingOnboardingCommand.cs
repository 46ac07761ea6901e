/*
 * Records that a user has finished the personalized training onboarding and which persona they
 * chose. The handler rejects an empty user id, and it rejects a request for another user when a
 * current user is known. It then loads the user and their profile, creating the profile with a
 * derived display name and username if none exists, and applies the persona through the profile.
 * After one save it returns the completion flag and persona read back from the profile, and every
 * failure, thrown or checked, comes back as a Result failure.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Marks training personalization onboarding as completed for a user and persists the chosen persona.
/// </summary>
public class CompleteTrainingOnboardingCommand : ICommand<Result<TrainingOnboardingStatusDto>>
{
    /// <summary>
    /// Target user. It must be non-empty and, when the current user service reports a non-empty id,
    /// must equal that id.
    /// </summary>
    public Guid UserId { get; set; }
    public TrainingPersona Persona { get; set; }
}

/// <summary>
/// Persists the completion state for the personalized training onboarding flow.
/// </summary>
public class CompleteTrainingOnboardingCommandHandler
    : ICommandHandler<CompleteTrainingOnboardingCommand, Result<TrainingOnboardingStatusDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CompleteTrainingOnboardingCommandHandler> _logger;

    public CompleteTrainingOnboardingCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CompleteTrainingOnboardingCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<TrainingOnboardingStatusDto>> HandleAsync(
        CompleteTrainingOnboardingCommand request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (request.UserId == Guid.Empty)
            {
                return Result<TrainingOnboardingStatusDto>.Failure("UserId is required.");
            }

            var currentUserId = _currentUserService.UserId;
            // The ownership check runs only when the current user id is non-empty; with an empty
            // current id the request's UserId is used as given.
            if (currentUserId != Guid.Empty && currentUserId != request.UserId)
            {
                return Result<TrainingOnboardingStatusDto>.Failure("You can only update your own onboarding status.");
            }

            // The user row is needed to seed the derived profile fields below, and a missing user
            // fails before anything is added to the context.
            var user = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
            if (user == null)
            {
                return Result<TrainingOnboardingStatusDto>.Failure("User not found.");
            }

            var profile = await _context.UserProfiles
                .FirstOrDefaultAsync(p => p.UserId == request.UserId, cancellationToken);
            // The first completion for a user creates the profile here; Add plus the single
            // SaveChangesAsync below persist the new profile and the persona together.
            if (profile == null)
            {
                profile = new UserProfile
                {
                    UserId = user.Id,
                    DisplayName = ResolveDisplayName(user),
                    Username = ResolveUsername(user),
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                _context.UserProfiles.Add(profile);
            }

            // Persona and completion state are set by the entity's own method, so the DTO below
            // reads them back rather than echoing the request.
            profile.SetTrainingPersona(request.Persona);

            await _context.SaveChangesAsync(cancellationToken);

            return Result<TrainingOnboardingStatusDto>.Success(new TrainingOnboardingStatusDto
            {
                HasCompleted = profile.TrainingOnboardingCompletedAt.HasValue,
                Persona = profile.TrainingPersona
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to complete training onboarding for user {UserId}", request.UserId);
            return Result<TrainingOnboardingStatusDto>.Failure("Failed to save training onboarding status.");
        }
    }

    /// <summary>
    /// Fallback order is UserName, then Email, then "user-" followed by the id in N format (32 hex
    /// digits, no hyphens), so the result is never blank.
    /// </summary>
    private static string ResolveUsername(Domain.Identity.ApplicationUser user)
    {
        if (!string.IsNullOrWhiteSpace(user.UserName))
        {
            return user.UserName;
        }

        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            return user.Email;
        }

        return $"user-{user.Id:N}";
    }

    /// <summary>
    /// Fallback order is DisplayName, first and last name joined, UserName, the local part of
    /// Email, and finally the literal "User".
    /// </summary>
    private static string ResolveDisplayName(Domain.Identity.ApplicationUser user)
    {
        if (!string.IsNullOrWhiteSpace(user.DisplayName))
        {
            return user.DisplayName;
        }

        // Blank name parts are dropped before joining, so FirstName "  " with LastName "Lee"
        // yields "Lee" rather than " Lee".
        var parts = new[] { user.FirstName, user.LastName }
            .Where(name => !string.IsNullOrWhiteSpace(name));
        var fullName = string.Join(" ", parts);
        if (!string.IsNullOrWhiteSpace(fullName))
        {
            return fullName;
        }

        if (!string.IsNullOrWhiteSpace(user.UserName))
        {
            return user.UserName;
        }

        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            // Takes the text before the first '@'; for an email like "@host" this part is empty
            // and resolution falls through to "User".
            var emailName = user.Email.Split('@')[0];
            if (!string.IsNullOrWhiteSpace(emailName))
            {
                return emailName;
            }
        }

        return "User";
    }
}
