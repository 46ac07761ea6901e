/*
 * Replaces a user's notification preferences with the values in the command and returns them
 * mapped to NotificationPreferencesDto. The handler first runs the injected FluentValidation
 * validator and turns its errors into a per-property ValidationFailure. Inside a try block, it
 * then loads the user's non-deleted preferences through the unit of work or creates a default
 * record, overwrites every setting, stamps UpdatedAt and commits once.
 * UpdateNotificationPreferencesValidator holds the rules for the user id, the quiet-hour strings,
 * the email and the phone and time zone lengths.
 */
using System.Text.RegularExpressions;
using AutoMapper;
using NorraTia.Application.Common;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Notifications;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Notifications;

/// <summary>
/// Command to update user notification preferences
/// </summary>
public class UpdateNotificationPreferencesCommand : ICommand<Result<NotificationPreferencesDto>>
{
    public Guid UserId { get; set; }

    // General notification settings
    public bool EnableNotifications { get; set; } = true;
    public bool EnableEmailNotifications { get; set; } = true;
    public bool EnablePushNotifications { get; set; } = true;
    /// <summary>
    /// SMS is the only channel switch without a true default, so it stays off unless the caller
    /// sets it.
    /// </summary>
    public bool EnableSmsNotifications { get; set; }

    // Category preferences
    public bool SystemNotifications { get; set; } = true;
    public bool SocialNotifications { get; set; } = true;
    public bool MarketplaceNotifications { get; set; } = true;
    public bool InventoryNotifications { get; set; } = true;
    public bool ClubNotifications { get; set; } = true;
    public bool SecurityNotifications { get; set; } = true;

    // Frequency preferences
    public NotificationFrequency EmailFrequency { get; set; }
    /// <summary>
    /// Neither frequency has a default, so an unset value is the enum's zero member.
    /// </summary>
    public NotificationFrequency PushFrequency { get; set; }

    // Do Not Disturb
    public string? QuietHoursStart { get; set; } // Format: "HH:mm" (e.g., "22:00")
    /// <summary>
    /// Uses the same format as QuietHoursStart. The validator checks each string separately and
    /// never compares the two, so a window such as 22:00 to 08:00 across midnight is accepted.
    /// </summary>
    public string? QuietHoursEnd { get; set; }
    public string? TimeZone { get; set; }

    // Contact information
    public string? PreferredEmail { get; set; }
    public bool HtmlEmails { get; set; } = true;
    public string? PhoneNumber { get; set; }
}

