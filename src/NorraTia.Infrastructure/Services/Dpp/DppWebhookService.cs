/*
 * Receives webhook traffic from several social platforms. ValidateWebhookAsync answers each
 * platform's subscription handshake. ProcessWebhookAsync checks an HMAC signature where a secret
 * is configured, parses the JSON payload per platform and records a WebhookEvent. Events,
 * subscriptions and the ids of events rejected for a bad signature live in collections on the
 * instance, and only the organization lookup reads the database. RetryEventAsync sends a stored
 * event through the same core path again, the query methods read those collections, and platform
 * event names are mapped to WebhookEventType once processing finishes.
 */
using NorraTia.Application.DTOs.Dpp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.Dpp;

/// <summary>
/// Service for handling webhooks from DPP platforms
/// </summary>
public class DppWebhookService : IDppWebhookService
{
    /// <summary>
    /// The database context is used only to map a platform account id to an organization during
    /// Meta processing.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly IDppInboxService _inboxService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DppWebhookService> _logger;

    /// <summary>
    /// Subscriptions keyed by their generated Id. They exist only in memory for the lifetime of
    /// this instance and are never persisted.
    /// </summary>
    private readonly Dictionary<Guid, WebhookSubscription> _subscriptions = new();
    /// <summary>
    /// Every processed or rejected webhook is appended here, and a retry appends one more record.
    /// Nothing removes entries, so the list grows with each call.
    /// </summary>
    private readonly List<WebhookEvent> _events = [];
    /// <summary>
    /// Ids of events that failed the signature check. RetryEventAsync reads this set to decide
    /// whether a retry must verify the signature again.
    /// </summary>
    private readonly HashSet<Guid> _unverifiedEventIds = new();

