using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Creator Account with Platform Links
/// Represents an influencer who can refer users and earn commission
/// </summary>
public class CreatorAccount : BaseEntity, ITenantEntity
{
    // Multi-tenancy support
    public Guid? OrganizationId { get; set; }
    Guid ITenantEntity.OrganizationId
    {
        // Guest applications have no organisation yet, so the tenant view reports Guid.Empty
        // rather than null; assigning through this interface always stores a non-null value.
        get => OrganizationId ?? Guid.Empty;
        set => OrganizationId = value;
    }

    // ========================================
    // CREATOR IDENTITY
    // ========================================
    
    /// <summary>The platform user account (null if guest application)</summary>
    public Guid? UserId { get; private set; }
    
    /// <summary>Creator application status</summary>
    public CreatorStatus Status { get; private set; }
    
    /// <summary>Creator's display name (may differ from UserName)</summary>
    public string DisplayName { get; private set; } = string.Empty;
    
    /// <summary>Creator's email address</summary>
    public string Email { get; private set; } = string.Empty;
    
    // ========================================
    // APPLICATION INFO (for guest applications)
    // ========================================
    
    /// <summary>When the creator applied</summary>
    public DateTime AppliedAt { get; private set; }
    
    /// <summary>When the application was approved</summary>
    public DateTime? ApprovedAt { get; private set; }
    
    /// <summary>When the application was rejected</summary>
    public DateTime? RejectedAt { get; private set; }
    
    /// <summary>Reason for rejection (if applicable)</summary>
    public string? RejectionReason { get; private set; }
    
    /// <summary>Admin who approved/rejected</summary>
    public Guid? ApprovedByUserId { get; private set; }
    
    /// <summary>Admin notes about the application</summary>
    public string? ReviewNotes { get; private set; }
    
    /// <summary>Public URL slug for guest applications</summary>
    public string? PublicSlug { get; private set; }
    
    // ========================================
    // APPLICATION FORM DATA
    // ========================================
    
    /// <summary>Creator's bio/about section</summary>
    public string? Bio { get; private set; }
    
    /// <summary>Content focus/niche (e.g., "Model railways", "Tutorials")</summary>
    public string? ContentFocus { get; private set; }
    
    /// <summary>Why they want to join the program</summary>
    public string? WhyJoin { get; private set; }
    
    /// <summary>How they heard about NorraTia</summary>
    public string? HowHeardAboutUs { get; private set; }
    
    /// <summary>Primary website URL</summary>
    public string? WebsiteUrl { get; private set; }
    
    /// <summary>Estimated total audience across all platforms</summary>
    public int? EstimatedTotalAudience { get; private set; }
    
    // ========================================
    // COMMISSION SETTINGS
    // ========================================
    
    /// <summary>Commission percentage (default 30%)</summary>
    public decimal CommissionPercent { get; private set; } = 30.0m;
    
    /// <summary>Discount percentage for referred users (default 10%)</summary>
    public decimal ReferralDiscountPercent { get; private set; } = 10.0m;
    
    // ========================================
    // STRIPE CONNECT
    // ========================================
    
    /// <summary>Linked StripeConnectedAccount ID (for payouts)</summary>
    public Guid? StripeConnectedAccountId { get; private set; }
    
    /// <summary>Whether payouts are enabled</summary>
    public bool PayoutsEnabled { get; private set; }
    
    // ========================================
    // REFERRAL CODE
    // ========================================
    
    /// <summary>Unique referral code (6 chars, e.g., "AB12CD")</summary>
    public string? ReferralCode { get; private set; }
    
    /// <summary>Synced Stripe coupon ID</summary>
    public string? StripeCouponId { get; private set; }
    
    /// <summary>Synced Stripe promotion code ID</summary>
    public string? StripePromotionCodeId { get; private set; }
    
    // ========================================
    // STATISTICS (denormalized for performance)
    // ========================================
    
    /// <summary>Total number of referrals</summary>
    public int TotalReferrals { get; private set; }
    
    /// <summary>Number of active referrals (still paying)</summary>
    public int ActiveReferrals { get; private set; }
    
    /// <summary>Total earnings (cents)</summary>
    public int TotalEarningsCents { get; private set; }
    
    /// <summary>Pending earnings (cents, awaiting payout)</summary>
    public int PendingEarningsCents { get; private set; }
    
    // ========================================
    // NAVIGATION PROPERTIES
    // ========================================
    
