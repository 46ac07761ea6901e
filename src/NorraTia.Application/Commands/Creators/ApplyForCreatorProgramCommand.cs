using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;

namespace NorraTia.Application.Commands.Creators;

/// <summary>
/// Command to apply for the Creator Partnership Program
/// Creates a CreatorAccount linked to the authenticated user with application info
/// </summary>
public class ApplyForCreatorProgramCommand
{
    /// <summary>
    /// User ID of the applicant (from authenticated session)
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Organization ID (from user's registration)
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Display name for public content
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Contact email for the creator
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Bio/description
    /// </summary>
    public string? Bio { get; set; }

    /// <summary>
    /// Content focus/niche
    /// </summary>
    public string? ContentFocus { get; set; }

    /// <summary>
    /// Why they want to join
    /// </summary>
    public string? WhyJoin { get; set; }

    /// <summary>
    /// How they heard about us
    /// </summary>
    public string? HowHeardAboutUs { get; set; }

    /// <summary>
    /// Platform links
    /// </summary>
    public List<PlatformLinkInput> PlatformLinks { get; set; } = new();

    /// <summary>
    /// Website URL (optional)
    /// </summary>
    public string? WebsiteUrl { get; set; }

    /// <summary>
    /// Estimated total audience (optional)
    /// </summary>
    public int? EstimatedTotalAudience { get; set; }

    /// <summary>
    /// Requested public slug. Optional.
    /// </summary>
    public string? PublicSlug { get; set; }
}

/// <summary>
/// Platform link input for the creator application form.
/// </summary>
public class PlatformLinkInput
{
    public SocialPlatform Platform { get; set; }
    public string PlatformUrl { get; set; } = string.Empty;
    public string? Handle { get; set; }
    public int? FollowerCount { get; set; }
    public int? SubscriberCount { get; set; }
    public int? AverageViews { get; set; }
    public string? PostFrequency { get; set; }
}

/// <summary>
/// Result of creator program application
/// </summary>
public class ApplyForCreatorProgramResult
{
    public bool Success { get; set; }
    public Guid? CreatorAccountId { get; set; }
    public string? ErrorMessage { get; set; }
    public bool AlreadyApplied { get; set; }
}

/// <summary>
/// Handler for CreatorAccount application
/// </summary>
public class ApplyForCreatorProgramCommandHandler
{
    private readonly IApplicationDbContext _dbContext;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<ApplyForCreatorProgramCommandHandler> _logger;

    public ApplyForCreatorProgramCommandHandler(
        IApplicationDbContext dbContext,
        UserManager<ApplicationUser> userManager,
        ILogger<ApplyForCreatorProgramCommandHandler> logger)
    {
        _dbContext = dbContext;
        _userManager = userManager;
        _logger = logger;
    }

