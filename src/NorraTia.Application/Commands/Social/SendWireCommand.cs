/*
 * Creates a wire after running its content through auto-moderation, then records moderation
 * follow-ups and operator progress. Blank content is rejected, and the wire type and privacy level
 * are parsed with fallbacks. The moderation verdict Block stops the request before anything is
 * written; otherwise filtered text may replace the original. The wire and any photos from the same
 * organization are saved first. Depending on the recommended action, a review report plus notice,
 * a filter notice, or a warning notice is then added and saved. Finally the user's progress is
 * created if needed and incremented, and a DTO is built from the saved wire.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using System.Text.Json;

namespace NorraTia.Application.Commands.Social;

/// <summary>
/// Command to send a wire (public signal)
/// </summary>
public class SendWireCommand
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? Title { get; set; }
    /// <summary>
    /// Parsed into the WireType enum; text that does not parse falls back to Standard.
    /// </summary>
    public string WireType { get; set; } = "Standard";
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    /// <summary>
    /// Parsed into the PrivacyLevel enum; text that does not parse falls back to Public.
    /// </summary>
    public string PrivacyLevel { get; set; } = "Public";
    public bool CommentsEnabled { get; set; } = true;
    /// <summary>
    /// Ids of photos outside OrganizationId are dropped without error when linking.
    /// </summary>
    public List<Guid> PhotoIds { get; set; } = new();
}

/// <summary>
/// Result of sending a wire
/// </summary>
public class SendWireResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public WireDto? Wire { get; set; }
}

/// <summary>
/// Handler for send wire endpoints
/// </summary>
public class SendWireCommandHandler
{
    private readonly IApplicationDbContext _context;
    private readonly IAutoModerationService _autoModeration;

    public SendWireCommandHandler(IApplicationDbContext context, IAutoModerationService autoModeration)
    {
        _context = context;
        _autoModeration = autoModeration;
    }

    public async Task<SendWireResult> HandleAsync(SendWireCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate content
            if (string.IsNullOrWhiteSpace(command.Content))
            {
                return new SendWireResult
                {
                    Success = false,
                    ErrorMessage = "Wire content cannot be empty"
                };
            }

            // Parse enums
            if (!Enum.TryParse<WireType>(command.WireType, out var wireType))
            {
                // Enum.TryParse is case-sensitive in this form, so a lowercase spelling of a valid
                // name fails and falls back. Numeric text such as "99" parses to that value even
                // if no member has it.
                wireType = WireType.Standard;
            }

            if (!Enum.TryParse<PrivacyLevel>(command.PrivacyLevel, out var privacyLevel))
            {
                privacyLevel = PrivacyLevel.Public;
            }

            // ====================================================================
            // AUTO-MODERATION: Analyze content before creating wire
            // ====================================================================
            var moderationResult = await _autoModeration.AnalyzeContentAsync(
                command.Content, 
                command.UserId, 
                command.OrganizationId, 
                cancellationToken);

            // Block content that is too toxic or spammy
            if (moderationResult.RecommendedAction == ModerationActionRecommendation.Block)
            {
                // Block returns before the wire is added, so nothing is stored. The message lists
                // the violation reasons joined by ", ".
                return new SendWireResult
                {
                    Success = false,
                    ErrorMessage = $"Content violates community guidelines and cannot be posted. Violations: {string.Join(", ", moderationResult.ViolationReasons)}"
                };
            }

            // Filter profanity in content if needed
            var contentToSave = command.Content;
            // Filtered text replaces the original only when the content is disallowed and a
            // non-empty filtered version exists. A disallowed verdict with no filtered text keeps
            // the original.
            if (!moderationResult.IsAllowed && !string.IsNullOrEmpty(moderationResult.FilteredContent))
            {
                contentToSave = moderationResult.FilteredContent;
            }

            var wire = Wire.Create(
                command.UserId,
                command.OrganizationId,
                contentToSave,
                wireType);

            // Set additional properties
            wire.Title = command.Title;
            wire.EntityType = command.EntityType;
            wire.EntityId = command.EntityId;
            wire.PrivacyLevel = privacyLevel;
            wire.CommentsEnabled = command.CommentsEnabled;

            // Photos are attached before the save, so one SaveChangesAsync writes the wire
            // together with its photo links.
            await _context.Wires.AddAsync(wire, cancellationToken);

            // Link photos if provided
            var photos = new List<Photo>();
            if (command.PhotoIds.Any())
            {
                // Restricting to the command's organization means photo ids from another
                // organization are skipped silently.
                photos = await _context.Photos
                    .Where(p => command.PhotoIds.Contains(p.Id) && p.OrganizationId == command.OrganizationId)
                    .ToListAsync(cancellationToken);
                
                foreach (var photo in photos)
                {
                    wire.Photos.Add(photo);
                }
                
                // Set thumbnail to first photo's URL if available
                if (photos.Any())
                {
                    // The thumbnail comes from the first photo in the query's result order, which
                    // need not match the order of PhotoIds.
                    wire.ThumbnailUrl = photos.First().Url;
                }
            }

            // This writes the wire and its photos. Each moderation follow-up below issues its own
            // later save.
            await _context.SaveChangesAsync(cancellationToken);

            // ====================================================================
            // POST-CREATION MODERATION ACTIONS
            // ====================================================================
            
            // Create report for review if content needs review
            if (!moderationResult.IsAllowed && moderationResult.RecommendedAction == ModerationActionRecommendation.RequireReview)
            {
                // The three follow-up branches are exclusive because each tests a different
                // RecommendedAction, and all require IsAllowed to be false.
                var reportReason = DetermineReportReason(moderationResult);
                var report = ContentReport.Create(
                    Guid.Empty, // System-generated report
                    ContentType.Wire,
                    wire.Id,
                    reportReason,
                    $"Auto-flagged by moderation system: {string.Join(", ", moderationResult.ViolationReasons)}");
                
                report.OrganizationId = command.OrganizationId;
                report.ReportedUserId = command.UserId;
                report.Category = string.Join(", ", moderationResult.ViolationReasons);
                // The snapshot keeps the original unfiltered text alongside the filtered text and
                // both scores.
                report.ContentSnapshot = JsonSerializer.Serialize(new 
                { 
                    Content = command.Content,
                    FilteredContent = moderationResult.FilteredContent,
                    ToxicityScore = moderationResult.ToxicityScore,
                    SpamScore = moderationResult.SpamScore
                });
                
                // Set priority based on severity
                if (moderationResult.ToxicityScore > 0.8m || moderationResult.SpamScore > 80)
                    report.Priority = ModerationPriority.High;
                
                // The priority check above compares toxicity with 0.8 and spam with 80. For
                // example, toxicity 0.5 with spam 85 still gives High; otherwise Priority stays as
                // ContentReport.Create set it.
                await _context.ContentReports.AddAsync(report, cancellationToken);
                
                // Notify user their post is under review
                var reviewNotification = Domain.Entities.Notification.CreateSystemNotification(
                    command.UserId,
                    "Content Under Review",
                    "Your post has been flagged by our automated moderation system and is under review. A moderator will review it shortly.",
                    NotificationCategory.Moderation,
                    NotificationPriority.Medium);
                // The notice points back to the wire through EntityType "Wire", its id, and an
                // action URL to the wire page.
                reviewNotification.OrganizationId = command.OrganizationId;
                reviewNotification.EntityType = "Wire";
                reviewNotification.EntityId = wire.Id;
                reviewNotification.ActionUrl = $"/app/wires/{wire.Id}";
                await _context.Notifications.AddAsync(reviewNotification, cancellationToken);
                
                // The report and its notification are written in one save.
                await _context.SaveChangesAsync(cancellationToken);
            }
            // Notify user if content was filtered
            else if (!moderationResult.IsAllowed && moderationResult.RecommendedAction == ModerationActionRecommendation.Filter)
            {
                // Here the stored text is already the filtered version whenever one was provided;
                // the user gets a low-priority notice.
                var filterNotification = Domain.Entities.Notification.CreateSystemNotification(
                    command.UserId,
                    "Content Filtered",
                    "Your post contained inappropriate language that has been automatically filtered. Please review our community guidelines.",
                    NotificationCategory.Moderation,
                    NotificationPriority.Low);
                filterNotification.OrganizationId = command.OrganizationId;
                filterNotification.EntityType = "Wire";
                filterNotification.EntityId = wire.Id;
                filterNotification.ActionUrl = $"/app/wires/{wire.Id}";
                await _context.Notifications.AddAsync(filterNotification, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }
            // Notify user if warning issued
            else if (!moderationResult.IsAllowed && moderationResult.RecommendedAction == ModerationActionRecommendation.WarnUser)
            {
                var warnNotification = Domain.Entities.Notification.CreateSystemNotification(
                    command.UserId,
                    "⚠️ Content Warning",
                    "Your post has been flagged for potential violations of our community guidelines. Repeated violations may result in restrictions on your account.",
                    NotificationCategory.Moderation,
                    NotificationPriority.Medium);
                warnNotification.OrganizationId = command.OrganizationId;
                warnNotification.EntityType = "Wire";
                warnNotification.EntityId = wire.Id;
                // Unlike the other notices, the warning links to the guidelines page, though
                // EntityId still names the wire.
                warnNotification.ActionUrl = "/app/community-guidelines";
                await _context.Notifications.AddAsync(warnNotification, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }

            // Update Telegraph Operator progress - track wires sent
            var progress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == command.UserId, cancellationToken);
            // A user's first wire creates the progress record, so the increment below always has a
            // target.
            if (progress == null)
            {
                // Create progress if it doesn't exist
                progress = TelegraphOperatorProgress.Create(command.UserId);
                await _context.TelegraphOperatorProgress.AddAsync(progress, cancellationToken);
            }
            progress.IncrementWiresSent();
            // Saves the progress record, whether it is new or existing.
            await _context.SaveChangesAsync(cancellationToken);

            // Get user info for response
            var user = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == command.UserId, cancellationToken);

            var userProfile = await _context.UserProfiles
                .FirstOrDefaultAsync(up => up.UserId == command.UserId && up.DeletedAt == null, cancellationToken);

            // The counts come straight from the new wire as Wire.Create initialized it. PhotoUrls
            // lists only photos actually linked, so it is empty when none of the ids matched the
            // organization.
            var dto = new WireDto
            {
                Id = wire.Id,
                UserId = wire.UserId,
                UserName = user?.UserName ?? "Unknown",
                UserAvatarUrl = userProfile?.AvatarUrl,
                OrganizationId = wire.OrganizationId,
                Content = wire.Content,
                Title = wire.Title,
                WireType = wire.WireType.ToString(),
                EntityType = wire.EntityType,
                EntityId = wire.EntityId,
                ThumbnailUrl = wire.ThumbnailUrl,
                SignalCount = wire.SignalCount,
                PlatformTalkCount = wire.PlatformTalkCount,
                RouteCount = wire.RouteCount,
                ViewCount = wire.ViewCount,
                PrivacyLevel = wire.PrivacyLevel.ToString(),
                IsPinned = wire.IsPinned,
                IsFlash = wire.IsFlash,
                FlashPromotedAt = wire.FlashPromotedAt,
                CommentsEnabled = wire.CommentsEnabled,
                PublicId = wire.PublicId,
                SentAt = wire.SentAt,
                CreatedAt = wire.CreatedAt,
                PhotoUrls = command.PhotoIds.Any() ? photos.Select(p => p.Url).ToList() : new List<string>()
            };

            return new SendWireResult
            {
                Success = true,
                Wire = dto
            };
        }
        catch (Exception ex)
        {
            // The exception's message is included in ErrorMessage.
            return new SendWireResult
            {
                Success = false,
                ErrorMessage = $"Failed to send wire: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Determines the appropriate report reason based on moderation result
    /// </summary>
    private static ReportReason DetermineReportReason(ContentModerationResult moderationResult)
    {
        // Precedence runs as malicious links first, then profanity or toxicity above 0.7, then
        // spam. Within the toxicity branch, above 0.85 gives HateSpeech and otherwise Harassment.
        // For example, profanity at toxicity 0.6 gives Harassment, and spam at toxicity 0.75 also
        // gives Harassment because that branch is checked first.
        if (moderationResult.ContainsMaliciousLinks)
            return ReportReason.MaliciousLinks;
        
        if (moderationResult.ContainsProfanity || moderationResult.ToxicityScore > 0.7m)
        {
            return moderationResult.ToxicityScore > 0.85m 
                ? ReportReason.HateSpeech 
                : ReportReason.Harassment;
        }
        
        if (moderationResult.ContainsSpam)
            return ReportReason.Spam;
        
        // Fallback when no flag or threshold matches.
        return ReportReason.Harassment;
    }
}