    public virtual Organization Organization { get; private set; } = null!;
    public virtual ApplicationUser? User { get; private set; }
    public virtual StripeConnectedAccount? StripeAccount { get; private set; }
    public virtual ICollection<CreatorPlatformLink> PlatformLinks { get; private set; } = new List<CreatorPlatformLink>();
    public virtual ICollection<ReferralTracking> Referrals { get; private set; } = new List<ReferralTracking>();
    public virtual ICollection<CommissionPayout> Payouts { get; private set; } = new List<CommissionPayout>();

    /// <summary>
    /// Only EF Core materialisation uses this constructor; application code goes through Apply or
    /// ApplyPublic so the required fields and the Applied status are always set.
    /// </summary>
    private CreatorAccount() { } // Required by EF Core

    /// <summary>
    /// Create a creator account application (requires authenticated user)
    /// </summary>
    public static CreatorAccount Apply(
        Guid userId,
        Guid organizationId,
        string displayName,
        string email,
        string? bio,
        string? contentFocus,
        string? whyJoin,
        string? howHeardAboutUs,
        string? websiteUrl,
        int? estimatedTotalAudience,
        string? publicSlug = null)
    {
        // Guid.Empty is rejected here so an authenticated application always carries both a real
        // user and a real organisation, unlike ApplyPublic.
        if (userId == Guid.Empty)
            throw new ArgumentException("User ID is required", nameof(userId));
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("Display name is required", nameof(displayName));
        if (string.IsNullOrWhiteSpace(email))
            throw new ArgumentException("Email is required", nameof(email));

        // Validate and normalize slug if provided
        var normalizedSlug = NormalizeSlug(publicSlug);
        // The slug is optional here: NormalizeSlug returns null for blank input or input with no
        // letters or digits, and a null slug skips validation entirely.
        if (normalizedSlug != null)
        {
            ValidateSlug(normalizedSlug);
        }

        var creator = new CreatorAccount
        {
            UserId = userId,
            OrganizationId = organizationId,
            DisplayName = displayName.Trim(),
            Email = email.Trim().ToLowerInvariant(),
            Bio = bio?.Trim(),
            ContentFocus = contentFocus?.Trim(),
            WhyJoin = whyJoin?.Trim(),
            HowHeardAboutUs = howHeardAboutUs?.Trim(),
            WebsiteUrl = websiteUrl?.Trim(),
            EstimatedTotalAudience = estimatedTotalAudience,
            PublicSlug = normalizedSlug,
            Status = CreatorStatus.Applied,
            AppliedAt = DateTime.UtcNow,
            CommissionPercent = 30.0m, // Default 30%
            ReferralDiscountPercent = 10.0m, // Default 10%
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // The submitted event carries the entity itself, so handlers see any changes made to it
        // before dispatch.
        creator.AddDomainEvent(new CreatorApplicationSubmittedEvent(creator));
        return creator;
    }

    /// <summary>
    /// Create a public (guest) creator account application without authentication.
    /// These applications may be claimed later by a logged-in user.
    /// </summary>
    public static CreatorAccount ApplyPublic(
        string displayName,
        string email,
        string publicSlug,
        string? bio,
        string? contentFocus,
        string? whyJoin,
        string? howHeardAboutUs,
        string? websiteUrl,
        int? estimatedTotalAudience)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("Display name is required", nameof(displayName));
        if (string.IsNullOrWhiteSpace(email))
            throw new ArgumentException("Email is required", nameof(email));
        // A guest has no user or organisation to identify the application, so the slug is
        // mandatory here.
        if (string.IsNullOrWhiteSpace(publicSlug))
            throw new ArgumentException("Public slug is required for public applications", nameof(publicSlug));

        // Validate and normalize the slug
        var normalizedSlug = NormalizeSlug(publicSlug);
        // Input such as "!!!" passes the whitespace check but normalises to null, so it is
        // rejected here before validation.
        if (normalizedSlug == null)
            throw new ArgumentException("Public slug must contain letters or digits", nameof(publicSlug));
        ValidateSlug(normalizedSlug);

        var creator = new CreatorAccount
        {
            UserId = null, // Guest application - no user linked yet
            OrganizationId = null, // Will be set when user claims the application
            DisplayName = displayName.Trim(),
            Email = email.Trim().ToLowerInvariant(),
            Bio = bio?.Trim(),
            ContentFocus = contentFocus?.Trim(),
            WhyJoin = whyJoin?.Trim(),
            HowHeardAboutUs = howHeardAboutUs?.Trim(),
            WebsiteUrl = websiteUrl?.Trim(),
            EstimatedTotalAudience = estimatedTotalAudience,
            PublicSlug = normalizedSlug,
            Status = CreatorStatus.Applied,
            AppliedAt = DateTime.UtcNow,
            CommissionPercent = 30.0m,
            ReferralDiscountPercent = 10.0m,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        creator.AddDomainEvent(new CreatorApplicationSubmittedEvent(creator));
        return creator;
    }

    /// <summary>
    /// Link a guest application to an authenticated user account
    /// </summary>
    public void LinkToUser(Guid userId, Guid organizationId)
    {
        // A linked application is never relinked; the check comes before the argument checks, so
        // an already-linked account throws InvalidOperationException even for empty ids.
        if (UserId.HasValue)
            throw new InvalidOperationException("Application is already linked to a user");
        if (userId == Guid.Empty)
            throw new ArgumentException("User ID is required", nameof(userId));
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        UserId = userId;
        OrganizationId = organizationId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the public slug for the application
    /// </summary>
    public void UpdatePublicSlug(string? publicSlug)
    {
        // Passing null, whitespace or an all-symbol string clears the slug rather than throwing.
        var normalizedSlug = NormalizeSlug(publicSlug);
        if (normalizedSlug != null)
        {
            ValidateSlug(normalizedSlug);
        }
        PublicSlug = normalizedSlug;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Normalize a slug (lowercase, trim, replace spaces with hyphens)
    /// </summary>
    public static string? NormalizeSlug(string? slug)
    {
        // Order matters: spaces and underscores become hyphens before other non-alphanumerics are
        // dropped, so "My_Cool Trains!" becomes "my-cool-trains".
        if (string.IsNullOrWhiteSpace(slug))
            return null;

        // Lowercase, trim, replace spaces with hyphens, remove invalid chars
        var normalized = slug.Trim().ToLowerInvariant()
            .Replace(" ", "-")
            .Replace("_", "-")
            .Where(c => char.IsLetterOrDigit(c) || c == '-')
            .ToArray();

        // Dropping characters can leave hyphen runs, e.g. "a - b" gives "a---b", collapsed below
        // to "a-b".
        var result = new string(normalized);
        
        // Remove consecutive hyphens
        while (result.Contains("--"))
        {
            result = result.Replace("--", "-");
        }
        
        // Trim leading/trailing hyphens
        result = result.Trim('-');
        
        // Callers must treat null as "no slug"; "--" or "@@" normalise to an empty string and come
        // back as null.
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>
    /// Validate that a slug is valid (3-50 chars, alphanumeric + hyphens, not reserved)
    /// </summary>
    public static void ValidateSlug(string slug)
    {
        // Length is checked on the normalised slug, so "  ab  " fails even though the raw input is
        // longer.
        if (slug.Length < 3)
            throw new ArgumentException("Public slug must be at least 3 characters", nameof(slug));
        if (slug.Length > 50)
            throw new ArgumentException("Public slug cannot exceed 50 characters", nameof(slug));
        
        // The match ignores case, though normalised slugs are already lowercase; only exact
        // whole-slug matches are blocked, so "admin-1" is allowed.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "admin", "api", "app", "auth", "login", "logout", "register", "signup",
            "creator", "creators", "user", "users", "profile", "profiles", "settings",
            "dashboard", "help", "support", "contact", "about", "terms", "privacy",
            "blog", "news", "store", "shop", "marketplace", "norratia", "pelvavan",
            "official", "team", "staff", "mod", "moderator"
        };
        
        if (reserved.Contains(slug))
            throw new ArgumentException($"The slug '{slug}' is reserved and cannot be used", nameof(slug));
    }

    /// <summary>
    /// Check if this application is linked to a user
    /// </summary>
    public bool IsLinkedToUser => UserId.HasValue;

    // ========================================
    // PLATFORM LINK MANAGEMENT
    // ========================================
    
    /// <summary>
    /// Add a social media platform link
    /// </summary>
    public CreatorPlatformLink AddPlatformLink(
        SocialPlatform platform,
        string platformUrl,
        string? handle,
        int? followerCount,
        int? subscriberCount,
        int? averageViews,
        string? postFrequency)
    {
        // Id is the creator's own id, so this must run on a persisted or id-assigned entity;
        // Create rejects Guid.Empty.
        var link = CreatorPlatformLink.Create(
            Id,
            platform,
            platformUrl,
            handle,
            followerCount,
            subscriberCount,
            averageViews,
            postFrequency);
        
        // The same platform may be added more than once; no duplicate check is made.
        PlatformLinks.Add(link);
        UpdatedAt = DateTime.UtcNow;
        return link;
    }

    // ========================================
    // APPLICATION LIFECYCLE
    // ========================================
    
    /// <summary>
    /// Move application to under review status
    /// </summary>
    public void MarkUnderReview()
    {
        // Only Applied may move to UnderReview; calling twice throws.
        if (Status != CreatorStatus.Applied)
            throw new InvalidOperationException("Can only mark applied applications as under review");
        
        Status = CreatorStatus.UnderReview;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Approve the creator application
    /// </summary>
    public void Approve(Guid approvedByUserId, string referralCode, string? reviewNotes = null)
    {
        // Applied can be approved directly without passing through UnderReview.
        if (Status != CreatorStatus.Applied && Status != CreatorStatus.UnderReview)
            throw new InvalidOperationException("Can only approve pending applications");
        
        if (string.IsNullOrWhiteSpace(referralCode))
            throw new ArgumentException("Referral code is required", nameof(referralCode));

        Status = CreatorStatus.Approved;
        ApprovedAt = DateTime.UtcNow;
        ApprovedByUserId = approvedByUserId;
        // The code is uppercased and trimmed, e.g. " ab12cd" becomes "AB12CD"; uniqueness is not
        // checked here.
        ReferralCode = referralCode.ToUpperInvariant().Trim();
        ReviewNotes = reviewNotes;
        UpdatedAt = DateTime.UtcNow;
        
        AddDomainEvent(new CreatorApplicationApprovedEvent(this));
    }
    
    /// <summary>
    /// Reject the creator application
    /// </summary>
    public void Reject(Guid rejectedByUserId, string reason, string? reviewNotes = null)
    {
        if (Status != CreatorStatus.Applied && Status != CreatorStatus.UnderReview)
            throw new InvalidOperationException("Can only reject pending applications");
        
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Rejection reason is required", nameof(reason));

        Status = CreatorStatus.Rejected;
        RejectedAt = DateTime.UtcNow;
        // ApprovedByUserId also records the rejecting admin; RejectedAt versus ApprovedAt tells
        // which action it was.
        ApprovedByUserId = rejectedByUserId; // Reuse for rejected by
        RejectionReason = reason.Trim();
        ReviewNotes = reviewNotes;
        UpdatedAt = DateTime.UtcNow;
        
        AddDomainEvent(new CreatorApplicationRejectedEvent(this));
    }
    
    /// <summary>
    /// Suspend an approved creator account
    /// </summary>
    public void Suspend(string reason)
    {
        if (Status != CreatorStatus.Approved)
            throw new InvalidOperationException("Can only suspend approved creators");
        
        Status = CreatorStatus.Suspended;
        // Suspension reuses RejectionReason, and Reactivate clears it, so a prior rejection reason
        // cannot coexist with a suspension.
        RejectionReason = reason;
        UpdatedAt = DateTime.UtcNow;
        
        AddDomainEvent(new CreatorAccountSuspendedEvent(this));
    }
    
    /// <summary>
    /// Reactivate a suspended creator account
    /// </summary>
    public void Reactivate()
    {
        if (Status != CreatorStatus.Suspended)
            throw new InvalidOperationException("Can only reactivate suspended creators");
        
        // Reactivation raises no domain event, unlike suspend, approve and reject.
        Status = CreatorStatus.Approved;
        RejectionReason = null;
        UpdatedAt = DateTime.UtcNow;
    }

    // ========================================
    // STRIPE INTEGRATION
    // ========================================
    
    /// <summary>
    /// Link to Stripe coupon and promotion code
    /// </summary>
    public void LinkStripeCodes(string couponId, string? promotionCodeId)
    {
        if (string.IsNullOrWhiteSpace(couponId))
            throw new ArgumentException("Coupon ID is required", nameof(couponId));
        
        StripeCouponId = couponId;
        StripePromotionCodeId = promotionCodeId;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Link to Stripe Connect account
    /// </summary>
    public void LinkStripeAccount(Guid stripeConnectedAccountId)
    {
        // Relinking replaces the account id but leaves PayoutsEnabled as it was.
        StripeConnectedAccountId = stripeConnectedAccountId;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Enable payouts (after Stripe Connect setup complete)
    /// </summary>
    public void EnablePayouts()
    {
        if (!StripeConnectedAccountId.HasValue)
            throw new InvalidOperationException("Must link Stripe account before enabling payouts");
        
        PayoutsEnabled = true;
        UpdatedAt = DateTime.UtcNow;
    }

    // ========================================
    // COMMISSION SETTINGS
    // ========================================
    
    /// <summary>
    /// Update commission rates (admin only)
    /// </summary>
    public void UpdateCommissionRate(decimal commissionPercent, decimal referralDiscountPercent)
    {
        // Bounds are inclusive, so 0 and 100 are both accepted.
        if (commissionPercent < 0 || commissionPercent > 100)
            throw new ArgumentException("Commission percent must be between 0 and 100", nameof(commissionPercent));
        if (referralDiscountPercent < 0 || referralDiscountPercent > 100)
            throw new ArgumentException("Referral discount percent must be between 0 and 100", nameof(referralDiscountPercent));
        
        CommissionPercent = commissionPercent;
        ReferralDiscountPercent = referralDiscountPercent;
        UpdatedAt = DateTime.UtcNow;
    }

    // ========================================
    // STATISTICS UPDATES
    // ========================================
    
    /// <summary>
    /// Record a new referral
    /// </summary>
    public void RecordReferral()
    {
        // Referrals are counted regardless of status; nothing stops recording on a suspended or
        // rejected creator.
        TotalReferrals++;
        ActiveReferrals++;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Record referral churn (user cancelled)
    /// </summary>
    public void RecordChurn()
    {
        // Churn floors at zero rather than throwing, so extra churn events are silently absorbed.
        if (ActiveReferrals > 0)
            ActiveReferrals--;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Record commission earned
    /// </summary>
    public void RecordCommissionEarned(int amountCents)
    {
        if (amountCents <= 0)
            throw new ArgumentException("Amount must be positive", nameof(amountCents));
        
        // Earnings first accrue as pending and only move into TotalEarningsCents when paid, so
        // TotalEarningsCents is paid-out money, not all earned money.
        PendingEarningsCents += amountCents;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Record commission paid out
    /// </summary>
    public void RecordCommissionPaid(int amountCents)
    {
        if (amountCents <= 0)
            throw new ArgumentException("Amount must be positive", nameof(amountCents));
        
        // Paying exactly the pending balance is allowed and leaves it at zero; e.g. pending 5000,
        // pay 3000 leaves 2000 pending and adds 3000 to the total.
        if (amountCents > PendingEarningsCents)
            throw new InvalidOperationException("Cannot pay more than pending earnings");
        
        PendingEarningsCents -= amountCents;
        TotalEarningsCents += amountCents;
        UpdatedAt = DateTime.UtcNow;
    }

    // ========================================
    // COMPUTED PROPERTIES
    // ========================================
    
    /// <summary>Check if creator can receive payouts</summary>
    public bool CanReceivePayouts()
    {
        // All four must hold; a suspended creator keeps PayoutsEnabled but cannot receive payouts
        // until reactivated.
        return Status == CreatorStatus.Approved 
            && PayoutsEnabled 
            && StripeConnectedAccountId.HasValue 
            && !IsDeleted;
    }
    
    /// <summary>Check if creator is active</summary>
    public bool IsActive()
    {
        return Status == CreatorStatus.Approved && !IsDeleted;
    }
}

/// <summary>
/// Creator account application submitted
/// </summary>
public class CreatorApplicationSubmittedEvent : IDomainEvent
{
    public CreatorAccount Creator { get; }
    public DateTime OccurredAt { get; }
    
    public CreatorApplicationSubmittedEvent(CreatorAccount creator)
    {
        Creator = creator;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Creator account approved
/// </summary>
public class CreatorApplicationApprovedEvent : IDomainEvent
{
    public CreatorAccount Creator { get; }
    public DateTime OccurredAt { get; }
    
    public CreatorApplicationApprovedEvent(CreatorAccount creator)
    {
        Creator = creator;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Creator account rejected
/// </summary>
public class CreatorApplicationRejectedEvent : IDomainEvent
{
    public CreatorAccount Creator { get; }
    public DateTime OccurredAt { get; }
    
    public CreatorApplicationRejectedEvent(CreatorAccount creator)
    {
        Creator = creator;
        OccurredAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Creator account suspended
/// </summary>
public class CreatorAccountSuspendedEvent : IDomainEvent
{
    public CreatorAccount Creator { get; }
    public DateTime OccurredAt { get; }
    
    public CreatorAccountSuspendedEvent(CreatorAccount creator)
    {
        Creator = creator;
        OccurredAt = DateTime.UtcNow;
    }
}
