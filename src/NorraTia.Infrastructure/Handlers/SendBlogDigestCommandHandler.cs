/*
 * Emails a digest of recently published blog posts to active, confirmed subscribers of the Blog
 * category whose frequency is weekly or biweekly. The handler loads the posts, builds the digest
 * items once and sends the same list to each subscriber. It marks each successful send on the
 * tracked subscription entity, then persists all of those marks with one SaveChangesAsync. A
 * failure for one subscriber is counted and the loop goes on; a failure anywhere else sets Success
 * to false and keeps the exception message. When there are no posts, it reports success without
 * sending anything.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Blog;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Handlers;

/// <summary>
/// Handler for sending weekly blog digest emails
/// Reads from the email subscriptions set
/// </summary>
public class SendBlogDigestCommandHandler : ICommandHandler<SendBlogDigestCommand, SendBlogDigestResult>
{
    private readonly TenantDbContext _dbContext;
    private readonly IEmailService _emailService;
    private readonly ILogger<SendBlogDigestCommandHandler> _logger;

    public SendBlogDigestCommandHandler(
        TenantDbContext dbContext,
        IEmailService emailService,
        ILogger<SendBlogDigestCommandHandler> logger)
    {
        _dbContext = dbContext;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task<SendBlogDigestResult> HandleAsync(SendBlogDigestCommand command, CancellationToken cancellationToken)
    {
        // The same result object is returned on both paths, so counts gathered before an exception
        // are kept.
        var result = new SendBlogDigestResult();

        try
        {
            // 1. Get blog posts from the last N days
            var cutoffDate = DateTime.UtcNow.AddDays(-command.LookbackDays);
            // With LookbackDays 7, run at noon, the window starts at noon seven days earlier.
            // Soft-deleted posts are excluded, and newest-first ordering sets the order in the
            // digest.
            var recentPosts = await _dbContext.PlatformBlogPosts
                .Where(p => p.IsPublished && p.PublishedAt >= cutoffDate && p.DeletedAt == null)
                .OrderByDescending(p => p.PublishedAt)
                .ToListAsync(cancellationToken);

            if (recentPosts.Count == 0)
            {
                _logger.LogInformation("No blog posts published in the last {Days} days - skipping digest", command.LookbackDays);
                result.Success = true;
                return result;
            }

            result.PostsCount = recentPosts.Count;
            // Each summary uses the excerpt, or else a 200-character plain-text cut of the
            // content. PublishedAt falls back to CreatedAt.
            _logger.LogInformation("Found {Count} blog posts published in the last {Days} days", recentPosts.Count, command.LookbackDays);

            // 2. Convert posts to digest items
            var digestItems = recentPosts.Select(p => new BlogDigestItem
            {
                Title = p.Title,
                Slug = p.Slug,
                Summary = p.Excerpt ?? TruncateContent(p.Content, 200),
                AuthorName = p.AuthorName,
                Category = p.Category.ToString(),
                PublishedAt = p.PublishedAt ?? p.CreatedAt
            }).ToList();

            // 3. Get active weekly/biweekly blog subscribers
            var subscribers = await _dbContext.EmailSubscriptions
                .Where(s => s.IsActive && s.IsConfirmed && s.DeletedAt == null &&
                            (s.Frequency == EmailFrequency.Weekly || s.Frequency == EmailFrequency.BiWeekly) &&
                            (s.Categories & SubscriptionCategories.Blog) == SubscriptionCategories.Blog)
                .ToListAsync(cancellationToken);

            // The category test is a bitwise flag check, so a subscription with Blog plus other
            // categories still matches. SubscribersProcessed also counts biweekly subscribers who
            // are skipped this week.
            result.SubscribersProcessed = subscribers.Count;
            _logger.LogInformation("Found {Count} subscribers for weekly digest", subscribers.Count);

            // 4. Send emails to each subscriber
            foreach (var subscriber in subscribers)
            {
                try
                {
                    // For biweekly subscribers, only send every other week
                    if (subscriber.Frequency == EmailFrequency.BiWeekly)
                    {
                        // Weeks start on Monday, and week 1 is the week containing January 1.
                        // Biweekly subscribers are mailed only in even weeks: week 14 sends, week
                        // 15 skips. Numbering restarts each year, so two odd weeks can follow each
                        // other around New Year.
                        var weekOfYear = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(
                            DateTime.UtcNow, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);
                        if (weekOfYear % 2 != 0)
                            continue; // Skip this week for biweekly subscribers
                    }

                    // RecordEmailSent runs only after the send returns. If the send throws, the
                    // entity is left unchanged.
                    await _emailService.SendBlogDigestEmailAsync(
                        subscriber.Email,
                        digestItems,
                        subscriber.UnsubscribeToken,
                        cancellationToken);

                    // Record that we sent an email to this subscriber
                    subscriber.RecordEmailSent();
                    result.EmailsSent++;
                }
                catch (Exception ex)
                {
                    // The failure is counted and logged, and the loop continues with the next
                    // subscriber.
                    result.Errors++;
                    _logger.LogError(ex, "Failed to send digest email to {Email}", subscriber.Email);
                }
            }

            // Emails have already gone out at this point. If this save throws, the outer catch
            // reports failure while EmailsSent keeps its count.
            await _dbContext.SaveChangesAsync(cancellationToken);

            result.Success = true;
            _logger.LogInformation(
                "Blog digest completed: Posts={Posts}, Subscribers={Subscribers}, EmailsSent={EmailsSent}, Errors={Errors}",
                result.PostsCount, result.SubscribersProcessed, result.EmailsSent, result.Errors);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send blog digest");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Returns an empty string for null or empty content. Otherwise it strips tags with a
    /// non-greedy pattern, decodes entities, and cuts text longer than maxLength.
    /// </summary>
    private static string TruncateContent(string? content, int maxLength)
    {
        if (string.IsNullOrEmpty(content))
            return string.Empty;

        // Strip HTML tags
        var plainText = Regex.Replace(content, "<.*?>", string.Empty);

        // Decode HTML entities
        plainText = System.Net.WebUtility.HtmlDecode(plainText);

        if (plainText.Length <= maxLength)
            return plainText;

        // Try to cut at a word boundary
        var truncated = plainText[..maxLength];
        var lastSpace = truncated.LastIndexOf(' ');

        // The cut backs up to the last space only if that space lies past half the limit. With
        // 200, a space at index 150 gives 150 characters plus "...". A last space at 80 gives a
        // hard cut at 200 characters plus "...".
        if (lastSpace > maxLength / 2)
            truncated = truncated[..lastSpace];

        return truncated + "...";
    }
}