    public DppWebhookService(
        TenantDbContext context,
        IDppInboxService inboxService,
        IConfiguration configuration,
        ILogger<DppWebhookService> logger)
    {
        _context = context;
        _inboxService = inboxService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Dispatches the handshake to a per-platform validator. Google Business Profile and YouTube
    /// share one validator, and any platform without a case gets a failed result instead of an
    /// exception.
    /// </summary>
    public Task<WebhookValidationResult> ValidateWebhookAsync(
        DppPlatform platform,
        WebhookValidationRequest request,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Validating webhook for platform {Platform}", platform);

        return platform switch
        {
            DppPlatform.FacebookPage =>
                ValidateMetaWebhook(request),
            DppPlatform.GoogleBusinessProfile or DppPlatform.YouTube =>
                ValidateGoogleWebhook(request),
            DppPlatform.LinkedInCompany =>
                ValidateLinkedInWebhook(request),
            DppPlatform.TwitterX =>
                ValidateXWebhook(request),
            DppPlatform.TikTokBusiness =>
                ValidateTikTokWebhook(request),
            DppPlatform.Pinterest =>
                ValidatePinterestWebhook(request),
            DppPlatform.Reddit =>
                ValidateRedditWebhook(request),
            _ => Task.FromResult(WebhookValidationResult.Failed($"Unsupported platform: {platform}"))
        };
    }

    /// <summary>
    /// Public entry point. It always asks the core routine to verify the signature.
    /// </summary>
    public async Task<WebhookProcessResult> ProcessWebhookAsync(
        DppPlatform platform,
        string payload,
        Dictionary<string, string> headers,
        CancellationToken ct = default)
    {
        return await ProcessWebhookCoreAsync(platform, payload, headers, true, ct);
    }

    /// <summary>
    /// Builds an event record, optionally verifies the signature, dispatches to the platform
    /// parser, then stores the event with its final status. The record is added to _events on every
    /// exit path: rejected signature, parser result or exception. The status moves from Received to
    /// Processing to Processed or Failed.
    /// </summary>
    private async Task<WebhookProcessResult> ProcessWebhookCoreAsync(
        DppPlatform platform,
        string payload,
        Dictionary<string, string> headers,
        bool verifySignature,
        CancellationToken ct)
    {
        var evt = new WebhookEvent
        {
            Id = Guid.NewGuid(),
            Platform = platform,
            RawPayload = payload,
            Status = WebhookEventStatus.Received,
            ReceivedAt = DateTime.UtcNow
        };

        try
        {
            _logger.LogInformation("Processing webhook for platform {Platform}, payload length: {Length}",
                platform, payload.Length);

            // Verify signature
            if (verifySignature && !ValidateWebhookSignature(platform, payload, headers))
            {
                // A rejected event keeps EventType unset and its id is remembered in
                // _unverifiedEventIds so a later retry re-checks the signature.
                evt.Status = WebhookEventStatus.Failed;
                evt.ErrorMessage = "Invalid signature";
                _unverifiedEventIds.Add(evt.Id);
                _events.Add(evt);

                return WebhookProcessResult.Failed("Invalid webhook signature");
            }

            // The per-platform parsers catch their own JSON errors and return failed results. The
            // catch below only sees exceptions raised outside them.
            evt.Status = WebhookEventStatus.Processing;

            // Process based on platform
            var result = platform switch
            {
                DppPlatform.FacebookPage =>
                    await ProcessMetaWebhookAsync(evt, payload, ct),
                DppPlatform.GoogleBusinessProfile or DppPlatform.YouTube =>
                    await ProcessGoogleWebhookAsync(evt, payload, ct),
                DppPlatform.LinkedInCompany =>
                    await ProcessLinkedInWebhookAsync(evt, payload, ct),
                DppPlatform.TwitterX =>
                    await ProcessXWebhookAsync(evt, payload, ct),
                DppPlatform.TikTokBusiness =>
                    await ProcessTikTokWebhookAsync(evt, payload, ct),
                DppPlatform.Pinterest =>
                    await ProcessPinterestWebhookAsync(evt, payload, ct),
                DppPlatform.Reddit =>
                    await ProcessRedditWebhookAsync(evt, payload, ct),
                _ => WebhookProcessResult.Failed($"Unsupported platform: {platform}")
            };

            // The parser's string event type is mapped here. For example, a Meta result of "feed"
            // becomes PostPublished, and the unsupported-platform result carries no type, which
            // becomes Unknown.
            evt.Status = result.Success ? WebhookEventStatus.Processed : WebhookEventStatus.Failed;
            evt.ProcessedAt = DateTime.UtcNow;
            evt.EventType = ParseEventType(result.EventType);
            evt.ErrorMessage = result.ErrorMessage;
            _events.Add(evt);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing webhook for platform {Platform}", platform);
            evt.Status = WebhookEventStatus.Failed;
            evt.ErrorMessage = ex.Message;
            _events.Add(evt);
            return WebhookProcessResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Creates a subscription and stores it before returning. The status is set to Active right
    /// after the Pending record is stored, so callers always get an active subscription. Without a
    /// callback URL in the request, a default is built from App:BaseUrl and the platform name.
    /// </summary>
    public Task<WebhookSubscription> SubscribeAsync(
        Guid organizationId,
        DppPlatform platform,
        WebhookSubscriptionRequest request,
        CancellationToken ct = default)
    {
        var subscription = new WebhookSubscription
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            Platform = platform,
            CallbackUrl = request.CallbackUrl ?? GetDefaultCallbackUrl(platform),
            EventTypes = request.EventTypes,
            Status = WebhookSubscriptionStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };

        // Assigning by key rather than calling Add means a colliding Id would overwrite the stored
        // entry instead of throwing.
        _subscriptions[subscription.Id] = subscription;

        _logger.LogInformation("Created webhook subscription {SubId} for org {OrgId}, platform {Platform}",
            subscription.Id, organizationId, platform);

        // Simulate validation
        subscription.Status = WebhookSubscriptionStatus.Active;

        return Task.FromResult(subscription);
    }

    public Task<List<WebhookSubscription>> GetSubscriptionsAsync(
        Guid organizationId,
        CancellationToken ct = default)
    {
        // Newest subscriptions first, limited to the given organization. An organization with no
        // subscriptions gets an empty list.
        var subs = _subscriptions.Values
            .Where(s => s.OrganizationId == organizationId)
            .OrderByDescending(s => s.CreatedAt)
            .ToList();

        return Task.FromResult(subs);
    }

    public Task UnsubscribeAsync(
        Guid subscriptionId,
        CancellationToken ct = default)
    {
        // Removing an unknown id is a silent no-op, and only an actual removal is logged.
        if (_subscriptions.Remove(subscriptionId))
        {
            _logger.LogInformation("Removed webhook subscription {SubId}", subscriptionId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns at most count events for the organization, newest first. Only the Meta path assigns
    /// OrganizationId in this class, so events from other platforms, or rejected ones, keep
    /// whatever default WebhookEvent gives them.
    /// </summary>
    public Task<List<WebhookEvent>> GetRecentEventsAsync(
        Guid organizationId,
        int count = 50,
        CancellationToken ct = default)
    {
        var events = _events
            .Where(e => e.OrganizationId == organizationId)
            .OrderByDescending(e => e.ReceivedAt)
            .Take(count)
            .ToList();

        return Task.FromResult(events);
    }

    public Task<WebhookEvent?> GetEventAsync(Guid eventId, CancellationToken ct = default)
    {
        // Yields null when no stored event has the id.
        return Task.FromResult(_events.FirstOrDefault(e => e.Id == eventId));
    }

    /// <summary>
    /// Re-runs a stored event's raw payload. Unknown ids return without doing anything.
    /// </summary>
    public async Task RetryEventAsync(Guid eventId, CancellationToken ct = default)
    {
        var evt = _events.FirstOrDefault(e => e.Id == eventId);
        if (evt == null) return;

        evt.Status = WebhookEventStatus.Retrying;
        // The retry counter is incremented before processing, so it counts attempts whether or not
        // they succeed.
        evt.RetryCount++;

        // Re-process the event
        var result = await ProcessWebhookCoreAsync(evt.Platform, evt.RawPayload,
            new Dictionary<string, string>(), _unverifiedEventIds.Contains(evt.Id), ct);

        // The original record takes the outcome of the new attempt. Its EventType is not updated
        // here.
        evt.Status = result.Success ? WebhookEventStatus.Processed : WebhookEventStatus.Failed;
        evt.ProcessedAt = DateTime.UtcNow;
        evt.ErrorMessage = result.ErrorMessage;
    }

    #region Platform Validation

    private Task<WebhookValidationResult> ValidateMetaWebhook(WebhookValidationRequest request)
    {
        // Meta uses hub.verify_token for validation
        var verifyToken = _configuration["Dpp:Meta:WebhookVerifyToken"];

        // Both the mode and the configured verify token must match. The challenge echoed back
        // prefers HubChallenge and falls back to Challenge.
        if (request.Mode == "subscribe" && request.VerifyToken == verifyToken)
        {
            _logger.LogInformation("Meta webhook validation successful");
            return Task.FromResult(WebhookValidationResult.Success(request.HubChallenge ?? request.Challenge));
        }

        return Task.FromResult(WebhookValidationResult.Failed("Invalid verify token"));
    }

    private Task<WebhookValidationResult> ValidateGoogleWebhook(WebhookValidationRequest request)
    {
        // Google uses challenge-response
        if (!string.IsNullOrEmpty(request.Challenge))
        {
            // The challenge is echoed unchanged. A request without one still succeeds, with a null
            // response body.
            return Task.FromResult(WebhookValidationResult.Success(request.Challenge));
        }

        return Task.FromResult(WebhookValidationResult.Success(null));
    }

    private Task<WebhookValidationResult> ValidateLinkedInWebhook(WebhookValidationRequest request)
    {
        // LinkedIn uses challenge response
        if (request.QueryParameters.TryGetValue("challengeCode", out var challenge))
        {
            return Task.FromResult(WebhookValidationResult.Success(challenge));
        }

        return Task.FromResult(WebhookValidationResult.Success(null));
    }

    private Task<WebhookValidationResult> ValidateXWebhook(WebhookValidationRequest request)
    {
        // Twitter uses CRC validation
        if (!string.IsNullOrEmpty(request.Challenge))
        {
            // The CRC response is an HMAC-SHA256 of the challenge keyed with the consumer secret.
            // It is Base64-encoded and prefixed with "sha256=", which differs from the lowercase
            // hex used in ValidateWebhookSignature.
            var consumerSecret = _configuration["Dpp:X:ConsumerSecret"] ?? "";
            using var hmac = new System.Security.Cryptography.HMACSHA256(
                System.Text.Encoding.UTF8.GetBytes(consumerSecret));
            var hash = hmac.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(request.Challenge));
            return Task.FromResult(WebhookValidationResult.Success("sha256=" + Convert.ToBase64String(hash)));
        }

        return Task.FromResult(WebhookValidationResult.Success(null));
    }

    private Task<WebhookValidationResult> ValidateTikTokWebhook(WebhookValidationRequest request)
    {
        // The TikTok, Pinterest and Reddit handshakes succeed unconditionally. TikTok echoes
        // Challenge even when it is null.
        return Task.FromResult(WebhookValidationResult.Success(request.Challenge));
    }

    private Task<WebhookValidationResult> ValidatePinterestWebhook(WebhookValidationRequest request)
    {
        return Task.FromResult(WebhookValidationResult.Success(null));
    }

    private Task<WebhookValidationResult> ValidateRedditWebhook(WebhookValidationRequest request)
    {
        return Task.FromResult(WebhookValidationResult.Success(null));
    }

    #endregion

    #region Platform Processing

    /// <summary>
    /// Walks the Meta "entry" array. Each entry may hold "messaging" items and "changes" items, and
    /// each handled item adds one WebhookProcessedItem. A payload without "entry" fails
    /// immediately.
    /// </summary>
    private async Task<WebhookProcessResult> ProcessMetaWebhookAsync(
        WebhookEvent evt, string payload, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            if (!root.TryGetProperty("entry", out var entries))
            {
                return WebhookProcessResult.Failed("No entries in webhook payload");
            }

            var processedItems = new List<WebhookProcessedItem>();
            // Last writer wins. An entry with messaging followed by a change whose field is "feed"
            // reports "feed", and a change without a field reports "change".
            var eventType = "unknown";

            foreach (var entry in entries.EnumerateArray())
            {
                // The entry id is the page id. It is recorded on each processed item, with an
                // empty string when the id is missing.
                var pageId = entry.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;

                if (entry.TryGetProperty("messaging", out var messaging))
                {
                    eventType = "messaging";
                    foreach (var msg in messaging.EnumerateArray())
                    {
                        await ProcessMetaMessageAsync(evt, msg, pageId, ct);
                        processedItems.Add(new WebhookProcessedItem
                        {
                            ItemType = "message",
                            ItemId = pageId ?? "",
                            Action = "received"
                        });
                    }
                }

                if (entry.TryGetProperty("changes", out var changes))
                {
                    foreach (var change in changes.EnumerateArray())
                    {
                        var field = change.TryGetProperty("field", out var f) ? f.GetString() : null;
                        eventType = field ?? "change";

                        // Only "feed" and "mentions" changes produce processed items. Other fields
                        // still set eventType but add nothing to the count.
                        if (field == "feed")
                        {
                            await ProcessMetaFeedChangeAsync(evt, change, pageId, ct);
                            processedItems.Add(new WebhookProcessedItem
                            {
                                ItemType = "feed",
                                ItemId = pageId ?? "",
                                Action = "updated"
                            });
                        }
                        else if (field == "mentions")
                        {
                            processedItems.Add(new WebhookProcessedItem
                            {
                                ItemType = "mention",
                                ItemId = pageId ?? "",
                                Action = "received"
                            });
                        }
                    }
                }
            }

            // The organization is resolved from the first entry's id only. An empty entry array or
            // a first entry without "id" throws here, and the catch below turns that into a failed
            // result even if items were already handled.
            evt.OrganizationId = await GetOrganizationFromPlatformIdAsync(
                DppPlatform.FacebookPage,
                entries.EnumerateArray().FirstOrDefault().GetProperty("id").GetString() ?? "",
                ct);

            return new WebhookProcessResult
            {
                Success = true,
                EventId = evt.Id,
                EventType = eventType,
                ProcessedCount = processedItems.Count,
                ProcessedItems = processedItems
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing Meta webhook");
            return WebhookProcessResult.Failed(ex.Message);
        }
    }

    private async Task ProcessMetaMessageAsync(
        WebhookEvent evt, JsonElement message, string? pageId, CancellationToken ct)
    {
        // The sender id and text are read only when both nested properties exist. Either can end
        // up null.
        var senderId = message.TryGetProperty("sender", out var sender) &&
                       sender.TryGetProperty("id", out var senderIdProp)
            ? senderIdProp.GetString()
            : null;

        var text = message.TryGetProperty("message", out var msgContent) &&
                   msgContent.TryGetProperty("text", out var textProp)
            ? textProp.GetString()
            : null;

        if (!string.IsNullOrEmpty(senderId) && !string.IsNullOrEmpty(text))
        {
            // The preview is capped at 50 characters plus "...". An 80-character message logs its
            // first 50 characters and the ellipsis, while a 50-character one is logged whole.
            _logger.LogInformation("Processing Meta message from {SenderId}: {Preview}",
                senderId, text.Length > 50 ? text[..50] + "..." : text);
        }

        await Task.CompletedTask;
    }

    private Task ProcessMetaFeedChangeAsync(
        WebhookEvent evt, JsonElement change, string? pageId, CancellationToken ct)
    {
        // Reads the item and verb from the change's value object and logs them. Nothing else is
        // done with the change.
        if (change.TryGetProperty("value", out var value))
        {
            var item = value.TryGetProperty("item", out var itemProp) ? itemProp.GetString() : null;
            var verb = value.TryGetProperty("verb", out var verbProp) ? verbProp.GetString() : null;

            _logger.LogInformation("Meta feed change: {Item} {Verb} on page {PageId}", item, verb, pageId);
        }

        return Task.CompletedTask;
    }

    private Task<WebhookProcessResult> ProcessGoogleWebhookAsync(
        WebhookEvent evt, string payload, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // Google notifications are read as channel notifications. The resource id is copied
            // onto the event, and the result type falls back to "notification" when resourceState
            // is absent.
            var resourceState = root.TryGetProperty("resourceState", out var rs) ? rs.GetString() : null;
            var resourceId = root.TryGetProperty("resourceId", out var ri) ? ri.GetString() : null;

            _logger.LogInformation("Google webhook: {State} for resource {ResourceId}", resourceState, resourceId);

            evt.ResourceId = resourceId;
            evt.ResourceType = "channel";

            return Task.FromResult(WebhookProcessResult.Succeeded(evt.Id, resourceState ?? "notification", 1));
        }
        catch (Exception ex)
        {
            return Task.FromResult(WebhookProcessResult.Failed(ex.Message));
        }
    }

    private Task<WebhookProcessResult> ProcessLinkedInWebhookAsync(
        WebhookEvent evt, string payload, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            var eventType = "unknown";
            // A present but JSON-null eventType also ends up as "unknown".
            if (root.TryGetProperty("eventType", out var et))
            {
                eventType = et.GetString() ?? "unknown";
            }

            _logger.LogInformation("LinkedIn webhook: {EventType}", eventType);

            return Task.FromResult(WebhookProcessResult.Succeeded(evt.Id, eventType, 1));
        }
        catch (Exception ex)
        {
            return Task.FromResult(WebhookProcessResult.Failed(ex.Message));
        }
    }

    private Task<WebhookProcessResult> ProcessXWebhookAsync(
        WebhookEvent evt, string payload, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            var eventType = "unknown";
            // Only the presence of each array is checked, in this order. A payload with both
            // tweet_create_events and follow_events is classed as "tweet_create".
            if (root.TryGetProperty("tweet_create_events", out _))
            {
                eventType = "tweet_create";
            }
            else if (root.TryGetProperty("direct_message_events", out _))
            {
                eventType = "direct_message";
            }
            else if (root.TryGetProperty("follow_events", out _))
            {
                eventType = "follow";
            }

            _logger.LogInformation("Twitter webhook: {EventType}", eventType);

            return Task.FromResult(WebhookProcessResult.Succeeded(evt.Id, eventType, 1));
        }
        catch (Exception ex)
        {
            return Task.FromResult(WebhookProcessResult.Failed(ex.Message));
        }
    }

    private Task<WebhookProcessResult> ProcessTikTokWebhookAsync(
        WebhookEvent evt, string payload, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // When the property is present but null, GetString yields null and the fallback below
            // turns it into "unknown". The same holds for the Pinterest and Reddit parsers.
            var eventType = root.TryGetProperty("event", out var et) ? et.GetString() : "unknown";

            _logger.LogInformation("TikTok webhook: {EventType}", eventType);

            return Task.FromResult(WebhookProcessResult.Succeeded(evt.Id, eventType ?? "unknown", 1));
        }
        catch (Exception ex)
        {
            return Task.FromResult(WebhookProcessResult.Failed(ex.Message));
        }
    }