/// <summary>
/// Handler for updating notification preferences
/// </summary>
public class UpdateNotificationPreferencesCommandHandler : ICommandHandler<UpdateNotificationPreferencesCommand, Result<NotificationPreferencesDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IValidator<UpdateNotificationPreferencesCommand> _validator;
    private readonly ILogger<UpdateNotificationPreferencesCommandHandler> _logger;

    public UpdateNotificationPreferencesCommandHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IValidator<UpdateNotificationPreferencesCommand> validator,
        ILogger<UpdateNotificationPreferencesCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _validator = validator;
        _logger = logger;
    }

    public async Task<Result<NotificationPreferencesDto>> HandleAsync(UpdateNotificationPreferencesCommand command, CancellationToken cancellationToken)
    {
        // Validate command
        var validationResult = await _validator.ValidateAsync(command, cancellationToken);
        // Validation runs before the try block, so an exception thrown by the validator itself
        // propagates instead of becoming a failure Result.
        if (!validationResult.IsValid)
        {
            // Errors are grouped by property name: two failures on QuietHoursStart become one key
            // holding an array of two messages.
            return Result<NotificationPreferencesDto>.ValidationFailure(
                validationResult.Errors
                    .GroupBy(e => e.PropertyName)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(e => e.ErrorMessage).ToArray()
                    )
            );
        }

        try
        {
            // Get or create preferences
            var preferences = await _unitOfWork.NotificationPreferences.Query()
                .FirstOrDefaultAsync(p => p.UserId == command.UserId && p.DeletedAt == null, cancellationToken);

            // When no active record exists, a default one is created and queued with AddAsync. It
            // is then overwritten field by field below, and the same CommitAsync inserts it.
            if (preferences == null)
            {
                preferences = NotificationPreferences.CreateDefault(command.UserId);
                await _unitOfWork.NotificationPreferences.AddAsync(preferences, cancellationToken);
            }

            // Update general settings
            preferences.EnableNotifications = command.EnableNotifications;
            // This is a full replacement, not a patch: each setting is assigned from the command
            // even when the caller left it at its default.
            preferences.EnableEmailNotifications = command.EnableEmailNotifications;
            preferences.EnablePushNotifications = command.EnablePushNotifications;
            preferences.EnableSmsNotifications = command.EnableSmsNotifications;

            // Update category preferences
            preferences.SystemNotifications = command.SystemNotifications;
            preferences.SocialNotifications = command.SocialNotifications;
            preferences.MarketplaceNotifications = command.MarketplaceNotifications;
            preferences.InventoryNotifications = command.InventoryNotifications;
            preferences.ClubNotifications = command.ClubNotifications;
            preferences.SecurityNotifications = command.SecurityNotifications;

            // Update frequency preferences
            preferences.EmailFrequency = command.EmailFrequency;
            preferences.PushFrequency = command.PushFrequency;

            // Update quiet hours
            preferences.QuietHoursStart = command.QuietHoursStart;
            // Null values are copied too, so leaving quiet hours unset removes any stored window.
            preferences.QuietHoursEnd = command.QuietHoursEnd;
            preferences.TimeZone = command.TimeZone;

            // Update contact info
            preferences.PreferredEmail = command.PreferredEmail;
            preferences.HtmlEmails = command.HtmlEmails;
            preferences.PhoneNumber = command.PhoneNumber;

            // Set explicitly in UTC before the commit.
            preferences.UpdatedAt = DateTime.UtcNow;

            await _unitOfWork.CommitAsync(cancellationToken);

            // Mapped after the commit, so the returned DTO reflects the values just saved.
            var dto = _mapper.Map<NotificationPreferencesDto>(preferences);

            return Result<NotificationPreferencesDto>.Success(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating notification preferences for user {UserId}", command.UserId);
            return Result<NotificationPreferencesDto>.Failure("An error occurred while updating notification preferences");
        }
    }
}

/// <summary>
/// Validator for UpdateNotificationPreferencesCommand
/// </summary>
public partial class UpdateNotificationPreferencesValidator : AbstractValidator<UpdateNotificationPreferencesCommand>
{
    public UpdateNotificationPreferencesValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.UserId)
            .NotEmpty().WithMessage("User ID is required");

        // Checked only when a value is present; null or empty passes and is stored as given.
        RuleFor(x => x.QuietHoursStart)
            .Matches(TimeFormatRegex())
            .WithMessage("Quiet hours start must be in HH:mm format (e.g., 22:00)")
            .When(x => !string.IsNullOrEmpty(x.QuietHoursStart));

        RuleFor(x => x.QuietHoursEnd)
            .Matches(TimeFormatRegex())
            .WithMessage("Quiet hours end must be in HH:mm format (e.g., 08:00)")
            .When(x => !string.IsNullOrEmpty(x.QuietHoursEnd));

        // The email format is checked only when a value is present; an empty string passes.
        RuleFor(x => x.PreferredEmail)
            .EmailAddress().WithMessage("Invalid email address")
            .When(x => !string.IsNullOrEmpty(x.PreferredEmail));

        // Only length is limited for phone numbers and time zones; their content is not checked.
        RuleFor(x => x.PhoneNumber)
            .MaximumLength(50).WithMessage("Phone number cannot exceed 50 characters")
            .When(x => !string.IsNullOrEmpty(x.PhoneNumber));

        RuleFor(x => x.TimeZone)
            .MaximumLength(100).WithMessage("Time zone cannot exceed 100 characters")
            .When(x => !string.IsNullOrEmpty(x.TimeZone));
    }

    /// <summary>
    /// The hour is 0 to 23, with an optional leading zero for 0 to 9, and the minutes are 00 to 59.
    /// So "22:00" and "8:05" match, while "24:00", "22:60" and "22:0" do not.
    /// </summary>
    [GeneratedRegex(@"^([01]?[0-9]|2[0-3]):[0-5][0-9]$")]
    private static partial Regex TimeFormatRegex();
}
