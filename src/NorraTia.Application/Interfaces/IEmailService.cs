namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for sending email notifications
/// </summary>
public interface IEmailService
{
    /// <summary>
    /// Send a simple text email
    /// </summary>
    Task SendEmailAsync(string to, string subject, string body, bool isHtml = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send an email using a template
    /// </summary>
    Task SendEmailAsync(string to, string subject, string templateName, object model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send bulk email to multiple recipients
    /// </summary>
    Task SendBulkEmailAsync(IEnumerable<string> recipients, string subject, string body, bool isHtml = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send subscription renewed notification
    /// </summary>
    Task SendSubscriptionRenewedEmailAsync(string to, string planName, DateTime nextBillingDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send subscription cancelled notification
    /// </summary>
    Task SendSubscriptionCancelledEmailAsync(string to, string planName, DateTime endDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send renewal reminder email
    /// </summary>
    Task SendRenewalReminderEmailAsync(string to, string planName, DateTime renewalDate, int daysUntilRenewal, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send Founding Member welcome email
    /// </summary>
    Task SendFoundingMemberWelcomeEmailAsync(string to, string userName, int badgeNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send regular account welcome email
    /// </summary>
    Task SendRegularWelcomeEmailAsync(string to, string userName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send payment success notification
    /// </summary>
    Task SendPaymentSuccessEmailAsync(string to, string userName, string planName, string amount, string paymentDate, string nextBillingDate, string subscriptionFeatures, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send upgrade confirmation email
    /// </summary>
    Task SendUpgradeConfirmationEmailAsync(string to, string userName, string oldPlanName, string newPlanName, string effectiveDate, string newFeatures, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send trial expired notification
    /// </summary>
    Task SendTrialExpiredEmailAsync(string to, string planName, DateTime trialEndDate, CancellationToken cancellationToken = default);

    // ==================== Trial Conversion Emails ====================

    /// <summary>
    /// Send trial converted to paid email (with payment).
    /// Called when Founding Member trial ends and payment is successful.
    /// </summary>
    Task SendTrialConvertedToPaidEmailAsync(
        string to,
        string planName,
        string billingInterval,
        DateTime nextBillingDate,
        string amount,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send trial downgraded to Free email (payment failed).
    /// Called when Founding Member trial ends but payment failed.
    /// </summary>
    Task SendTrialDowngradedToFreeEmailAsync(
        string to,
        string trialPlanName,
        string freePlanName,
        int maxItems,
        CancellationToken cancellationToken = default);

    // ==================== Market Valuation Emails ====================

    /// <summary>
    /// Send valuation summary email after nightly job completes.
    /// </summary>
    Task SendValuationSummaryEmailAsync(
        string to,
        string organizationName,
        int itemsValued,
        int itemsSkipped,
        int errors,
        decimal previousValue,
        decimal newValue,
        decimal appreciationAmount,
        decimal appreciationPercent,
        DateTime processedAt,
        CancellationToken cancellationToken = default);

    // ==================== Blog Subscription Emails ====================

    /// <summary>
    /// Send a notification about a new blog post to a subscriber.
    /// Uses the blog_subscriber_new_post template.
    /// </summary>
    Task SendBlogPostNotificationEmailAsync(
        string to,
        string postTitle,
        string postSummary,
        string postSlug,
        string authorName,
        string category,
        string unsubscribeToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send a weekly digest of recent blog posts to a subscriber.
    /// Uses the blog_subscriber_weekly_digest template.
    /// </summary>
    Task SendBlogDigestEmailAsync(
        string to,
        IEnumerable<BlogDigestItem> posts,
        string unsubscribeToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send a unified newsletter welcome email to a new blog subscriber.
    /// Provides a stable unsubscribe URL that works after account registration.
    /// </summary>
    Task SendNewsletterWelcomeEmailAsync(
        string to,
        string name,
        string unsubscribeToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send watchlist price alert email when a wishlist item price falls below threshold.
    /// </summary>
    Task SendWishlistPriceAlertEmailAsync(
        string to,
        string itemName,
        string manufacturer,
        string modelNumber,
        string scale,
        decimal estimatedPrice,
        decimal currentPrice,
        decimal savingsAmount,
        decimal savingsPercentage,
        string source,
        DateTime observedAt,
        Guid wishlistItemId,
        CancellationToken cancellationToken = default);

    // ==================== Feedback Notification Emails ====================

    /// <summary>
    /// Send bug report confirmation email to reporter.
    /// </summary>
    Task SendBugReportConfirmationEmailAsync(
        string to,
        string userName,
        string bugTitle,
        string publicId,
        string severity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send bug report status update email to reporter.
    /// </summary>
    Task SendBugReportStatusUpdateEmailAsync(
        string to,
        string userName,
        string bugTitle,
        string publicId,
        string oldStatus,
        string newStatus,
        string? adminNote,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send feature request confirmation email to requester.
    /// </summary>
    Task SendFeatureRequestConfirmationEmailAsync(
        string to,
        string userName,
        string featureTitle,
        string publicId,
        string category,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send feature request status update email to requester.
    /// </summary>
    Task SendFeatureRequestStatusUpdateEmailAsync(
        string to,
        string userName,
        string featureTitle,
        string publicId,
        string oldStatus,
        string newStatus,
        string? adminResponse,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send feature shipped email to requester and voters.
    /// </summary>
    Task SendFeatureShippedEmailAsync(
        string to,
        string userName,
        string featureTitle,
        string publicId,
        string? releaseNotes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify admins about critical bug report.
    /// </summary>
    Task SendCriticalBugAlertToAdminsAsync(
        IEnumerable<string> adminEmails,
        string bugTitle,
        string publicId,
        string severity,
        string reportedBy,
        string pageUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify admins about high-vote feature request.
    /// </summary>
    Task SendHighVoteFeatureAlertToAdminsAsync(
        IEnumerable<string> adminEmails,
        string featureTitle,
        string publicId,
        int totalVotes,
        decimal weightedScore,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify admins about NPS score alert (significant change).
    /// </summary>
    Task SendNpsScoreAlertToAdminsAsync(
        IEnumerable<string> adminEmails,
        decimal currentNpsScore,
        decimal previousNpsScore,
        int responseCount,
        string alertType,
        CancellationToken cancellationToken = default);

    // ==================== DPP Problem Alert ====================

    /// <summary>
    /// Notify admins about DPP configuration problems detected by the
    /// FieldMapping data-quality guard.
    /// </summary>
    Task SendDppConfigurationAlertToAdminsAsync(
        IEnumerable<string> adminEmails,
        IEnumerable<DppConfigurationProblemDto> problems,
        CancellationToken cancellationToken = default);

    // ==================== Weekly Digest ====================

    /// <summary>
    /// Send weekly digest email to a collector summarizing their collection activity.
    /// </summary>
    Task SendWeeklyDigestEmailAsync(
        string to,
        WeeklyDigestData digestData,
        CancellationToken cancellationToken = default);
}
