/*
 * Accepts a creator program application from someone without a user account, stores it as a new
 * creator account, and tells every SuperAdmin about it. HandleAsync stops early when a non-deleted
 * account already uses the email, or when the normalized slug is empty or taken. Otherwise it
 * creates the account, adds its platform links and saves. Only after that save does
 * NotifySuperAdminsAsync run, with its own save and its own error handling, so a notification
 * failure never turns a stored application into a failed result. Validation errors surface their
 * own message; other exceptions give a generic one.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;

namespace NorraTia.Application.Commands.Creators;

/// <summary>
/// Handles PUBLIC creator program application submissions.
/// The applicant does not require an existing user account.
/// </summary>
public class ApplyForCreatorProgramPublicCommandHandler
{
    private readonly IApplicationDbContext _dbContext;
    /// <summary>
    /// Used only to find the users who hold the SuperAdmin role, so they can be notified.
    /// </summary>
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<ApplyForCreatorProgramPublicCommandHandler> _logger;

    public ApplyForCreatorProgramPublicCommandHandler(
        IApplicationDbContext dbContext,
        UserManager<ApplicationUser> userManager,
        ILogger<ApplyForCreatorProgramPublicCommandHandler> logger)
    {
        _dbContext = dbContext;
        _userManager = userManager;
        _logger = logger;
    }

    public async Task<ApplyForCreatorProgramResult> HandleAsync(
        ApplyForCreatorProgramPublicCommand command,
        CancellationToken cancellationToken = default)
    {
        // ArgumentException and its subclasses, such as ArgumentNullException, are reported with
        // their own message. Any other exception, including a cancellation, becomes the generic
        // error result.
        try
        {
            // Check if an application already exists for this email
            var existingApplication = await _dbContext.CreatorAccounts
                .FirstOrDefaultAsync(c => c.Email.ToLower() == command.Email.ToLower() && c.DeletedAt == null,
                    cancellationToken);

            if (existingApplication != null)
            {
                var alreadyAppliedResult = new ApplyForCreatorProgramResult
                {
                    Success = false,
                    AlreadyApplied = true,
                    CreatorAccountId = existingApplication.Id
                };

                // Status values not listed here fall to the default message.
                alreadyAppliedResult.ErrorMessage = existingApplication.Status switch
                {
                    CreatorStatus.Pending => "An application with this email already exists. We'll review it soon!",
                    CreatorStatus.UnderReview => "Your application is currently under review.",
                    CreatorStatus.Approved => "You're already an approved creator partner! Please log in.",
                    CreatorStatus.Rejected => "A previous application with this email was not approved. Please contact support if you'd like to reapply.",
                    CreatorStatus.Suspended => "The creator account for this email has been suspended. Please contact support.",
                    _ => "An application with this email already exists."
                };

                return alreadyAppliedResult;
            }

            // Validate public slug
            var normalizedSlug = CreatorAccount.NormalizeSlug(command.PublicSlug);
            // The output of NormalizeSlug is what gets checked; null, empty or whitespace output
            // ends the request here, before any database lookup on the slug.
            if (string.IsNullOrWhiteSpace(normalizedSlug))
            {
                return new ApplyForCreatorProgramResult
                {
                    Success = false,
                    ErrorMessage = "Please choose a valid URL for your creator page (at least 3 characters, letters and numbers only)."
                };
            }

            // Uniqueness is checked on the normalized form against the stored slugs of non-deleted
            // accounts, and the normalized value is what the error message echoes.
            var slugExists = await _dbContext.CreatorAccounts
                .AnyAsync(c => c.PublicSlug == normalizedSlug && c.DeletedAt == null, cancellationToken);

            if (slugExists)
            {
                return new ApplyForCreatorProgramResult
                {
                    Success = false,
                    ErrorMessage = $"The URL '{normalizedSlug}' is already taken. Please choose a different one."
                };
            }

            // Apply (new public-application method)
            var creatorAccount = CreatorAccount.ApplyPublic(
                command.DisplayName,
                command.Email,
                command.PublicSlug,
                command.Bio,
                command.ContentFocus,
                command.WhyJoin,
                command.HowHeardAboutUs,
                command.WebsiteUrl,
                command.EstimatedTotalAudience);

            // Add platform links
            foreach (var platformLink in command.PlatformLinks)
            {
                // An ArgumentException thrown for any link lands in the validation catch before
                // AddAsync runs, so the account is not saved with a partial list of links.
                creatorAccount.AddPlatformLink(
                    platformLink.Platform,
                    platformLink.PlatformUrl,
                    platformLink.Handle,
                    platformLink.FollowerCount,
                    platformLink.SubscriberCount,
                    platformLink.AverageViews,
                    platformLink.PostFrequency);
            }

            await _dbContext.CreatorAccounts.AddAsync(creatorAccount, cancellationToken);
            // The application is committed here, before notifications are sent, so it stays stored
            // even if notifying fails.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Public creator application submitted: AccountId={AccountId}, Email={Email}, DisplayName={DisplayName}, Slug={Slug}, Platforms={PlatformCount}",
                creatorAccount.Id, command.Email, command.DisplayName, normalizedSlug, command.PlatformLinks.Count);

            // Notification errors are caught and logged inside this method, so the success result
            // below is returned regardless.
            await NotifySuperAdminsAsync(creatorAccount, cancellationToken);

            return new ApplyForCreatorProgramResult
            {
                Success = true,
                CreatorAccountId = creatorAccount.Id
            };
        }
        catch (ArgumentException validationEx)
        {
            _logger.LogWarning(validationEx, "Validation error in public creator application: {Email}", command.Email);
            return new ApplyForCreatorProgramResult
            {
                Success = false,
                ErrorMessage = validationEx.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing public creator application: {Email}", command.Email);
            return new ApplyForCreatorProgramResult
            {
                Success = false,
                ErrorMessage = "An error occurred while processing your application. Please try again."
            };
        }
    }

    /// <summary>
    /// Adds one system notification per SuperAdmin and saves them all with a single
    /// SaveChangesAsync. With no SuperAdmins it logs a warning and adds nothing. Any exception,
    /// including one from the save, is logged and swallowed.
    /// </summary>
    private async Task NotifySuperAdminsAsync(CreatorAccount creatorAccount, CancellationToken cancellationToken)
    {
        try
        {
            var superAdmins = await _userManager.GetUsersInRoleAsync("SuperAdmin");

            if (superAdmins.Count == 0)
            {
                _logger.LogWarning("No SuperAdmin users found - cannot send creator application notification");
                return;
            }

            // Sum up total followers from platform links
            var totalFollowers = creatorAccount.PlatformLinks?.Sum(p => p.FollowerCount ?? p.SubscriberCount ?? 0) ?? 0;

            // Each link counts toward totalFollowers with its FollowerCount, or with
            // SubscriberCount when that is missing, or with 0 when both are missing. The total is
            // 0 when PlatformLinks is null. Example: links with 1200 followers, with only 800
            // subscribers, and with neither sum to 2000, which N0 prints with group separators
            // such as 2,000 under a culture that uses commas.
            foreach (var admin in superAdmins)
            {
                var notification = Notification.CreateSystemNotification(
                    admin.Id,
                    "New Public Creator Application",
                    $"{creatorAccount.DisplayName} ({creatorAccount.Email}) has applied to the Creator Partnership Program with {totalFollowers:N0} total followers. This is a public application - user has not registered yet.",
                    NotificationCategory.System,
                    NotificationPriority.Normal
                );

                // EntityType and EntityId tie the notification to the new account, and ActionUrl
                // points at that account's admin page.
                notification.EntityType = "CreatorAccount";
                notification.EntityId = creatorAccount.Id;
                notification.ActionUrl = $"/app/admin/creators/{creatorAccount.Id}";

                await _dbContext.Notifications.AddAsync(notification, cancellationToken);
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation(
                "Public creator application notification sent to {Count} SuperAdmin users for application {ApplicationId}",
                superAdmins.Count, creatorAccount.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send superadmin notification for public creator application {ApplicationId}",
                creatorAccount.Id);
        }
    }
}
