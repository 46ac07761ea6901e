/*
 * An Entity Framework Core context that puts the ASP.NET Core Identity tables, with Guid-keyed
 * users and roles, in the same model as a large set of application entity sets, and exposes them
 * through IApplicationDbContext. The constructor takes the typed options and an optional domain
 * event service, and substitutes a NullDomainEventService instance when none is supplied.
 * OnConfiguring layers warning handling onto the supplied options so that the
 * pending-model-changes warning is suppressed. Tenant and user identifiers sit in private nullable
 * fields and are read through CurrentTenantId and CurrentUserId. An AsyncLocal counter keeps a
 * separate value for each asynchronous flow. The class is declared partial.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Entities;
using System.Threading;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;

namespace NorraTia.Infrastructure.Data;

public partial class TenantDbContext : IdentityDbContext<ApplicationUser, IdentityRole<Guid>, Guid>, IApplicationDbContext
{
    /// <summary>
    /// Starts as null on each new context instance because the constructor does not assign it.
    /// CurrentTenantId hands it out unchanged, so callers see null rather than Guid.Empty until a
    /// value is stored.
    /// </summary>
    private Guid? _tenantId;
    /// <summary>
    /// Same lifecycle as the tenant field: null on construction and returned unchanged by
    /// CurrentUserId.
    /// </summary>
    private Guid? _userId;
    /// <summary>
    /// Readonly and assigned exactly once in the constructor from an expression that cannot be
    /// null, so code inside the class can use it without a null check.
    /// </summary>
    private readonly NorraTia.Application.Services.IDomainEventService _domainEventService;

    /// <summary>
    /// The options are typed to TenantDbContext, so options built for a different context type are
    /// rejected at compile time. The event service defaults to null so the context can also be
    /// created from options alone, for example with a direct new TenantDbContext(options).
    /// </summary>
    public TenantDbContext(
        DbContextOptions<TenantDbContext> options,
        NorraTia.Application.Services.IDomainEventService? domainEventService = null
    )
        : base(options)
    {
        // The null-coalescing fallback creates a separate NullDomainEventService for each context
        // instance that is built without an injected service.
        _domainEventService = domainEventService ?? new NullDomainEventService();
    }

    /// <summary>
    /// EF Core calls this while it initializes the context, passing a builder that already holds
    /// the constructor's options. Anything set here therefore applies to every instance, however
    /// its options were produced.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);

        // Ignore PendingModelChangesWarning; all other warnings are logged
        optionsBuilder.ConfigureWarnings(warnings =>
        {
            // EF Core raises PendingModelChangesWarning when the current model differs from the
            // latest migration snapshot, and it can treat this warning as an error when migrations
            // are applied. Ignoring the warning means it is neither thrown nor logged.
            warnings.Ignore(RelationalEventId.PendingModelChangesWarning);
            // The default covers only events that have no explicit setting, so the Ignore above
            // still takes precedence for its own event.
            warnings.Default(WarningBehavior.Log);
        });
    }

    /// <summary>
    /// AsyncLocal keeps a separate int for each asynchronous control flow. It reads 0 in a flow
    /// that never set it. A value set before an await is still seen after the await and by tasks
    /// started later from that flow. Changes made inside a called async method do not flow back to
    /// the caller. Because it is an instance field, each context instance also has its own counter.
    /// </summary>
    private readonly AsyncLocal<int> _systemContentScopeDepth = new AsyncLocal<int>();

    /// <summary>
    /// Read-only views of the private identifiers. With no setter here, the values can change only
    /// through code inside the class itself.
    /// </summary>
    public Guid? CurrentTenantId => _tenantId;
    public Guid? CurrentUserId => _userId;

    // Organizations
    public DbSet<Organization> Organizations { get; set; }
    public DbSet<OrganizationMembership> OrganizationMemberships { get; set; }

    // Identity Audit
    public DbSet<UserSession> UserSessions { get; set; }
    /// <summary>
    /// Sets that have a public setter are assigned by the DbContext base constructor, so they are
    /// non-null once the context exists even though nothing in this class initializes them.
    /// </summary>
    public DbSet<RollingStock> RollingStocks { get; set; }
    public DbSet<ThrottleSession> ThrottleSessions { get; set; }
    /// <summary>
    /// Fully qualified because NorraTia.Domain.Entities.RailCommand is not among the using
    /// directives. The other namespace-qualified sets further down are written this way for the
    /// same reason.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.BrakeTestResult> BrakeTestResults { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.YardBadOrder> YardBadOrders { get; set; }
    public DbSet<RollingStockVisionFinding> RollingStockVisionFindings { get; set; }
    public DbSet<OwnershipHistory> OwnershipHistories { get; set; }
    public DbSet<TransferRequest> TransferRequests { get; set; }
    public DbSet<RollingStockCategory> RollingStockCategories { get; set; }
    public DbSet<RollingStockSubType> RollingStockSubTypes { get; set; }
    public DbSet<DuplicateGroup> DuplicateGroups { get; set; }
    public DbSet<Photo> Photos { get; set; }
    public DbSet<Location> Locations { get; set; }
    public DbSet<Layout> Layouts { get; set; }
    public DbSet<MaintenanceRecord> MaintenanceRecords { get; set; }
    public DbSet<MaintenancePart> MaintenanceParts { get; set; }
    public DbSet<MaintenanceDocument> MaintenanceDocuments { get; set; }

    // Bad Order Tracking
    public DbSet<BadOrder> BadOrders { get; set; }

    // Restoration System
    public DbSet<NorraTia.Domain.Entities.Maintenance.RestorationProject> RestorationProjects { get; set; }
    public DbSet<NorraTia.Domain.Entities.Maintenance.RestorationPhoto> RestorationPhotos { get; set; }
    public DbSet<NorraTia.Domain.Entities.Maintenance.InspectionSchedule> InspectionSchedules { get; set; }
    public DbSet<NorraTia.Domain.Entities.Maintenance.VolunteerMaintenanceAssignment> VolunteerMaintenanceAssignments { get; set; }

    // Document Tracking
    public DbSet<Document> Documents { get; set; }

    // History Tracking
    public DbSet<LocationHistory> LocationHistories { get; set; }
    public DbSet<ValuationHistory> ValuationHistories { get; set; }
    public DbSet<Valuation> Valuations { get; set; }
    public DbSet<AssetTemplate> AssetTemplates { get; set; }
    public DbSet<UserDashboardLayout> UserDashboardLayouts { get; set; }

    // Commercial SaaS Foundation
    public DbSet<SubscriptionPlan> SubscriptionPlans { get; set; }
    public DbSet<OrganizationSubscription> OrganizationSubscriptions { get; set; }
    public DbSet<SubscriptionChangeHistory> SubscriptionChangeHistories { get; set; }
    public DbSet<FoundingMember> FoundingMembers { get; set; }
    public DbSet<FoundingMemberSlot> FoundingMemberSlots { get; set; }
    public DbSet<BillingTransaction> BillingTransactions { get; set; }
    public DbSet<OrganizationInvitation> OrganizationInvitations { get; set; }
    public DbSet<MuseumClaim> MuseumClaims { get; set; }
    public DbSet<AdminInvitation> AdminInvitations { get; set; }
    public DbSet<StripeConnectedAccount> StripeConnectedAccounts { get; set; }
    public DbSet<GiftSubscription> GiftSubscriptions { get; set; }
    public DbSet<PromotionalCode> PromotionalCodes { get; set; }
    public DbSet<PromotionalCodeUsage> PromotionalCodeUsages { get; set; }

    // Subscription & Usage Tracking & Reliability Telemetry
    public DbSet<TrackedOperation> TrackedOperations { get; set; }
    public DbSet<UsageEvent> UsageEvents { get; set; }
    public DbSet<DailyUsageSnapshot> DailyUsageSnapshots { get; set; }

    // Creator Attribution & Affiliate Onboarding
    public DbSet<CreatorAccount> CreatorAccounts { get; set; }
    public DbSet<CreatorPlatformLink> CreatorPlatformLinks { get; set; }
    /// <summary>
    /// This property reuses the singular entity name, as do TelegraphOperatorProgress,
    /// MasterProductCatalog and RollingStockHealth. By EF Core's default convention the table is
    /// named after the DbSet property, so these tables take exactly that name unless the model
    /// configuration sets a different one.
    /// </summary>
    public DbSet<ReferralTracking> ReferralTracking { get; set; }
    public DbSet<CommissionPayout> CommissionPayouts { get; set; }
    public DbSet<SystemSetting> SystemSettings { get; set; }
    public DbSet<StripeKeyRotationAudit> StripeKeyRotationAudits { get; set; }

    // Reference & Lookups
    public DbSet<RailroadHistoricalEvent> RailroadHistoricalEvents { get; set; }
    public DbSet<JobExecutionLog> JobExecutionLogs { get; set; }
    public DbSet<SystemMessage> SystemMessages { get; set; }

    // Marketplace Platform
    public DbSet<MarketplaceListing> MarketplaceListings { get; set; }
    public DbSet<MarketplaceOffer> MarketplaceOffers { get; set; }
    public DbSet<MarketplacePurchase> MarketplacePurchases { get; set; }
    public DbSet<MarketplaceNotification> MarketplaceNotifications { get; set; }
    public DbSet<AuctionBid> AuctionBids { get; set; }
    public DbSet<SavedSearch> SavedSearches { get; set; }
    public DbSet<Wishlist> Wishlists { get; set; }
    public DbSet<WishlistItem> WishlistItems { get; set; }
    public DbSet<WishlistItemPrice> WishlistItemPrices { get; set; }
    public DbSet<LookupType> LookupTypes { get; set; }
    public DbSet<QrCode> QrCodes { get; set; }
    public DbSet<LookupValue> LookupValues { get; set; }
    /// <summary>
    /// These lookup sets are expression-bodied and have no setter, so the base constructor does not
    /// assign them; each access calls Set&lt;T&gt;() instead. EF Core still includes the entity
    /// types in the model because it discovers any public DbSet property that has a getter.
    /// </summary>
    public DbSet<Manufacturer> Manufacturers => Set<Manufacturer>();
    public DbSet<Railroad> Railroads => Set<Railroad>();
    public DbSet<Scale> Scales => Set<Scale>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Condition> Conditions => Set<Condition>();
    public DbSet<Era> Eras => Set<Era>();
    public DbSet<DCCDecoder> DCCDecoders => Set<DCCDecoder>();
    public DbSet<DecoderConfiguration> DecoderConfigurations => Set<DecoderConfiguration>();

    // Analytics & Performance Monitoring
    public DbSet<PageAnalytics> PageAnalytics { get; set; }
    public DbSet<RequestMetrics> RequestMetrics { get; set; }
    public DbSet<QrScan> QrScans { get; set; }

    // Azure AI Vision & OCR
    public DbSet<VisionPrompt> VisionPrompts { get; set; }
    public DbSet<VisionAnalysisLog> VisionAnalysisLogs { get; set; }
    public DbSet<VisionBatch> VisionBatches { get; set; }

    // Email Marketing Campaigns
    public DbSet<EmailCampaign> EmailCampaigns { get; set; }
    public DbSet<EmailCampaignVariant> EmailCampaignVariants { get; set; }
    public DbSet<EmailRecipient> EmailRecipients { get; set; }
    public DbSet<EmailClick> EmailClicks { get; set; }
    public DbSet<EmailSuppression> EmailSuppressions { get; set; }
    public DbSet<EmailAuditLog> EmailAuditLogs { get; set; }

    // Batch Catalog Processing & Telegram Operator Notifications
    public DbSet<BatchCatalogJob> BatchCatalogJobs { get; set; }
    public DbSet<BatchCatalogItem> BatchCatalogItems { get; set; }
    public DbSet<TelegramAccountLink> TelegramAccountLinks { get; set; }
    public DbSet<TelegramLinkCode> TelegramLinkCodes { get; set; }
    public DbSet<ChatPlatformLink> ChatPlatformLinks { get; set; }
    public DbSet<ChatPlatformLinkCode> ChatPlatformLinkCodes { get; set; }

    // Digital Museum Exhibits & Historical Archives
    public DbSet<Exhibit> Exhibits { get; set; }
    public DbSet<Archive> Archives { get; set; }
    public DbSet<Event> Events { get; set; }
    public DbSet<MuseumEvent> MuseumEvents { get; set; }
    public DbSet<MuseumScrapingAudit> MuseumScrapingAudits { get; set; }

    // Dynamic Prompt Management & A/B Testing
    public DbSet<PromptTemplate> PromptTemplates { get; set; }
    public DbSet<PromptVersion> PromptVersions { get; set; }
    public DbSet<PromptExperiment> PromptExperiments { get; set; }
    public DbSet<ExperimentMetric> ExperimentMetrics { get; set; }
    public DbSet<PromptTest> PromptTests { get; set; }

    // Acquire & Lending Platform
    public DbSet<EquipmentLoan> EquipmentLoans { get; set; }
    public DbSet<LoanPolicy> LoanPolicies { get; set; }
    public DbSet<Loan> Loans { get; set; }
    public DbSet<LoanPurchase> LoanPurchases { get; set; }
    public DbSet<LoanFee> LoanFees { get; set; }
    public DbSet<LoanWaitlist> LoanWaitlists { get; set; }

    // Club Member Search & Visibility Settings
    public DbSet<ClubMemberSearchSettings> ClubMemberSearchSettings { get; set; }

    // Public API Access Settings
    public DbSet<ApiKey> ApiKeys { get; set; }

    // Desktop Service Registration
    public DbSet<DesktopServiceRegistration> DesktopServiceRegistrations { get; set; }

    // Public Railroad Pages
    public DbSet<PublicRailroadPage> PublicRailroadPages { get; set; }
    public DbSet<PublicPagePrivacySettings> PublicPagePrivacySettings { get; set; }
    public DbSet<PublicPageSection> PublicPageSections { get; set; }
    public DbSet<PublicPagePhoto> PublicPagePhotos { get; set; }
    public DbSet<PublicPageFollower> PublicPageFollowers { get; set; }
    public DbSet<PublicPageComment> PublicPageComments { get; set; }
    public DbSet<PublicPageAnalytic> PublicPageAnalytics { get; set; }
    public DbSet<PublicPageBlogPost> PublicPageBlogPosts { get; set; }
    public DbSet<PublicPageVideo> PublicPageVideos { get; set; }
    public DbSet<PublicPageEvent> PublicPageEvents { get; set; }
    public DbSet<PublicPageEventRsvp> PublicPageEventRsvps { get; set; }
    public DbSet<PublicPageNewsletter> PublicPageNewsletters { get; set; }
    public DbSet<PublicPageVirtualTour> PublicPageVirtualTours { get; set; }

    // Marketing Website & Email List
    public DbSet<PlatformBlogPost> PlatformBlogPosts { get; set; }
    public DbSet<EmailSubscription> EmailSubscriptions { get; set; }

    // User Profiles & Privacy
    public DbSet<UserProfile> UserProfiles { get; set; }
    public DbSet<UserTheme> UserThemes { get; set; }

    // Moderation - Block, Report, Content Review
    public DbSet<UserBlock> UserBlocks { get; set; }
    public DbSet<UserReport> UserReports { get; set; }
    public DbSet<Comment> Comments { get; set; }
    public DbSet<Like> Likes { get; set; }

    // Model Railroad Social Wire - Platform Features
    public DbSet<Wire> Wires { get; set; }
    public DbSet<Signal> Signals { get; set; }
    public DbSet<PlatformTalk> PlatformTalks { get; set; }
    public DbSet<Route> Routes { get; set; }
    public DbSet<Bookmark> Bookmarks { get; set; }
    public DbSet<Connection> Connections { get; set; }
    public DbSet<Line> Lines { get; set; }
    public DbSet<LineMembership> LineMemberships { get; set; }
    public DbSet<LineStatistics> LineStatistics { get; set; }
    public DbSet<WireLine> WireLines { get; set; }
    /// <summary>
    /// Like the sets above, this one joins the model through property discovery. Its table name
    /// also follows the property name by convention.
    /// </summary>
    public DbSet<TelegraphOperatorProgress> TelegraphOperatorProgress { get; set; }

    // Wire Notifications
    public DbSet<Notification> Notifications { get; set; }
    public DbSet<NotificationPreferences> NotificationPreferences { get; set; }

    // Safety & Moderation System


    public DbSet<ContentReport> ContentReports { get; set; }
    public DbSet<ModerationLog> ModerationLogs { get; set; }
    public DbSet<UserBan> UserBans { get; set; }
    public DbSet<PlayerReport> PlayerReports { get; set; }
    public DbSet<AutoModerationSettings> AutoModerationSettings { get; set; }
    public DbSet<BlockedDomain> BlockedDomains { get; set; }
    public DbSet<WhitelistedDomain> WhitelistedDomains { get; set; }

    // Enhanced Moderation & Suspension
    public DbSet<NorraTia.Domain.Entities.Moderation.UserSuspension> UserSuspensions { get; set; }
    public DbSet<NorraTia.Domain.Entities.Moderation.ModerationAppeal> ModerationAppeals { get; set; }
    public DbSet<NorraTia.Domain.Entities.Moderation.PlayerReputation> PlayerReputations { get; set; }
    public DbSet<NorraTia.Domain.Entities.Moderation.ChatLog> ChatLogs { get; set; }
    public DbSet<NorraTia.Domain.Entities.Moderation.AutoModerationRule> AutoModerationRules { get; set; }

    // Login Audit - Track every login attempt (success/fail)
    public DbSet<LoginAudit> LoginAudits { get; set; }

    // Security Dashboard & Audit Trail
    public DbSet<UserActivityLog> UserActivityLogs { get; set; }
    public DbSet<SecurityEvent> SecurityEvents { get; set; }
    public DbSet<SecuritySettings> SecuritySettings { get; set; }
    public DbSet<AdminNote> AdminNotes { get; set; }
    public DbSet<AdminAuditLog> AdminAuditLogs { get; set; }
    public DbSet<UserFeatureOverride> UserFeatureOverrides { get; set; }
    public DbSet<ErrorLog> ErrorLogs { get; set; }
    public DbSet<NotFoundEvent> NotFoundEvents { get; set; }

    // Version Control & Backup System
    public DbSet<FeatureFlag> FeatureFlags { get; set; }

    // Enterprise Integrations
    public DbSet<OrganizationIntegration> OrganizationIntegrations { get; set; }

    // Product Data Enrichment Platform
    public DbSet<MasterProductCatalog> MasterProductCatalog { get; set; }
    /// <summary>
    /// The singular property name means the table is named CommunityProductCatalog by convention,
    /// matching MasterProductCatalog above.
    /// </summary>
    public DbSet<CommunityProductCatalog> CommunityProductCatalog { get; set; }
    public DbSet<DataPipelineRun> DataPipelineRuns { get; set; }
    public DbSet<MarketPriceHistory> MarketPriceHistories { get; set; }
    public DbSet<ProductIdentifier> ProductIdentifiers { get; set; }
    public DbSet<ValuationComparable> ValuationComparables { get; set; }

    // Kits, Sets & Dioramas - Formal Multi-Item Assemblies
    public DbSet<Kit> Kits { get; set; }
    public DbSet<KitItem> KitItems { get; set; }
    public DbSet<Collection> Collections { get; set; }
    public DbSet<CollectionItem> CollectionItems { get; set; }

    // Private Messaging
    public DbSet<MessageConversation> MessageConversations { get; set; }
    public DbSet<ConversationParticipant> ConversationParticipants { get; set; }
    public DbSet<PrivateMessage> PrivateMessages { get; set; }
    public DbSet<ChatCircuit> ChatCircuits { get; set; }
    /// <summary>
    /// The property name TqiScores differs from the entity type StateTqiScore. Code therefore
    /// queries through TqiScores, and by convention the table is named TqiScores unless the model
    /// configuration sets another name.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.StateTqiScore> TqiScores { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.RailroadSite> RailroadSites { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.RailDefectEra> RailDefectEras { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.RailDefectThreshold> RailDefectThresholds { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.TrainRoute> TrainRoutes { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.Order> Orders { get; set; }
    public DbSet<RollingStockHealth> RollingStockHealth { get; set; }
    public DbSet<NorraTia.Domain.Entities.Economy.EconomyTradeArc> EconomyTradeArcs { get; set; }
    /// <summary>
    /// Adding or removing a set here changes the EF Core model, and the database schema follows
    /// only through a migration. Because PendingModelChangesWarning is ignored in OnConfiguring, a
    /// model change that has no matching migration produces no warning from this context when
    /// migrations are applied.
    /// </summary>
    public DbSet<ClusterDirectoryEntry> ClusterDirectoryEntries { get; set; }
}