    private Task<WebhookProcessResult> ProcessPinterestWebhookAsync(
        WebhookEvent evt, string payload, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // Pinterest names its event in event_type. Each of these single-event parsers reports
            // a processed count of 1.
            var eventType = root.TryGetProperty("event_type", out var et) ? et.GetString() : "unknown";

            _logger.LogInformation("Pinterest webhook: {EventType}", eventType);

            return Task.FromResult(WebhookProcessResult.Succeeded(evt.Id, eventType ?? "unknown", 1));
        }
        catch (Exception ex)
        {
            return Task.FromResult(WebhookProcessResult.Failed(ex.Message));
        }
    }

    private Task<WebhookProcessResult> ProcessRedditWebhookAsync(
        WebhookEvent evt, string payload, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // Reddit's event name is read from the top-level "type" property.
            var eventType = root.TryGetProperty("type", out var et) ? et.GetString() : "unknown";

            _logger.LogInformation("Reddit webhook: {EventType}", eventType);

            return Task.FromResult(WebhookProcessResult.Succeeded(evt.Id, eventType ?? "unknown", 1));
        }
        catch (Exception ex)
        {
            return Task.FromResult(WebhookProcessResult.Failed(ex.Message));
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Only Meta, X and LinkedIn have secrets mapped. Every other platform, and any of these three
    /// without a configured secret, passes without checking a signature.
    /// </summary>
    private bool ValidateWebhookSignature(DppPlatform platform, string payload, Dictionary<string, string> headers)
    {
        var secret = platform switch
        {
            DppPlatform.FacebookPage => _configuration["Dpp:Meta:AppSecret"],
            DppPlatform.TwitterX => _configuration["Dpp:X:ConsumerSecret"],
            DppPlatform.LinkedInCompany => _configuration["Dpp:LinkedIn:ClientSecret"],
            _ => null
        };

        if (string.IsNullOrEmpty(secret))
        {
            return true; // Skip validation in development
        }

        // Each platform sends its signature in its own header. A missing or empty header fails
        // verification once a secret is configured.
        var signatureHeader = platform switch
        {
            DppPlatform.FacebookPage => headers.GetValueOrDefault("X-Hub-Signature-256"),
            DppPlatform.TwitterX => headers.GetValueOrDefault("X-Twitter-Webhooks-Signature"),
            DppPlatform.LinkedInCompany => headers.GetValueOrDefault("X-LI-Signature"),
            _ => null
        };

        if (string.IsNullOrEmpty(signatureHeader))
        {
            return false;
        }

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        // The expected value is "sha256=" followed by the lowercase hex HMAC of the raw payload.
        // The header is lowercased before comparison, so an uppercase hex digest also matches.
        var expected = "sha256=" + Convert.ToHexString(hash).ToLowerInvariant();

        // FixedTimeEquals returns false when the byte lengths differ, so a header missing the
        // "sha256=" prefix never matches.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(signatureHeader.ToLowerInvariant()),
            Encoding.UTF8.GetBytes(expected));
    }

    /// <summary>
    /// Matches the connection by platform and external account id. Guid.Empty is returned when no
    /// connection exists.
    /// </summary>
    private async Task<Guid> GetOrganizationFromPlatformIdAsync(DppPlatform platform, string platformId, CancellationToken ct)
    {
        var connection = await _context.DppPlatformConnections
            .FirstOrDefaultAsync(c => c.Platform == platform && c.ExternalAccountId == platformId, ct);
        return connection?.OrganizationId ?? Guid.Empty;
    }

    private string GetDefaultCallbackUrl(DppPlatform platform)
    {
        var baseUrl = _configuration["App:BaseUrl"] ?? "https://app.webportal.example";
        // The enum name is lowercased into the path, so FacebookPage yields
        // ".../api/dpp/webhooks/facebookpage".
        return $"{baseUrl}/api/dpp/webhooks/{platform.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// Maps platform event strings case-insensitively. Null, empty or unrecognized names become
    /// Unknown, and both "mention" and Meta's "mentions" map to PageMention.
    /// </summary>
    private static WebhookEventType ParseEventType(string? eventType)
    {
        if (string.IsNullOrEmpty(eventType))
            return WebhookEventType.Unknown;

        return eventType.ToLowerInvariant() switch
        {
            "messaging" or "direct_message" => WebhookEventType.MessageReceived,
            "feed" or "tweet_create" => WebhookEventType.PostPublished,
            "comment" => WebhookEventType.CommentReceived,
            "follow" => WebhookEventType.FollowerAdded,
            "mention" or "mentions" => WebhookEventType.PageMention,
            _ => WebhookEventType.Unknown
        };
    }

    #endregion
}