    public async Task<ApplyForCreatorProgramResult> HandleAsync(
        ApplyForCreatorProgramCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if user already has a creator account
            var existingAccount = await _dbContext.CreatorAccounts
                .FirstOrDefaultAsync(c =>
                    c.UserId == command.UserId &&
                    c.DeletedAt == null,
                    cancellationToken);

            if (existingAccount != null)
            {
                _logger.LogWarning(
                    "User {UserId} attempted to apply for creator program but already has application {ApplicationId} with status {Status}",
                    command.UserId, existingAccount.Id, existingAccount.Status);

                // Any status not listed falls through to the generic message, so adding a new
                // CreatorStatus still returns AlreadyApplied.
                var statusMessage = existingAccount.Status switch
                {
                    CreatorStatus.Pending => "You have already submitted an application. We'll review it soon!",
                    CreatorStatus.UnderReview => "Your application is currently under review.",
                    CreatorStatus.Approved => "You're already an approved creator partner!",
                    CreatorStatus.Rejected => "Your previous application was not approved. Please contact support if you'd like to reapply.",
                    CreatorStatus.Suspended => "Your creator account has been suspended. Please contact support.",
                    _ => "You have already applied to the Creator Partnership Program."
                };

                // The existing account id is returned so the caller can point the user to their
                // application.
                return new ApplyForCreatorProgramResult
                {
                    Success = false,
                    ErrorMessage = statusMessage,
                    AlreadyApplied = true,
                    CreatorAccountId = existingAccount.Id
                };
            }

            // Pre-validate the slug (format + uniqueness) before creating the row,
            // so we return a friendly error rather than a unique-index violation.
            if (!string.IsNullOrWhiteSpace(command.PublicSlug))
            {
                // Uniqueness is tested on the normalised slug across all creators, not per
                // organisation; when normalisation yields null the check is skipped.
                var normalizedSlug = CreatorAccount.NormalizeSlug(command.PublicSlug);
                // Between this check and the save, a concurrent apply can still claim the same
                // slug, and that failure lands in the general catch.
                if (normalizedSlug is not null
                    && await _dbContext.CreatorAccounts.AnyAsync(
                        c => c.PublicSlug == normalizedSlug && c.DeletedAt == null,
                        cancellationToken))
                {
                    return new ApplyForCreatorProgramResult
                    {
                        Success = false,
                        ErrorMessage = $"The URL '{normalizedSlug}' is already taken. Please choose a different one."
                    };
                }
            }

            // Create CreatorAccount using domain method
            var creatorAccount = CreatorAccount.Apply(
                userId: command.UserId,
                organizationId: command.OrganizationId,
                displayName: command.DisplayName,
                email: command.Email,
                bio: command.Bio,
                contentFocus: command.ContentFocus,
                whyJoin: command.WhyJoin,
                howHeardAboutUs: command.HowHeardAboutUs,
                websiteUrl: command.WebsiteUrl,
                estimatedTotalAudience: command.EstimatedTotalAudience,
                publicSlug: command.PublicSlug);

            // Add platform links if provided
            foreach (var platformLink in command.PlatformLinks)
            {
                creatorAccount.AddPlatformLink(
                    platform: platformLink.Platform,
                    platformUrl: platformLink.PlatformUrl,
                    handle: platformLink.Handle,
                    followerCount: platformLink.FollowerCount,
                    subscriberCount: platformLink.SubscriberCount,
                    averageViews: platformLink.AverageViews,
                    postFrequency: platformLink.PostFrequency);
            }

            // The account and its platform links are stored in one save, before any notification
            // is written.
            await _dbContext.CreatorAccounts.AddAsync(creatorAccount, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Creator application submitted: AccountId={AccountId}, UserId={UserId}, DisplayName={DisplayName}, Platforms={PlatformCount}",
                creatorAccount.Id, command.UserId, command.DisplayName, command.PlatformLinks.Count);

            // Send notification to all SuperAdmins about the new application
            await NotifySuperAdminsAsync(creatorAccount, cancellationToken);

            return new ApplyForCreatorProgramResult
            {
                Success = true,
                CreatorAccountId = creatorAccount.Id
            };
        }
        catch (Exception ex)
        {
            // The internal exception message is not returned to the applicant, unlike the crew
            // handlers.
            _logger.LogError(ex, "Error processing creator application for user {UserId}", command.UserId);
            return new ApplyForCreatorProgramResult
            {
                Success = false,
                ErrorMessage = "An error occurred while submitting your application. Please try again."
            };
        }
    }

    /// <summary>
    /// Create notifications for all SuperAdmins about the new creator application
    /// </summary>
    private async Task NotifySuperAdminsAsync(
        CreatorAccount creatorAccount,
        CancellationToken cancellationToken)
    {
        try
        {
            // Get all platform admins
            var superAdmins = await _userManager.GetUsersInRoleAsync("SuperAdmin");

            if (superAdmins.Count == 0)
            {
                _logger.LogWarning("No SuperAdmin users found - cannot send creator application notification");
                return;
            }

            // Each link counts followers, falling back to subscribers and then to 0; for example
            // links with (1200, null) and (null, 300) give 1500.
            var totalFollowers = creatorAccount.PlatformLinks?.Sum(p => p.FollowerCount ?? p.SubscriberCount ?? 0) ?? 0;

            // Every notification is added before one final save, so either all admins are notified
            // or none are.
            foreach (var admin in superAdmins)
            {
                var notification = Notification.CreateSystemNotification(
                    userId: admin.Id,
                    title: "New Creator Application",
                    message: $"{creatorAccount.DisplayName} has applied to the Creator Partnership Program with {totalFollowers:N0} total followers across {creatorAccount.PlatformLinks?.Count ?? 0} platforms.",
                    category: NotificationCategory.Info,
                    priority: NotificationPriority.Normal);

                // Set organization ID if available
                if (creatorAccount.OrganizationId.HasValue)
                {
                    notification.OrganizationId = creatorAccount.OrganizationId.Value;
                }

                // Set entity reference for deep linking
                notification.EntityType = "CreatorAccount";
                notification.EntityId = creatorAccount.Id;
                // The link is built from the new account id, which is already assigned once the
                // first save has completed.
                notification.ActionUrl = $"/app/admin/creators/{creatorAccount.Id}";

                await _dbContext.Notifications.AddAsync(notification, cancellationToken);
            }

            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Creator application notification sent to {Count} SuperAdmin users for application {ApplicationId}",
                superAdmins.Count, creatorAccount.Id);
        }
        catch (Exception ex)
        {
            // Log but don't fail the command - notification is non-critical
            _logger.LogError(ex, "Failed to send superadmin notification for creator application {ApplicationId}", creatorAccount.Id);
        }
    }
}
