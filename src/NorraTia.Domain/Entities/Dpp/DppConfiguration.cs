/*
 * Holds one organization's settings: the email sender identity, default image and video generation
 * providers with optional monthly quotas, and per-platform OAuth client IDs and secrets. It also
 * holds API keys for speech and email services, monthly usage counters and onboarding state.
 * Credential setters replace values, Has* checks require both ID and secret, and Clear* methods
 * null a platform's values. Usage counters roll over lazily: every increment and every quota check
 * on a limited quota first calls ResetQuotaIfNeeded. That method zeroes both counters once the
 * stored reset date has passed and moves the date to the next month start.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Organization-level DPP configuration including sender settings
/// </summary>
public class DppConfiguration : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    // Sender Information
    public string SenderName { get; private set; } = "NorraTia";
    /// <summary>
    /// Sender values start at these defaults and change only through UpdateEmailSettings.
    /// </summary>
    public string SenderEmail { get; private set; } = "hello@sender.example";
    public string? ReplyToEmail { get; private set; } = "partnerships@sender.example";

    // AI Settings
    public string DefaultImageProvider { get; private set; } = "OpenAI";
    /// <summary>
    /// Provider names are free strings with no validation here. UpdateAISettings replaces both
    /// provider names together.
    /// </summary>
    public string DefaultVideoProvider { get; private set; } = "Creatify";
    /// <summary>
    /// Null means no limit. The IsImageQuotaExceeded and IsVideoQuotaExceeded checks return false
    /// at once for a null quota.
    /// </summary>
    public int? MonthlyImageQuota { get; private set; }
    public int? MonthlyVideoQuota { get; private set; }

    // BYOK - Social Media Platform OAuth Credentials
    public string? MetaClientId { get; private set; }
    /// <summary>
    /// Properties ending in Encrypted hold the string exactly as the caller passes it. This class
    /// neither encrypts nor decrypts anything.
    /// </summary>
    public string? MetaClientSecretEncrypted { get; private set; }
    public string? MetaAppId { get; private set; }
    public string? GoogleClientId { get; private set; }
    public string? GoogleClientSecretEncrypted { get; private set; }
    public string? GoogleProjectId { get; private set; }
    public string? RedditClientId { get; private set; }
    public string? RedditClientSecretEncrypted { get; private set; }
    public string? LinkedInClientId { get; private set; }
    public string? LinkedInClientSecretEncrypted { get; private set; }
    public string? PinterestClientId { get; private set; }
    public string? PinterestClientSecretEncrypted { get; private set; }
    public string? TikTokClientId { get; private set; }
    public string? TikTokClientSecretEncrypted { get; private set; }
    public string? XClientId { get; private set; }
    public string? XClientSecretEncrypted { get; private set; }
    public string? SendGridApiKeyEncrypted { get; private set; }
    public string? CreatifyApiId { get; private set; }
    /// <summary>
    /// Unlike most credentials, this key is replaced only by a non-empty value, as
    /// UpdateCreatifyCredentials shows.
    /// </summary>
    public string? CreatifyApiKeyEncrypted { get; private set; }
    public string? AzureSpeechRegion { get; private set; }
    /// <summary>
    /// Like the key above, this is kept when UpdateAzureSpeechCredentials receives a null or empty
    /// key.
    /// </summary>
    public string? AzureSpeechApiKeyEncrypted { get; private set; }
    public string? GoogleTtsApiKeyEncrypted { get; private set; }

    // Usage tracking
    public int ImagesGeneratedThisMonth { get; private set; }
    public int VideosGeneratedThisMonth { get; private set; }
    /// <summary>
    /// Create sets this to the next month start. If it is null, for example on an object built with
    /// the parameterless constructor and never given a date, ResetQuotaIfNeeded never resets the
    /// counters.
    /// </summary>
    public DateTime? QuotaResetDate { get; private set; }

    // Onboarding & Goals
    public DateTime? OnboardingCompletedAt { get; private set; }
    public DateTime? OnboardingSkippedAt { get; private set; }
    /// <summary>
    /// Stored as given. CompleteOnboarding replaces it and ResetOnboarding clears it.
    /// </summary>
    public string? SelectedGoals { get; private set; } // JSON array of goal slugs

    public DppConfiguration() { }

    /// <summary>
    /// The first reset date is the first day of the month after creation at midnight. In December,
    /// AddMonths rolls the date to January of the next year.
    /// </summary>
    public static DppConfiguration Create(Guid organizationId)
    {
        return new DppConfiguration
        {
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow,
            QuotaResetDate = GetNextMonthStart()
        };
    }

    /// <summary>
    /// Updates the email sender configuration
    /// </summary>
    public void UpdateEmailSettings(string senderName, string senderEmail, string? replyToEmail)
    {
        // No format check is done. A null reply-to address is accepted and clears the previous
        // one.
        SenderName = senderName;
        SenderEmail = senderEmail;
        ReplyToEmail = replyToEmail;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the AI generation provider settings
    /// </summary>
    public void UpdateAISettings(
        string defaultImageProvider,
        string defaultVideoProvider,
        int? monthlyImageQuota = null,
        int? monthlyVideoQuota = null)
    {
        DefaultImageProvider = defaultImageProvider;
        DefaultVideoProvider = defaultVideoProvider;
        // Both quotas are replaced, so a call that omits them removes any existing limits.
        MonthlyImageQuota = monthlyImageQuota;
        MonthlyVideoQuota = monthlyVideoQuota;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the Meta OAuth credentials
    /// </summary>
    public void UpdateMetaCredentials(string? clientId, string? clientSecretEncrypted, string? appId = null)
    {
        // All three values are overwritten, so omitting appId clears a previously stored app ID.
        // The same applies to projectId in the Google method below.
        MetaClientId = clientId;
        MetaClientSecretEncrypted = clientSecretEncrypted;
        MetaAppId = appId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateGoogleCredentials(string? clientId, string? clientSecretEncrypted, string? projectId = null)
    {
        GoogleClientId = clientId;
        GoogleClientSecretEncrypted = clientSecretEncrypted;
        GoogleProjectId = projectId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateRedditCredentials(string? clientId, string? clientSecretEncrypted)
    {
        RedditClientId = clientId;
        RedditClientSecretEncrypted = clientSecretEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateLinkedInCredentials(string? clientId, string? clientSecretEncrypted)
    {
        LinkedInClientId = clientId;
        LinkedInClientSecretEncrypted = clientSecretEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePinterestCredentials(string? clientId, string? clientSecretEncrypted)
    {
        PinterestClientId = clientId;
        PinterestClientSecretEncrypted = clientSecretEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTikTokCredentials(string? clientId, string? clientSecretEncrypted)
    {
        TikTokClientId = clientId;
        TikTokClientSecretEncrypted = clientSecretEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateXCredentials(string? clientId, string? clientSecretEncrypted)
    {
        XClientId = clientId;
        XClientSecretEncrypted = clientSecretEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Passing null removes the stored key. UpdateGoogleTtsCredentials behaves the same way.
    /// </summary>
    public void UpdateSendGridCredentials(string? apiKeyEncrypted)
    {
        SendGridApiKeyEncrypted = apiKeyEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The API ID is always replaced, even by null. The key is replaced only by a non-empty value,
    /// so this method cannot clear a stored key.
    /// </summary>
    public void UpdateCreatifyCredentials(string? apiId, string? apiKeyEncrypted)
    {
        CreatifyApiId = apiId;
        if (!string.IsNullOrEmpty(apiKeyEncrypted)) CreatifyApiKeyEncrypted = apiKeyEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateAzureSpeechCredentials(string? region, string? apiKeyEncrypted)
    {
        AzureSpeechRegion = region;
        if (!string.IsNullOrEmpty(apiKeyEncrypted)) AzureSpeechApiKeyEncrypted = apiKeyEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateGoogleTtsCredentials(string? apiKeyEncrypted)
    {
        GoogleTtsApiKeyEncrypted = apiKeyEncrypted;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A platform counts as configured only when both the client ID and the secret are non-empty.
    /// Meta's app ID and Google's project ID are not required.
    /// </summary>
    public bool HasMetaCredentials() =>
        !string.IsNullOrEmpty(MetaClientId) && !string.IsNullOrEmpty(MetaClientSecretEncrypted);

    public bool HasGoogleCredentials() =>
        !string.IsNullOrEmpty(GoogleClientId) && !string.IsNullOrEmpty(GoogleClientSecretEncrypted);

    public bool HasRedditCredentials() =>
        !string.IsNullOrEmpty(RedditClientId) && !string.IsNullOrEmpty(RedditClientSecretEncrypted);

    public bool HasLinkedInCredentials() =>
        !string.IsNullOrEmpty(LinkedInClientId) && !string.IsNullOrEmpty(LinkedInClientSecretEncrypted);

    public bool HasPinterestCredentials() =>
        !string.IsNullOrEmpty(PinterestClientId) && !string.IsNullOrEmpty(PinterestClientSecretEncrypted);

    public bool HasTikTokCredentials() =>
        !string.IsNullOrEmpty(TikTokClientId) && !string.IsNullOrEmpty(TikTokClientSecretEncrypted);

    public bool HasXCredentials() =>
        !string.IsNullOrEmpty(XClientId) && !string.IsNullOrEmpty(XClientSecretEncrypted);

    // Platform credential clearing methods
    public void ClearMetaCredentials()
    {
        // Clearing Meta also drops the app ID, unlike UpdateMetaCredentials, which needs an
        // explicit null for that.
        MetaClientId = null;
        MetaClientSecretEncrypted = null;
        MetaAppId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearGoogleCredentials()
    {
        GoogleClientId = null;
        GoogleClientSecretEncrypted = null;
        GoogleProjectId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearRedditCredentials()
    {
        RedditClientId = null;
        RedditClientSecretEncrypted = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearLinkedInCredentials()
    {
        LinkedInClientId = null;
        LinkedInClientSecretEncrypted = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearPinterestCredentials()
    {
        PinterestClientId = null;
        PinterestClientSecretEncrypted = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearTikTokCredentials()
    {
        TikTokClientId = null;
        TikTokClientSecretEncrypted = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearXCredentials()
    {
        XClientId = null;
        XClientSecretEncrypted = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increments the image generation usage counter for monthly quota tracking
    /// </summary>
    public void IncrementImageCount(int count = 1)
    {
        // The reset runs before adding, so the first increment after the reset date counts toward
        // the new month. For example, a counter at 40 past its reset date, followed by
        // IncrementImageCount(3), ends at 3, not 43. The count is not validated.
        ResetQuotaIfNeeded();
        ImagesGeneratedThisMonth += count;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increments the video generation usage counter for monthly quota tracking
    /// </summary>
    public void IncrementVideoCount(int count = 1)
    {
        ResetQuotaIfNeeded();
        VideosGeneratedThisMonth += count;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks if monthly image generation quota has been exceeded
    /// </summary>
    public bool IsImageQuotaExceeded()
    {
        // Returning before the reset means checking an unlimited quota never rolls the counters
        // over.
        if (!MonthlyImageQuota.HasValue) return false;
        ResetQuotaIfNeeded();
        // The >= comparison means a quota of 50 reports exceeded once 50 images are counted.
        return ImagesGeneratedThisMonth >= MonthlyImageQuota.Value;
    }

    /// <summary>
    /// Checks if monthly video generation quota has been exceeded
    /// </summary>
    public bool IsVideoQuotaExceeded()
    {
        if (!MonthlyVideoQuota.HasValue) return false;
        ResetQuotaIfNeeded();
        return VideosGeneratedThisMonth >= MonthlyVideoQuota.Value;
    }

    private void ResetQuotaIfNeeded()
    {
        // A reset on either the image path or the video path zeroes both counters.
        if (QuotaResetDate.HasValue && DateTime.UtcNow >= QuotaResetDate.Value)
        {
            ImagesGeneratedThisMonth = 0;
            VideosGeneratedThisMonth = 0;
            // The next date is computed from the current time, not from the old reset date. If
            // several months pass without a call, they produce a single reset to the month after
            // now.
            QuotaResetDate = GetNextMonthStart();
        }
    }

    private static DateTime GetNextMonthStart()
    {
        var now = DateTime.UtcNow;
        // The first of the current month is built from UTC year and month values and then moved
        // one month ahead.
        return new DateTime(now.Year, now.Month, 1).AddMonths(1);
    }

    // ========================================
    // Onboarding Methods
    // ========================================

    /// <summary>
    /// Checks if onboarding has been completed or skipped
    /// </summary>
    public bool HasCompletedOnboarding()
    {
        // Either timestamp counts, so a skipped onboarding reports as done just as a completed one
        // does.
        return OnboardingCompletedAt.HasValue || OnboardingSkippedAt.HasValue;
    }

    /// <summary>
    /// Marks onboarding as completed with optional goals
    /// </summary>
    public void CompleteOnboarding(string? selectedGoals = null)
    {
        // OnboardingSkippedAt is left as it was, and goals are replaced, so omitting them stores
        // null.
        OnboardingCompletedAt = DateTime.UtcNow;
        SelectedGoals = selectedGoals;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks onboarding as skipped by the user
    /// </summary>
    public void SkipOnboarding()
    {
        // Goals and OnboardingCompletedAt are left unchanged.
        OnboardingSkippedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Resets onboarding status
    /// </summary>
    public void ResetOnboarding()
    {
        // All three onboarding values are cleared, so HasCompletedOnboarding returns false
        // afterwards.
        OnboardingCompletedAt = null;
        OnboardingSkippedAt = null;
        SelectedGoals = null;
        UpdatedAt = DateTime.UtcNow;
    }
}
