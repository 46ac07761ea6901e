/*
 * Holds a subscription for one email address behind private setters, so state changes only through
 * its methods. Create normalizes the address and issues an unsubscribe token. It then either
 * confirms the subscription at once or issues a confirmation token valid for seven days, which
 * Confirm later checks. Unsubscribe and Resubscribe toggle IsActive, UpdatePreferences and
 * LinkToUser change settings, and the Record methods bump engagement counters.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class EmailSubscription : BaseEntity
{
    public string Email { get; private set; } = string.Empty;
    public string? Name { get; private set; }
    public EmailFrequency Frequency { get; private set; } = EmailFrequency.Weekly;
    public SubscriptionSource Source { get; private set; }
    public SubscriptionCategories Categories { get; private set; }
    public bool IsConfirmed { get; private set; }
    public string? ConfirmationToken { get; private set; }
    public DateTime? ConfirmationTokenExpiresAt { get; private set; }
    public DateTime? ConfirmedAt { get; private set; }
    public bool IsActive { get; private set; } = true;
    public DateTime? UnsubscribedAt { get; private set; }
    public string? UnsubscribeReason { get; private set; }
    public string UnsubscribeToken { get; private set; } = string.Empty;
    public string? IpAddress { get; private set; }
    public string? UserAgent { get; private set; }
    public string? UtmSource { get; private set; }
    public string? UtmMedium { get; private set; }
    public string? UtmCampaign { get; private set; }
    public Guid? UserId { get; private set; }
    public DateTime? LastEmailSentAt { get; private set; }
    public int EmailsSentCount { get; private set; }
    public int EmailsOpenedCount { get; private set; }
    public int LinksClickedCount { get; private set; }

    /// <summary>
    /// The private constructor forces callers to go through Create.
    /// </summary>
    private EmailSubscription() { }

    public static EmailSubscription Create(
        string email,
        SubscriptionSource source,
        SubscriptionCategories categories = SubscriptionCategories.All,
        string? name = null,
        string? ipAddress = null,
        string? userAgent = null,
        string? utmSource = null,
        string? utmMedium = null,
        string? utmCampaign = null,
        bool requireConfirmation = false)
    {
        // Only blank input is rejected, and no address format check is made here.
        if (string.IsNullOrWhiteSpace(email))
            throw new ArgumentException("Email is required", nameof(email));

        var subscription = new EmailSubscription
        {
            Id = SequentialGuid.NewGuid(),
            Email = email.ToLowerInvariant().Trim(),
            Name = name?.Trim(),
            Source = source,
            Categories = categories,
            Frequency = EmailFrequency.Weekly,
            IsActive = true,
            IsConfirmed = !requireConfirmation,
            UnsubscribeToken = GenerateToken(),
            IpAddress = ipAddress,
            UserAgent = userAgent,
            UtmSource = utmSource,
            UtmMedium = utmMedium,
            UtmCampaign = utmCampaign,
            CreatedAt = DateTime.UtcNow
        };

        if (requireConfirmation)
        {
            subscription.ConfirmationToken = GenerateToken();
            // The token expires seven days after creation. When confirmation is not required,
            // ConfirmedAt is stamped now and no token is issued.
            subscription.ConfirmationTokenExpiresAt = DateTime.UtcNow.AddDays(7);
        }
        else
        {
            subscription.ConfirmedAt = DateTime.UtcNow;
        }

        return subscription;
    }

    public bool Confirm(string token)
    {
        // An already confirmed subscription returns true for any token, so a repeated confirmation
        // succeeds.
        if (IsConfirmed)
            return true;

        if (ConfirmationToken != token)
            return false;

        // This check comes after the token match, so a correct but expired token returns false and
        // stays stored. A null expiry never expires.
        if (ConfirmationTokenExpiresAt.HasValue && DateTime.UtcNow > ConfirmationTokenExpiresAt.Value)
            return false;

        IsConfirmed = true;
        ConfirmedAt = DateTime.UtcNow;
        // Clearing the token prevents its reuse, and later calls take the IsConfirmed shortcut
        // above.
        ConfirmationToken = null;
        ConfirmationTokenExpiresAt = null;
        UpdatedAt = DateTime.UtcNow;
        
        return true;
    }

    public void Unsubscribe(string? reason = null)
    {
        // UnsubscribeToken stays unchanged, so the same token keeps working. Resubscribe clears
        // the time and reason but does not touch IsConfirmed.
        IsActive = false;
        UnsubscribedAt = DateTime.UtcNow;
        UnsubscribeReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Resubscribe()
    {
        IsActive = true;
        UnsubscribedAt = null;
        UnsubscribeReason = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePreferences(SubscriptionCategories categories, EmailFrequency frequency)
    {
        Categories = categories;
        Frequency = frequency;
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkToUser(Guid userId)
    {
        UserId = userId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Each Record method adds one to its counter, and only this one also updates LastEmailSentAt.
    /// </summary>
    public void RecordEmailSent()
    {
        LastEmailSentAt = DateTime.UtcNow;
        EmailsSentCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordEmailOpened()
    {
        EmailsOpenedCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordLinkClicked()
    {
        LinksClickedCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    private static string GenerateToken()
    {
        // A Guid's 16 bytes encode to 24 Base64 characters ending in "==". Trimming the padding
        // and swapping / and + for _ and - leaves a 22-character URL-safe token.
        return Convert.ToBase64String(Guid.NewGuid().ToByteArray())
            .Replace("/", "_")
            .Replace("+", "-")
            .TrimEnd('=');
    }
}
