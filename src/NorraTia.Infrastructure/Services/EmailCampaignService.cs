/*
 * Sends marketing email campaigns through SendGrid, keeps a suppression list of addresses that
 * must not be mailed, and turns delivery and engagement events into recipient and campaign
 * statistics. A send loads the campaign, builds recipients from a JSON segment, drops actively
 * suppressed addresses, then takes either the standard path or the A/B path. Each path writes one
 * EmailRecipient row per attempt and personalizes the subject and bodies from placeholders. The
 * SendGrid message id stored on those rows is how ProcessWebhookEventAsync later finds the
 * recipient, while RecordOpenAsync and RecordClickAsync look recipients up by id directly. Each
 * public method that touches data creates and disposes its own TenantDbContext, so calls share
 * only configuration and the optional SendGrid client.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing email marketing campaigns
/// </summary>
public class EmailCampaignService : IEmailCampaignService
{
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<EmailCampaignService> _logger;
    /// <summary>
    /// Null when SendGrid:ApiKey is missing or empty; the send paths then mark recipients Sent
    /// without contacting SendGrid, and no message id is assigned to those rows.
    /// </summary>
    private readonly ISendGridClient? _sendGridClient;

    /// <summary>
    /// The SendGrid client is built once, from configuration read at construction, so a key added
    /// to configuration later is not picked up by an existing instance.
    /// </summary>
    public EmailCampaignService(
        IDbContextFactory<TenantDbContext> contextFactory,
        IConfiguration configuration,
        ILogger<EmailCampaignService> logger)
    {
        _contextFactory = contextFactory;
        _configuration = configuration;
        _logger = logger;

        var apiKey = _configuration["SendGrid:ApiKey"];
        if (!string.IsNullOrEmpty(apiKey))
        {
            _sendGridClient = new SendGridClient(apiKey);
        }
    }

    /// <summary>
    /// Send an email campaign to its recipients
    /// </summary>
    public async Task<int> SendCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default)
    {
        // This context is handed to the send helpers, so recipient rows and variant counters are
        // tracked and saved on it; BuildRecipientListAsync opens a separate context of its own.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Throws for an unknown id before any recipient work. Variants are loaded because the
        // branch below and the A/B helper read them. A null SegmentDefinition is passed on as
        // "{}", which deserializes to a segment with no filters and so reaches every user with a
        // confirmed email and no lockout end.
        var campaign = await context.EmailCampaigns
            .Include(c => c.Variants)
            .FirstOrDefaultAsync(c => c.Id == campaignId, cancellationToken)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        // Build recipient list from segment
        var recipients = await BuildRecipientListAsync(campaign.SegmentDefinition ?? "{}", cancellationToken);

        // Filter out suppressed emails
        var suppressedEmails = await context.EmailSuppressions
            .Where(s => s.RemovedAt == null)
            .Select(s => s.Email.ToLower())
            .ToListAsync(cancellationToken);

        // Both sides are lowercased, so addresses that differ only in letter case match. Active
        // suppressions (RemovedAt null) are loaded once into a list and checked in memory for each
        // recipient.
        var filteredRecipients = recipients.Where(r => !suppressedEmails.Contains(r.Email.ToLower())).ToList();

        // The suppressed figure is derived, not queried: 500 built recipients with 12 suppressed
        // logs 488 and 12.
        _logger.LogInformation("Sending campaign {CampaignId} to {Count} recipients (filtered {Suppressed} suppressed)",
            campaignId, filteredRecipients.Count, recipients.Count - filteredRecipients.Count);

        var sentCount = 0;

        // The A/B path runs only when the flag is set and at least one variant exists, which also
        // keeps the variant count above zero for the division in SendAbTestCampaignAsync. An A/B
        // campaign with no variants is sent with the campaign's own subject and bodies.
        if (campaign.IsAbTest && campaign.Variants.Any())
        {
            // A/B test: distribute to variants
            sentCount = await SendAbTestCampaignAsync(context, campaign, filteredRecipients, cancellationToken);
        }
        else
        {
            // Standard campaign
            sentCount = await SendStandardCampaignAsync(context, campaign, filteredRecipients, cancellationToken);
        }

        // The count covers attempts that did not throw, including recipients marked Sent because
        // no SendGrid client is configured.
        return sentCount;
    }

    /// <summary>
    /// Sends to every recipient in slices of 100 and saves after each slice, so rows from earlier
    /// slices stay persisted if a later slice's save fails or the token is cancelled. A recipient
    /// whose send throws is logged and skipped, and the row already added for it is saved with its
    /// slice.
    /// </summary>
    private async Task<int> SendStandardCampaignAsync(
        TenantDbContext context,
        EmailCampaign campaign,
        List<EmailRecipientInfo> recipients,
        CancellationToken cancellationToken)
    {
        var sentCount = 0;
        var batchSize = 100;

        // With 250 recipients, i takes 0, 100 and 200, giving slices of 100, 100 and 50 and three
        // saves.
        for (var i = 0; i < recipients.Count; i += batchSize)
        {
            foreach (var recipient in recipients.Skip(i).Take(batchSize).ToList())
            {
                try
                {
                    // Create recipient record
                    var emailRecipient = new EmailRecipient
                    {
                        CampaignId = campaign.Id,
                        UserId = recipient.UserId,
                        Email = recipient.Email,
                        FirstName = recipient.FirstName,
                        LastName = recipient.LastName,
                        PersonalizationData = JsonSerializer.Serialize(recipient.CustomData),
                        Status = EmailRecipientStatus.Pending
                    };
                    // The row is tracked before the send so a failed send still leaves a record;
                    // the status changes below act on this tracked entity and reach the database
                    // at the slice's save.
                    context.EmailRecipients.Add(emailRecipient);

                    // Personalize content
                    var personalizedSubject = PersonalizeContent(campaign.Subject, recipient);
                    // Only the HTML body gets HTML-encoded values; the subject and plain-text body
                    // receive raw values, where entities such as &amp; would otherwise show
                    // literally.
                    var personalizedHtml = PersonalizeContent(campaign.HtmlBody, recipient, htmlEncode: true);

                    // Send via SendGrid
                    if (_sendGridClient != null)
                    {
                        // A non-success status from SendGrid throws, so the record stays Pending
                        // and is not counted.
                        emailRecipient.SendGridMessageId = await SendEmailViaSendGridAsync(
                            recipient.Email,
                            personalizedSubject,
                            personalizedHtml,
                            campaign.PlainTextBody != null ? PersonalizeContent(campaign.PlainTextBody, recipient) : null,
                            cancellationToken);
                        emailRecipient.SentAt = DateTime.UtcNow;
                        emailRecipient.Status = EmailRecipientStatus.Sent;
                    }
                    else
                    {
                        // No SendGrid client - log and mark as sent
                        _logger.LogWarning("SendGrid client not configured, skipping actual email send");
                        // Every recipient in this branch is counted in sentCount, and the warning
                        // is logged once per recipient rather than once per campaign.
                        emailRecipient.SentAt = DateTime.UtcNow;
                        emailRecipient.Status = EmailRecipientStatus.Sent;
                    }

                    // Reached only when nothing above threw.
                    sentCount++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to send email to {Email}", recipient.Email);
                }
            }

            await context.SaveChangesAsync(cancellationToken);
        }

        return sentCount;
    }

    /// <summary>
    /// Sends only the random test sample, split over the variants ordered by letter; the rest of
    /// the shuffled list appears in the final log, but this method sends nothing to it and stores
    /// no rows for it. Unlike the standard path, all rows are saved by a single SaveChangesAsync
    /// after every variant has been processed.
    /// </summary>
    private async Task<int> SendAbTestCampaignAsync(
        TenantDbContext context,
        EmailCampaign campaign,
        List<EmailRecipientInfo> recipients,
        CancellationToken cancellationToken)
    {
        // Sorting by letter fixes which variant receives which slice of the test sample.
        var variants = campaign.Variants.OrderBy(l => l.VariantLetter).ToList();

        // Calculate sample size for A/B test
        var sampleSize = (int)(recipients.Count * (campaign.AbTestSamplePercentage ?? 10) / 100.0);
        // The sample percentage defaults to 10 when unset and the result is truncated: 1000
        // recipients give 100, while 25 give 2.5, cast down to 2. Ordering by fresh Guids shuffles
        // the list, so each send picks a different sample.
        var shuffled = recipients.OrderBy(_ => Guid.NewGuid()).ToList();
        var testRecipients = shuffled.Take(sampleSize).ToList();
        var remainingRecipients = shuffled.Skip(sampleSize).ToList();

        // Split test recipients between variants
        var recipientsPerVariant = testRecipients.Count / variants.Count;
        var sentCount = 0;

        // The per-variant share comes from integer division: 100 test recipients over 3 variants
        // give 33 each, so the slices cover positions 0-32, 33-65 and 66-98, and the recipient at
        // position 99 gets no email. With fewer test recipients than variants the share is 0 and
        // nothing is sent.
        for (var variantIndex = 0; variantIndex < variants.Count; variantIndex++)
        {
            var variant = variants[variantIndex];
            // Skip and Take over the same shuffled test list keep the variant slices disjoint.
            var variantRecipients = testRecipients
                .Skip(variantIndex * recipientsPerVariant)
                .Take(recipientsPerVariant)
                .ToList();

            foreach (var recipient in variantRecipients)
            {
                try
                {
                    // Create recipient record with variant
                    var emailRecipient = new EmailRecipient
                    {
                        CampaignId = campaign.Id,
                        VariantId = variant.Id,
                        UserId = recipient.UserId,
                        Email = recipient.Email,
                        FirstName = recipient.FirstName,
                        LastName = recipient.LastName,
                        PersonalizationData = JsonSerializer.Serialize(recipient.CustomData),
                        Status = EmailRecipientStatus.Pending
                    };
                    // The row carries VariantId, which UpdateCampaignStatsAsync later uses to
                    // credit opens and clicks to this variant.
                    context.EmailRecipients.Add(emailRecipient);

                    // Personalize variant content
                    var personalizedSubject = PersonalizeContent(variant.Subject, recipient);
                    var personalizedHtml = PersonalizeContent(variant.HtmlBody, recipient, htmlEncode: true);

                    // Send via SendGrid
                    if (_sendGridClient != null)
                    {
                        // A throw here skips both the status change and the TotalSent increment
                        // below, leaving the row as first added.
                        emailRecipient.SendGridMessageId = await SendEmailViaSendGridAsync(
                            recipient.Email,
                            personalizedSubject,
                            personalizedHtml,
                            variant.PlainTextBody != null ? PersonalizeContent(variant.PlainTextBody, recipient) : null,
                            cancellationToken);
                        emailRecipient.SentAt = DateTime.UtcNow;
                        emailRecipient.Status = EmailRecipientStatus.Sent;
                    }
                    else
                    {
                        // Unlike the standard path, this branch logs no warning when the client is
                        // missing.
                        emailRecipient.SentAt = DateTime.UtcNow;
                        emailRecipient.Status = EmailRecipientStatus.Sent;
                    }

                    // The variant counter rises only after a send that did not throw; neither send
                    // path changes the campaign's own TotalSent.
                    variant.TotalSent++;
                    sentCount++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to send A/B test email to {Email}", recipient.Email);
                }
            }
        }

        // One save covers every row and variant counter from all variants, so a failure here
        // persists none of them even though emails already went out.
        await context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("A/B test emails sent. {RemainingCount} recipients waiting for winner selection",
            remainingRecipients.Count);

        return sentCount;
    }

    /// <summary>
    /// Returns null when there is no client, returns the X-Message-Id header value (or null if the
    /// header is absent) on success, and throws on any non-success status. The from address and
    /// name are read from configuration on each call, with fallbacks when unset.
    /// </summary>
    private async Task<string?> SendEmailViaSendGridAsync(
        string toEmail,
        string subject,
        string htmlBody,
        string? plainTextBody,
        CancellationToken cancellationToken)
    {
        if (_sendGridClient == null) return null;

        var fromEmail = _configuration["SendGrid:FromEmail"] ?? "noreply@mailer.example";
        var fromName = _configuration["SendGrid:FromName"] ?? "NorraTia";

        var msg = new SendGridMessage
        {
            From = new EmailAddress(fromEmail, fromName),
            Subject = subject,
            HtmlContent = htmlBody,
            PlainTextContent = plainTextBody
        };
        msg.AddTo(new EmailAddress(toEmail));

        // Add tracking
        msg.TrackingSettings = new TrackingSettings
        {
            ClickTracking = new ClickTracking { Enable = true, EnableText = false },
            OpenTracking = new OpenTracking { Enable = true }
        };

        var response = await _sendGridClient.SendEmailAsync(msg, cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            // Get the message ID from response headers
            response.Headers.TryGetValues("X-Message-Id", out var messageIds);
            return messageIds?.FirstOrDefault();
        }

        // The response body is read before throwing so SendGrid's error details reach the log; the
        // calling send loops catch the exception and move on.
        var errorBody = await response.Body.ReadAsStringAsync(cancellationToken);
        _logger.LogError("SendGrid error: {StatusCode} - {Body}", response.StatusCode, errorBody);
        throw new InvalidOperationException($"SendGrid returned status {response.StatusCode}");
    }

    /// <summary>
    /// Build recipient list from segment definition
    /// </summary>
    public async Task<List<EmailRecipientInfo>> BuildRecipientListAsync(string segmentDefinition, CancellationToken cancellationToken = default)
    {
        // Filters present in the segment are combined with AND, so a user must satisfy all of
        // them. JsonSerializer is called without options, so JSON property names must match the
        // SegmentDefinition property names in exact case, and differently cased names are ignored.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var recipients = new List<EmailRecipientInfo>();

        try
        {
            // An invalid JSON segment throws and is caught below, which yields no recipients
            // rather than widening the audience.
            var segment = JsonSerializer.Deserialize<SegmentDefinition>(segmentDefinition);

            // Only the JSON literal null deserializes to null; "{}" gives an empty segment that
            // runs the query below with no extra filters, reaching the same users.
            if (segment == null)
            {
                return await GetAllActiveUsersAsync(context, cancellationToken);
            }

            // Any LockoutEnd value, past or future, excludes the user, because the test is for
            // null only.
            var query = context.Users
                .Where(u => u.EmailConfirmed && u.LockoutEnd == null);

            // Filter by plan tiers
            if (segment.PlanTiers?.Any() == true)
            {
                // Plan names must equal a PlanTiers entry exactly. Matching user ids are loaded
                // into memory first and then used in a Contains filter on the user query. A user
                // in several organizations qualifies if any one of them has a matching active
                // plan.
                var memberships = await context.OrganizationMemberships
                    .Include(m => m.Organization)
                        .ThenInclude(o => o.ActiveSubscription)
                            .ThenInclude(s => s!.Plan)
                    .Where(m => m.Organization.ActiveSubscription != null &&
                        segment.PlanTiers.Contains(m.Organization.ActiveSubscription.Plan.Name))
                    .Select(m => m.UserId)
                    .Distinct()
                    .ToListAsync(cancellationToken);

                query = query.Where(u => memberships.Contains(u.Id));
            }

            // Filter by founding members only
            if (segment.FoundingMembersOnly == true)
            {
                // Only founding-member rows with IsActive set supply user ids; the list is loaded
                // and then applied to the user query as a Contains filter.
                var foundingMemberUserIds = await context.FoundingMembers
                    .Where(f => f.IsActive)
                    .Select(f => f.UserId)
                    .ToListAsync(cancellationToken);

                query = query.Where(u => foundingMemberUserIds.Contains(u.Id));
            }

            // Filter by registration date
            if (segment.RegisteredAfter.HasValue)
            {
                // Both date bounds are inclusive, so a user created exactly at RegisteredAfter or
                // RegisteredBefore is kept.
                query = query.Where(u => u.CreatedAt >= segment.RegisteredAfter.Value);
            }

            if (segment.RegisteredBefore.HasValue)
            {
                query = query.Where(u => u.CreatedAt <= segment.RegisteredBefore.Value);
            }

            // The composed query runs once here, after every filter has been attached.
            var users = await query.ToListAsync(cancellationToken);

            foreach (var user in users)
            {
                // Only the four named fields are supplied, so plan, item count, organization and
                // custom data placeholders fall back to the defaults in PersonalizeContent. Email
                // is assumed non-null for confirmed users.
                recipients.Add(new EmailRecipientInfo(
                    UserId: user.Id,
                    Email: user.Email!,
                    FirstName: user.FirstName,
                    LastName: user.LastName
                ));
            }
        }
        catch (Exception ex)
        {
            // The raw segment text is logged so the failing definition can be reproduced.
            _logger.LogError(ex, "Error building recipient list from segment: {Segment}", segmentDefinition);
            // Any failure while filtering, not only bad JSON, yields an empty recipient list.
            return new List<EmailRecipientInfo>();
        }

        return recipients;
    }

    /// <summary>
    /// Uses the same confirmed-email and null-lockout filter as the query in
    /// BuildRecipientListAsync; changing one without the other would make a null segment reach a
    /// different audience from an empty one.
    /// </summary>
    private async Task<List<EmailRecipientInfo>> GetAllActiveUsersAsync(TenantDbContext context, CancellationToken cancellationToken)
    {
        var users = await context.Users
            .Where(u => u.EmailConfirmed && u.LockoutEnd == null)
            .ToListAsync(cancellationToken);

        return users.Select(u => new EmailRecipientInfo(
            UserId: u.Id,
            Email: u.Email!,
            FirstName: u.FirstName,
            LastName: u.LastName
        )).ToList();
    }

    /// <summary>
    /// Get recipient count for a segment
    /// </summary>
    public async Task<int> GetRecipientCountAsync(string segmentDefinition, CancellationToken cancellationToken = default)
    {
        // Counts recipients before suppression filtering, so the result can exceed the number
        // SendCampaignAsync actually sends.
        var recipients = await BuildRecipientListAsync(segmentDefinition, cancellationToken);
        return recipients.Count;
    }

    /// <summary>
    /// Check if email is suppressed
    /// </summary>
    public async Task<bool> IsEmailSuppressedAsync(string email, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Comparison is case-insensitive on both sides, and rows with RemovedAt set no longer
        // count.
        return await context.EmailSuppressions
            .AnyAsync(s => s.Email.ToLower() == email.ToLower() && s.RemovedAt == null, cancellationToken);
    }

    /// <summary>
    /// Add email to suppression list
    /// </summary>
    public async Task AddToSuppressionListAsync(
        string email,
        Guid? userId,
        EmailSuppressionReason reason,
        Guid? campaignId = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // An address that is already actively suppressed is left untouched, so a repeated bounce
        // or unsubscribe does not add a second row.
        var existing = await context.EmailSuppressions
            .FirstOrDefaultAsync(s => s.Email.ToLower() == email.ToLower() && s.RemovedAt == null, cancellationToken);

        if (existing != null)
        {
            _logger.LogInformation("Email {Email} already suppressed", email);
            return;
        }

        // The email keeps the caller's casing; every lookup here lowercases both sides, so casing
        // does not affect matching.
        var suppression = new EmailSuppression
        {
            Email = email,
            UserId = userId,
            Reason = reason,
            SourceCampaignId = campaignId
        };

        context.EmailSuppressions.Add(suppression);
        // Saves on its own context at once; when called from ProcessWebhookEventAsync this commit
        // happens before the webhook's own save.
        await context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Added {Email} to suppression list: {Reason}", email, reason);
    }

    /// <summary>
    /// Remove email from suppression list
    /// </summary>
    public async Task RemoveFromSuppressionListAsync(string email, string removedBy, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Only an active entry is found; if none exists the call does nothing and logs nothing.
        var suppression = await context.EmailSuppressions
            .FirstOrDefaultAsync(s => s.Email.ToLower() == email.ToLower() && s.RemovedAt == null, cancellationToken);

        if (suppression != null)
        {
            // The row is kept and updated through Remove rather than deleted, so the suppression
            // history stays in the table.
            suppression.Remove(removedBy);
            await context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Removed {Email} from suppression list by {RemovedBy}", email, removedBy);
        }
    }

    /// <summary>
    /// Process a webhook event from SendGrid
    /// </summary>
    public async Task ProcessWebhookEventAsync(SendGridWebhookEvent webhookEvent, CancellationToken cancellationToken = default)
    {
        // Events are matched to recipients by the message id stored at send time; events for
        // unknown ids are logged and dropped without saving.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Find the recipient by SendGrid message ID
        var recipient = await context.EmailRecipients
            .FirstOrDefaultAsync(r => r.SendGridMessageId == webhookEvent.SgMessageId, cancellationToken);

        if (recipient == null)
        {
            _logger.LogWarning("Recipient not found for SendGrid message: {MessageId}", webhookEvent.SgMessageId);
            return;
        }

        // Event names are compared in lower case; any other event name falls through the switch,
        // and the final save then runs with nothing changed.
        switch (webhookEvent.Event.ToLowerInvariant())
        {
            case "delivered":
                // Timestamp is read as Unix seconds and converted to a UTC DateTime.
                recipient.DeliveredAt = DateTimeOffset.FromUnixTimeSeconds(webhookEvent.Timestamp).UtcDateTime;
                recipient.Status = EmailRecipientStatus.Delivered;
                break;

            case "open":
                recipient.RecordOpen(webhookEvent.UserAgent, webhookEvent.Ip);
                // Only open and click events call UpdateCampaignStatsAsync; the other events
                // change the recipient and the suppression list.
                await UpdateCampaignStatsAsync(context, recipient.CampaignId, recipient.VariantId, "open", cancellationToken);
                break;

            case "click":
                recipient.RecordClick(webhookEvent.UserAgent, webhookEvent.Ip);

                // Track specific link click
                if (!string.IsNullOrEmpty(webhookEvent.Url))
                {
                    var click = new EmailClick
                    {
                        RecipientId = recipient.Id,
                        CampaignId = recipient.CampaignId,
                        OriginalUrl = webhookEvent.Url,
                        UserAgent = webhookEvent.UserAgent,
                        IpAddress = webhookEvent.Ip
                    };
                    context.EmailClicks.Add(click);
                }

                await UpdateCampaignStatsAsync(context, recipient.CampaignId, recipient.VariantId, "click", cancellationToken);
                break;

            case "bounce":
                // A null classification is stored as "unknown". For suppression, "hard" in any
                // case gives HardBounce; any other value, including null, gives SoftBounce.
                recipient.RecordBounce(webhookEvent.BounceClassification ?? "unknown", webhookEvent.Reason);

                // Auto-suppress bounces
                var suppressReason = webhookEvent.BounceClassification?.ToLowerInvariant() == "hard"
                    ? EmailSuppressionReason.HardBounce
                    : EmailSuppressionReason.SoftBounce;

                // The suppression is committed by its own context before the recipient change
                // below is saved; if that later save fails, the suppression remains.
                await AddToSuppressionListAsync(
                    recipient.Email,
                    recipient.UserId,
                    suppressReason,
                    recipient.CampaignId,
                    cancellationToken);
                break;

            case "unsubscribe":
                recipient.RecordUnsubscribe();

                // Add to suppression
                await AddToSuppressionListAsync(
                    recipient.Email,
                    recipient.UserId,
                    EmailSuppressionReason.Unsubscribed,
                    recipient.CampaignId,
                    cancellationToken);
                break;

            case "spamreport":
                recipient.RecordSpamReport();

                // Auto-suppress spam reporters
                await AddToSuppressionListAsync(
                    recipient.Email,
                    recipient.UserId,
                    EmailSuppressionReason.SpamReport,
                    recipient.CampaignId,
                    cancellationToken);
                break;
        }

        // One save persists the recipient changes, any EmailClick row and the counters changed by
        // UpdateCampaignStatsAsync.
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Changes counters on entities tracked by the caller's context and leaves saving to the
    /// caller. FindAsync returns an entity already tracked in that context without a second query.
    /// Only the variant's rates are recalculated here; the campaign's rates are not touched.
    /// </summary>
    private async Task UpdateCampaignStatsAsync(
        TenantDbContext context,
        Guid campaignId,
        Guid? variantId,
        string eventType,
        CancellationToken cancellationToken)
    {
        var campaign = await context.EmailCampaigns.FindAsync(new object[] { campaignId }, cancellationToken);
        if (campaign == null) return;

        switch (eventType)
        {
            case "open":
                campaign.TotalOpened++;
                break;
            case "click":
                campaign.TotalClicked++;
                break;
        }

        // Update variant stats if A/B test
        if (variantId.HasValue)
        {
            var variant = await context.EmailCampaignVariants.FindAsync(new object[] { variantId.Value }, cancellationToken);
            if (variant != null)
            {
                switch (eventType)
                {
                    case "open":
                        variant.TotalOpened++;
                        break;
                    case "click":
                        variant.TotalClicked++;
                        break;
                }
                // Runs after the counter change so the variant's rates include this event.
                variant.RecalculateRates();
            }
        }
    }

    /// <summary>
    /// Record email open from tracking pixel
    /// </summary>
    public async Task RecordOpenAsync(Guid recipientId, string? userAgent = null, string? ipAddress = null, CancellationToken cancellationToken = default)
    {
        // An unknown recipient id is ignored silently; nothing is saved or logged.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var recipient = await context.EmailRecipients.FindAsync(new object[] { recipientId }, cancellationToken);
        if (recipient != null)
        {
            recipient.RecordOpen(userAgent, ipAddress);
            await UpdateCampaignStatsAsync(context, recipient.CampaignId, recipient.VariantId, "open", cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Record link click from tracked URL
    /// </summary>
    public async Task RecordClickAsync(Guid recipientId, string url, string? userAgent = null, string? ipAddress = null, CancellationToken cancellationToken = default)
    {
        // Unlike the webhook path, the click row is always added here, whatever the URL holds.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var recipient = await context.EmailRecipients.FindAsync(new object[] { recipientId }, cancellationToken);
        if (recipient != null)
        {
            recipient.RecordClick(userAgent, ipAddress);

            var click = new EmailClick
            {
                RecipientId = recipientId,
                CampaignId = recipient.CampaignId,
                OriginalUrl = url,
                UserAgent = userAgent,
                IpAddress = ipAddress
            };
            context.EmailClicks.Add(click);

            await UpdateCampaignStatsAsync(context, recipient.CampaignId, recipient.VariantId, "click", cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Get campaign analytics
    /// </summary>
    public async Task<CampaignAnalytics> GetCampaignAnalyticsAsync(Guid campaignId, CancellationToken cancellationToken = default)
    {
        // Campaign totals and rates are returned as stored rather than recounted. Top links group
        // EmailClick rows by URL, order by total clicks and keep ten; UniqueClicks counts distinct
        // recipients, so one person clicking a link three times gives 3 clicks and 1 unique.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var campaign = await context.EmailCampaigns
            .Include(c => c.Variants)
            .FirstOrDefaultAsync(c => c.Id == campaignId, cancellationToken)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        // Variants with no computed rate report 0.
        var variantAnalytics = campaign.Variants.Select(v => new VariantAnalytics(
            VariantId: v.Id,
            VariantLetter: v.VariantLetter,
            VariantName: v.VariantName,
            TotalSent: v.TotalSent,
            TotalOpened: v.TotalOpened,
            TotalClicked: v.TotalClicked,
            OpenRate: v.OpenRate ?? 0,
            ClickRate: v.ClickRate ?? 0,
            IsWinner: v.IsWinner
        )).ToList();

        // Get top links
        var topLinks = await context.EmailClicks
            .Where(c => c.CampaignId == campaignId)
            .GroupBy(c => c.OriginalUrl)
            .Select(g => new LinkClickStats(
                Url: g.Key,
                ClickCount: g.Count(),
                UniqueClicks: g.Select(c => c.RecipientId).Distinct().Count()
            ))
            .OrderByDescending(l => l.ClickCount)
            .Take(10)
            .ToListAsync(cancellationToken);

        // Get device breakdown
        var deviceData = await context.EmailRecipients
            .Where(r => r.CampaignId == campaignId && r.DeviceType != null)
            .GroupBy(r => r.DeviceType!)
            .Select(g => new { Device = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Only the exact labels Desktop, Mobile, Tablet and Unknown are counted; rows with other
        // labels, such as a lowercase "mobile", appear in none of the four fields, and rows with
        // null DeviceType were already filtered out above.
        var deviceBreakdown = new Application.Interfaces.DeviceBreakdown(
            Desktop: deviceData.FirstOrDefault(d => d.Device == "Desktop")?.Count ?? 0,
            Mobile: deviceData.FirstOrDefault(d => d.Device == "Mobile")?.Count ?? 0,
            Tablet: deviceData.FirstOrDefault(d => d.Device == "Tablet")?.Count ?? 0,
            Unknown: deviceData.FirstOrDefault(d => d.Device == "Unknown" || d.Device == null)?.Count ?? 0
        );

        return new CampaignAnalytics(
            CampaignId: campaign.Id,
            CampaignName: campaign.Name,
            Status: campaign.Status,
            TotalRecipients: campaign.TotalRecipients,
            TotalSent: campaign.TotalSent,
            TotalDelivered: campaign.TotalDelivered,
            TotalOpened: campaign.TotalOpened,
            TotalClicked: campaign.TotalClicked,
            TotalBounced: campaign.TotalBounced,
            TotalUnsubscribed: campaign.TotalUnsubscribed,
            TotalSpamReports: campaign.TotalSpamReports,
            OpenRate: campaign.OpenRate,
            ClickRate: campaign.ClickRate,
            BounceRate: campaign.BounceRate,
            UnsubscribeRate: campaign.UnsubscribeRate,
            SentAt: campaign.ActualSendAt,
            CompletedAt: campaign.CompletedAt,
            VariantStats: variantAnalytics,
            TopLinks: topLinks,
            DeviceStats: deviceBreakdown
        );
    }

    /// <summary>
    /// Select A/B test winner
    /// </summary>
    public async Task SelectAbTestWinnerAsync(Guid campaignId, AbTestWinningMetric metric, CancellationToken cancellationToken = default)
    {
        // The winner is the variant with the highest value of the chosen metric. ConversionRate is
        // clicks per open: 30 clicks from 120 opens (0.25) beats 20 from 100 (0.20), and a variant
        // with no opens scores 0. Null rates count as 0, and any other metric value falls back to
        // open rate. OrderByDescending keeps the original order on ties, so the earlier variant in
        // the loaded collection wins.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var campaign = await context.EmailCampaigns
            .Include(c => c.Variants)
            .FirstOrDefaultAsync(c => c.Id == campaignId, cancellationToken);

        // Throws both for a missing campaign and for one that is not an A/B test.
        if (campaign == null || !campaign.IsAbTest)
        {
            throw new InvalidOperationException("Campaign not found or not an A/B test");
        }

        // Calculate winner based on metric
        EmailCampaignVariant? winner = metric switch
        {
            AbTestWinningMetric.OpenRate => campaign.Variants.OrderByDescending(v => v.OpenRate ?? 0).FirstOrDefault(),
            AbTestWinningMetric.ClickRate => campaign.Variants.OrderByDescending(v => v.ClickRate ?? 0).FirstOrDefault(),
            AbTestWinningMetric.ConversionRate => campaign.Variants.OrderByDescending(v =>
                v.TotalOpened > 0 ? (decimal)v.TotalClicked / v.TotalOpened : 0).FirstOrDefault(),
            _ => campaign.Variants.OrderByDescending(v => v.OpenRate ?? 0).FirstOrDefault()
        };

        // Winner is null only when the campaign has no variants; then nothing is changed or saved.
        if (winner != null)
        {
            winner.IsWinner = true;
            // The campaign records the winner with "System" as the actor; both changes go out in
            // the single save below.
            campaign.SelectAbTestWinner(winner.Id, "System");

            _logger.LogInformation("Selected variant {VariantLetter} as winner for campaign {CampaignId} based on {Metric}",
                winner.VariantLetter, campaignId, metric);

            await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Personalize email content with recipient data
    /// </summary>
    public string PersonalizeContent(string template, EmailRecipientInfo recipient)
    {
        // The public overload never HTML-encodes, so it suits subjects and plain text.
        return PersonalizeContent(template, recipient, htmlEncode: false);
    }

    private string PersonalizeContent(string template, EmailRecipientInfo recipient, bool htmlEncode)
    {
        // The ?? guard turns a null result from HtmlEncode into an empty string.
        string Value(string s) => htmlEncode ? WebUtility.HtmlEncode(s) ?? string.Empty : s;

        var content = template;

        // Replace standard placeholders
        content = Regex.Replace(content, @"\{\{firstName\}\}", Value(recipient.FirstName ?? "there"), RegexOptions.IgnoreCase);
        // Matching is case-insensitive, so {{FIRSTNAME}} is filled as well. Defaults apply when a
        // value is missing: "Hi {{firstName}}" becomes "Hi there". Standard placeholders are
        // replaced before custom data, so a CustomData key such as email finds no placeholder left
        // to fill.
        content = Regex.Replace(content, @"\{\{lastName\}\}", Value(recipient.LastName ?? ""), RegexOptions.IgnoreCase);
        content = Regex.Replace(content, @"\{\{email\}\}", Value(recipient.Email), RegexOptions.IgnoreCase);
        content = Regex.Replace(content, @"\{\{planName\}\}", Value(recipient.PlanName ?? "Free"), RegexOptions.IgnoreCase);
        // A null ItemCount renders as "0"; a value renders through ToString with the current
        // culture.
        content = Regex.Replace(content, @"\{\{itemCount\}\}", Value(recipient.ItemCount?.ToString() ?? "0"), RegexOptions.IgnoreCase);
        content = Regex.Replace(content, @"\{\{organizationName\}\}", Value(recipient.OrganizationName ?? ""), RegexOptions.IgnoreCase);

        // Replace custom data placeholders
        if (recipient.CustomData != null)
        {
            foreach (var kvp in recipient.CustomData)
            {
                // Doubled braces in the interpolated verbatim string become literal braces in the
                // pattern: key city gives \{\{city\}\}, which matches {{city}} in the template.
                content = Regex.Replace(content, $@"\{{\{{{kvp.Key}\}}\}}", Value(kvp.Value), RegexOptions.IgnoreCase);
            }
        }

        // Placeholders with no matching value, such as unknown custom keys, are left in the output
        // as written.
        return content;
    }
}
