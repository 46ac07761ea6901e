/*
 * Tracks one email subscription to a public railroad page's newsletter, from a pending sign-up
 * through confirmation to unsubscribing, along with send and open counts. Create issues two
 * separate random tokens, one for confirming and one for unsubscribing. Confirm moves the status
 * to Active, Unsubscribe moves it to Unsubscribed, and the two Record methods bump the engagement
 * counters and their timestamps.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class PublicPageNewsletter : BaseEntity
{
    public Guid PublicRailroadPageId { get; set; }
    public virtual PublicRailroadPage PublicRailroadPage { get; set; } = null!;

    public Guid? UserId { get; set; }
    public virtual ApplicationUser? User { get; set; }

    public string Email { get; set; } = string.Empty;
    public string? Name { get; set; }

    public NewsletterSubscriptionStatus Status { get; set; }

    /// <summary>
    /// Preferences
    /// </summary>
    public string? Preferences { get; set; }
    public NewsletterFrequency Frequency { get; set; }
    public NewsletterTopics Topics { get; set; }

    /// <summary>
    /// Tracking
    /// </summary>
    public DateTime SubscribedAt { get; set; }
    public DateTime? UnsubscribedAt { get; set; }
    public string? ConfirmationToken { get; set; }
    public bool IsConfirmed { get; set; }
    public DateTime? ConfirmedAt { get; set; }

    /// <summary>
    /// Engagement
    /// </summary>
    public int NewslettersSent { get; set; }
    public int NewslettersOpened { get; set; }
    public DateTime? LastNewsletterSentAt { get; set; }
    public DateTime? LastNewsletterOpenedAt { get; set; }

    public string UnsubscribeToken { get; set; } = string.Empty;

    /// <summary>
    /// The email is lowercased with the invariant culture, so input that differs only by case is
    /// stored the same way; a null email throws. New subscriptions start as Pending and
    /// unconfirmed, with weekly frequency and all topics.
    /// </summary>
    public static PublicPageNewsletter Create(
        Guid publicRailroadPageId,
        string email,
        string? name = null,
        Guid? userId = null)
    {
        // Each token is a fresh GUID written as 32 hex digits without hyphens, and the two tokens
        // are generated independently.
        return new PublicPageNewsletter
        {
            PublicRailroadPageId = publicRailroadPageId,
            Email = email.ToLowerInvariant(),
            Name = name,
            UserId = userId,
            Status = NewsletterSubscriptionStatus.Pending,
            Frequency = NewsletterFrequency.Weekly,
            Topics = NewsletterTopics.All,
            SubscribedAt = DateTime.UtcNow,
            ConfirmationToken = Guid.NewGuid().ToString("N"),
            UnsubscribeToken = Guid.NewGuid().ToString("N"),
            IsConfirmed = false,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The current Status is not checked, so calling this after Unsubscribe sets the subscription
    /// back to Active.
    /// </summary>
    public void Confirm()
    {
        IsConfirmed = true;
        ConfirmedAt = DateTime.UtcNow;
        Status = NewsletterSubscriptionStatus.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// IsConfirmed and ConfirmedAt keep their values.
    /// </summary>
    public void Unsubscribe()
    {
        Status = NewsletterSubscriptionStatus.Unsubscribed;
        UnsubscribedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordNewsletterSent()
    {
        // Each call adds one and stamps the send time. Opens are counted separately in
        // RecordNewsletterOpened.
        NewslettersSent++;
        LastNewsletterSentAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordNewsletterOpened()
    {
        NewslettersOpened++;
        LastNewsletterOpenedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
