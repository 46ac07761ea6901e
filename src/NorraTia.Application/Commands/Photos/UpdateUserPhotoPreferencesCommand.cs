/*
 * Stores two photo-related booleans in a user's Preferences dictionary through ASP.NET Core
 * Identity's UserManager. The handler validates the command, finds the user by id and creates the
 * dictionary if it is null. It then writes both keys and persists them with UpdateAsync.
 * Validation failure, an unknown user, a failed IdentityResult and any exception each return
 * false; otherwise it returns true. Unlike the other photo handlers, no tenant scoping is applied.
 */
using System.Collections.Generic;
using System.Linq;
using NorraTia.SharedKernel;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using FluentValidation;
using NorraTia.Domain.Identity;

namespace NorraTia.Application.Commands.Photos;

/// <summary>
/// Command to update user's photo preferences (EXIF stripping, date preservation, etc.)
/// Uses ApplicationUser.Preferences JSONB field
/// </summary>
public class UpdateUserPhotoPreferencesCommand : ICommand<bool>
{
    /// <summary>
    /// Must be non-empty, per the validator below.
    /// </summary>
    public Guid UserId { get; set; }
    public bool StripExifData { get; set; }
    /// <summary>
    /// Both flags are written on every call, so a request cannot change just one of them.
    /// </summary>
    public bool PreserveDateTaken { get; set; }
}

public class UpdateUserPhotoPreferencesCommandHandler : ICommandHandler<UpdateUserPhotoPreferencesCommand, bool>
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly FluentValidation.IValidator<UpdateUserPhotoPreferencesCommand> _validator;
    private readonly ILogger<UpdateUserPhotoPreferencesCommandHandler> _logger;

    public UpdateUserPhotoPreferencesCommandHandler(
        UserManager<ApplicationUser> userManager,
        FluentValidation.IValidator<UpdateUserPhotoPreferencesCommand> validator,
        ILogger<UpdateUserPhotoPreferencesCommandHandler> logger)
    {
        _userManager = userManager;
        _validator = validator;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(UpdateUserPhotoPreferencesCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Validate command
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                _logger.LogWarning("Validation failed for UpdateUserPhotoPreferencesCommand: {Errors}",
                    string.Join(", ", validationResult.Errors.Select(e => e.ErrorMessage)));
                return false;
            }

            // FindByIdAsync takes a string; Guid.ToString gives the hyphenated lowercase form.
            var user = await _userManager.FindByIdAsync(command.UserId.ToString());
            if (user == null)
            {
                _logger.LogWarning("User {UserId} not found", command.UserId);
                return false;
            }

            // Update photo preferences in Preferences JSONB field
            if (user.Preferences == null)
            {
                // Created when needed so the indexer assignments below do not run against null.
                user.Preferences = new Dictionary<string, string>();
            }

            // Store photo privacy preferences
            user.Preferences["Photo.StripExifData"] = command.StripExifData.ToString();
            user.Preferences["Photo.PreserveDateTaken"] = command.PreserveDateTaken.ToString();

            // UpdateAsync reports failure through the IdentityResult rather than by throwing, so
            // the result is checked next.
            var result = await _userManager.UpdateAsync(user);
            
            if (!result.Succeeded)
            {
                // The Identity error descriptions are joined into one log entry.
                _logger.LogError("Failed to update user preferences for {UserId}: {Errors}", 
                    command.UserId, string.Join(", ", result.Errors.Select(e => e.Description)));
                return false;
            }

            _logger.LogInformation("Updated photo preferences for user {UserId}: StripExif={StripExif}, PreserveDateTaken={PreserveDateTaken}", 
                command.UserId, command.StripExifData, command.PreserveDateTaken);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating photo preferences for user {UserId}", command.UserId);
            // Exceptions are logged and turned into false, matching the reorder handler.
            return false;
        }
    }
}

public class UpdateUserPhotoPreferencesCommandValidator : AbstractValidator<UpdateUserPhotoPreferencesCommand>
{
    public UpdateUserPhotoPreferencesCommandValidator()
    {
        // UserId is the only rule; the two booleans have no invalid values.
        RuleFor(x => x.UserId).NotEmpty().WithMessage("User ID is required");
    }
}
