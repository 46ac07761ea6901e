/*
 * Declares the data-access contract that application code programs against: a get-only DbSet for
 * each entity type, the tenant and user ids of the authenticated caller, and the unit-of-work
 * members. Callers query or stage adds, edits and deletes through a named set, through
 * Set<TEntity> in generic code, or through Entry for a single entity. They then write everything
 * staged with one SaveChangesAsync call. Writes that must commit together go inside
 * BeginTransactionAsync or ExecuteInTransactionAsync, and DiscardPendingChanges backs out staged
 * work that must not reach the database. BeginSystemContentScope widens what queries can see for
 * as long as its IDisposable is not disposed.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Application.Common;

/// <summary>
/// Code that takes this interface instead of a concrete context can be given any implementation
/// that supplies every member, such as a test double. Adding a set here obliges each implementer to
/// add the matching property before the solution compiles. Every set is get-only, so callers read
/// and stage changes through a set but cannot replace the set instance itself.
/// </summary>
public interface IApplicationDbContext
{
    /// <summary>
    /// Calling Add or Remove on this or any other set only stages the change in EF Core change
    /// tracking. The row is written when SaveChangesAsync runs, so an exception thrown between the
    /// Add and the save leaves the database as it was, although the staged entry stays tracked
    /// until it is discarded.
    /// </summary>
    DbSet<Organization> Organizations { get; }
    /// <summary>
    /// ApplicationUser resolves through the NorraTia.Domain.Identity using directive. If
    /// NorraTia.Domain.Entities also declared a type named ApplicationUser, this unqualified
    /// reference would become ambiguous and the file would stop compiling. Any entity type
    /// referenced here without a prefix must therefore have a name that is unique across those two
    /// namespaces.
    /// </summary>
    DbSet<ApplicationUser> Users { get; }
    DbSet<OrganizationMembership> OrganizationMemberships { get; }
    /// <summary>
    /// UserSessions holds UserSession entities, while ThrottleSessions, OperatingSessions,
    /// OpsSessions, PlantSessions, MeshSessions and the other session sets further down each
    /// declare their own element type. A set returns its own element type and any types derived
    /// from it, so code must query the set whose type it actually needs rather than the one whose
    /// name looks closest.
    /// </summary>
    DbSet<UserSession> UserSessions { get; }
    DbSet<RollingStock> RollingStocks { get; }
    DbSet<ThrottleSession> ThrottleSessions { get; }
    DbSet<RollingStockVisionFinding> RollingStockVisionFindings { get; }
    DbSet<OwnershipHistory> OwnershipHistories { get; }
    DbSet<TransferRequest> TransferRequests { get; }
    DbSet<RollingStockCategory> RollingStockCategories { get; }
    DbSet<RollingStockSubType> RollingStockSubTypes { get; }
    DbSet<DecoderConfiguration> DecoderConfigurations { get; }
    DbSet<DuplicateGroup> DuplicateGroups { get; }
    DbSet<Photo> Photos { get; }
    DbSet<MaintenanceRecord> MaintenanceRecords { get; }
    DbSet<MaintenancePart> MaintenanceParts { get; }
    DbSet<MaintenanceDocument> MaintenanceDocuments { get; }
    DbSet<BadOrder> BadOrders { get; }
    /// <summary>
    /// Domain.Entities.Maintenance.RestorationProject is a partly qualified name. From namespace
    /// NorraTia.Application.Common the compiler looks for a member named Domain in
    /// NorraTia.Application.Common, then in NorraTia.Application, then in NorraTia, and uses the
    /// first one it finds. When neither nearer namespace has a Domain member, that is
    /// NorraTia.Domain. A using directive imports a namespace's types but not its nested
    /// namespaces, which is why these four maintenance types need the prefix while
    /// MaintenanceRecord above does not.
    /// </summary>
    DbSet<Domain.Entities.Maintenance.RestorationProject> RestorationProjects { get; }
    DbSet<Domain.Entities.Maintenance.RestorationPhoto> RestorationPhotos { get; }
    DbSet<Domain.Entities.Maintenance.InspectionSchedule> InspectionSchedules { get; }
    DbSet<Domain.Entities.Maintenance.VolunteerMaintenanceAssignment> VolunteerMaintenanceAssignments { get; }
    /// <summary>
    /// Documents returns Document entities and any subtypes. MaintenanceDocuments,
    /// ResearchDocuments, GeneratedDocuments and RuleSourceDocuments each declare a separate
    /// element type, so a search across every kind of stored document has to query each of those
    /// sets.
    /// </summary>
    DbSet<Document> Documents { get; }
    DbSet<AssetTemplate> AssetTemplates { get; }
    DbSet<UserDashboardLayout> UserDashboardLayouts { get; }
    DbSet<Location> Locations { get; }
    DbSet<Layout> Layouts { get; }
    DbSet<LocationHistory> LocationHistories { get; }
    DbSet<Valuation> Valuations { get; }
    DbSet<ValuationHistory> ValuationHistories { get; }
    DbSet<SubscriptionPlan> SubscriptionPlans { get; }
    DbSet<OrganizationSubscription> OrganizationSubscriptions { get; }
    DbSet<FoundingMember> FoundingMembers { get; }
    DbSet<BillingTransaction> BillingTransactions { get; }
    DbSet<OrganizationInvitation> OrganizationInvitations { get; }
    DbSet<MuseumClaim> MuseumClaims { get; }
    DbSet<AdminInvitation> AdminInvitations { get; }
    // Gift Subscription Entities
    DbSet<GiftSubscription> GiftSubscriptions { get; }
    /// <summary>
    /// PromotionalCodes here and Coupons in the coupon group declare different element types, and
    /// so do PromotionalCodeUsages and CouponRedemptions. A code staged in one set is not returned
    /// by a lookup on the other unless the two types share an inheritance chain, so redemption
    /// logic must read the set the code was created in.
    /// </summary>
    DbSet<PromotionalCode> PromotionalCodes { get; }
    DbSet<PromotionalCodeUsage> PromotionalCodeUsages { get; }
    // Creator Affiliate Entities
    DbSet<CreatorAccount> CreatorAccounts { get; }
    DbSet<CreatorPlatformLink> CreatorPlatformLinks { get; }
    /// <summary>
    /// The property has the same name as its element type, which C# allows. Inside an implementing
    /// class, ReferralTracking.Add(row) binds to the set instance: the compiler accepts both
    /// readings of the name and keeps the one whose member lookup succeeds, unless the entity type
    /// declares a static member with that name. VolunteerHours, LineStatistics, UserPoints,
    /// AssetMergeHistory, ShipmentLedger and RollingStockHealth follow the same pattern.
    /// </summary>
    DbSet<ReferralTracking> ReferralTracking { get; }
    DbSet<CommissionPayout> CommissionPayouts { get; }
    
    // Marketplace Entities
    DbSet<MarketplaceListing> MarketplaceListings { get; }
    DbSet<MarketplaceOffer> MarketplaceOffers { get; }
    DbSet<MarketplacePurchase> MarketplacePurchases { get; }
    DbSet<MarketplaceNotification> MarketplaceNotifications { get; }
    
    // Stripe Connect (Creator Payouts)
    DbSet<StripeConnectedAccount> StripeConnectedAccounts { get; }
    
    // Auction Bids
    DbSet<AuctionBid> AuctionBids { get; }

    // Wishlists
    DbSet<Wishlist> Wishlists { get; }
    DbSet<WishlistItem> WishlistItems { get; }
    DbSet<WishlistItemPrice> WishlistItemPrices { get; }

    // Lookup Values (centralized master lists)
    DbSet<LookupType> LookupTypes { get; }
    DbSet<LookupValue> LookupValues { get; }

    // QR Code Management
    DbSet<QrCode> QrCodes { get; }
    DbSet<QrScan> QrScans { get; }

    // Vision Engine AI Discovery
    DbSet<VisionPrompt> VisionPrompts { get; }
    DbSet<VisionAnalysisLog> VisionAnalysisLogs { get; }
    DbSet<VisionBatch> VisionBatches { get; }

    // Email Campaign Management
    DbSet<EmailCampaign> EmailCampaigns { get; }
    DbSet<EmailCampaignVariant> EmailCampaignVariants { get; }
    DbSet<EmailRecipient> EmailRecipients { get; }
    DbSet<EmailClick> EmailClicks { get; }
    DbSet<EmailSuppression> EmailSuppressions { get; }
    DbSet<EmailAuditLog> EmailAuditLogs { get; }

    // Batch Catalog Generator Jobs
    DbSet<BatchCatalogJob> BatchCatalogJobs { get; }
    DbSet<BatchCatalogItem> BatchCatalogItems { get; }

    // Telegram Integration
    DbSet<TelegramAccountLink> TelegramAccountLinks { get; }
    DbSet<TelegramLinkCode> TelegramLinkCodes { get; }
    DbSet<ChatPlatformLink> ChatPlatformLinks { get; }
    DbSet<ChatPlatformLinkCode> ChatPlatformLinkCodes { get; }
    
    // Prompt Management (Versioning, Testing, A/B Testing)
    DbSet<PromptTemplate> PromptTemplates { get; }
    DbSet<PromptVersion> PromptVersions { get; }
    DbSet<PromptExperiment> PromptExperiments { get; }

    // Equipment Loans (Legacy - use Loan for new workflows)
    DbSet<EquipmentLoan> EquipmentLoans { get; }

    // Universal Loan Management System
    DbSet<Loan> Loans { get; }
    /// <summary>
    /// LoanPolicies, LoanPurchases, LoanFees and LoanWaitlists each declare their own element type
    /// beside Loans. Loans returns Loan entities and their subtypes, and EquipmentLoan above is a
    /// different declared type. A total that must cover both kinds of loan therefore reads both
    /// Loans and EquipmentLoans.
    /// </summary>
    DbSet<LoanPolicy> LoanPolicies { get; }
    DbSet<LoanPurchase> LoanPurchases { get; }
    DbSet<LoanFee> LoanFees { get; }
    DbSet<LoanWaitlist> LoanWaitlists { get; }

    // Public Railroad/Museum Pages
    DbSet<PublicRailroadPage> PublicRailroadPages { get; }
    DbSet<PublicPagePrivacySettings> PublicPagePrivacySettings { get; }
    DbSet<PublicPageSection> PublicPageSections { get; }
    DbSet<PublicPagePhoto> PublicPagePhotos { get; }
    DbSet<PublicPageFollower> PublicPageFollowers { get; }
    DbSet<PublicPageComment> PublicPageComments { get; }
    DbSet<PublicPageAnalytic> PublicPageAnalytics { get; }
    DbSet<PublicPageBlogPost> PublicPageBlogPosts { get; }
    DbSet<PublicPageVideo> PublicPageVideos { get; }
    DbSet<PublicPageEvent> PublicPageEvents { get; }
    DbSet<PublicPageEventRsvp> PublicPageEventRsvps { get; }
    DbSet<PublicPageNewsletter> PublicPageNewsletters { get; }
    DbSet<PublicPageVirtualTour> PublicPageVirtualTours { get; }

    // Sled Track & Wire Relay Communication
    DbSet<UserProfile> UserProfiles { get; }
    DbSet<UserBlock> UserBlocks { get; }
    DbSet<UserReport> UserReports { get; }
    DbSet<Comment> Comments { get; }
    DbSet<Like> Likes { get; }
    DbSet<Wire> Wires { get; }
    /// <summary>
    /// Signals holds the Signal type and is grouped with the communication sets. Layout signalling
    /// is modelled by LayoutSignalHeads, LayoutSignalMasts, SignalingSystems and the panel signal
    /// definitions further down, each with its own element type. The set name alone does not say
    /// which kind of signal a row is, so check the element type before choosing a set.
    /// </summary>
    DbSet<Signal> Signals { get; }
    DbSet<PlatformTalk> PlatformTalks { get; }
    /// <summary>
    /// Route, LayoutRoute, OperationsRoute, TrainRoute and InterlockingRoute are five distinct
    /// element types, held in Routes, LayoutRoutes, OperationsRoutes, TrainRoutes and
    /// InterlockingRoutes. This one is unqualified and comes in through the using directives, while
    /// OperationsRoute and TrainRoute are spelled with the full
    /// NorraTia.Domain.Entities.RailCommand namespace.
    /// </summary>
    DbSet<Route> Routes { get; }
    DbSet<Bookmark> Bookmarks { get; }
    DbSet<Connection> Connections { get; }
    DbSet<Line> Lines { get; }
    DbSet<LineMembership> LineMemberships { get; }
    DbSet<LineStatistics> LineStatistics { get; }
    DbSet<WireLine> WireLines { get; }
    DbSet<TelegraphOperatorProgress> TelegraphOperatorProgress { get; }
    DbSet<RailroadHistoricalEvent> RailroadHistoricalEvents { get; }
    DbSet<JobExecutionLog> JobExecutionLogs { get; }
    DbSet<SystemMessage> SystemMessages { get; }
    DbSet<Exhibit> Exhibits { get; }
    DbSet<Archive> Archives { get; }
    /// <summary>
    /// Events holds Event entities. ClubEvents, PublicPageEvents, SimEpisodeEvents,
    /// OperationsEvents, IncidentChainEvents, RuleChangeEvents, SecurityEvents and UsageEvents each
    /// carry their own element type. The short unqualified name Event must stay unique across the
    /// two imported namespaces for this line to compile.
    /// </summary>
    DbSet<Event> Events { get; }

    // Private Messaging
    DbSet<MessageConversation> MessageConversations { get; }
    DbSet<ConversationParticipant> ConversationParticipants { get; }
    DbSet<PrivateMessage> PrivateMessages { get; }

    // Real-Time Chat (Chat Circuits)
    DbSet<ChatCircuit> ChatCircuits { get; }
    DbSet<ChatMessage> ChatMessages { get; }
    DbSet<PrivateWire> PrivateWires { get; }

    // Club Chat
    DbSet<ClubChatMessage> ClubChatMessages { get; }

    // Notifications
    DbSet<Notification> Notifications { get; }
    DbSet<NotificationPreferences> NotificationPreferences { get; }

    // Museum Club Management
    DbSet<ClubPost> ClubPosts { get; }
    DbSet<ClubPostComment> ClubPostComments { get; }
    DbSet<ClubPostLike> ClubPostLikes { get; }
    DbSet<ClubEvent> ClubEvents { get; }
    DbSet<ClubEventAttendee> ClubEventAttendees { get; }
    DbSet<ClubCommittee> ClubCommittees { get; }
    DbSet<CommitteeMembership> CommitteeMemberships { get; }
    DbSet<MuseumDepartment> MuseumDepartments { get; }
    DbSet<VolunteerHours> VolunteerHours { get; }
    DbSet<DocentShift> DocentShifts { get; }
    DbSet<UserMuseumFavorite> UserMuseumFavorites { get; }

    // Community Forum
    DbSet<ForumCategory> ForumCategories { get; }
    DbSet<ForumThread> ForumThreads { get; }
    DbSet<ForumReply> ForumReplies { get; }
    DbSet<ThreadLike> ThreadLikes { get; }

    // Content Moderation & Spam Protection
    DbSet<PushSubscription> PushSubscriptions { get; }
    DbSet<ModerationQueueItem> ModerationQueueItems { get; }
    DbSet<ModerationActionLog> ModerationActionLogs { get; }
    DbSet<ContentFlag> ContentFlags { get; }
    DbSet<ContentReport> ContentReports { get; }
    DbSet<BlockedDomain> BlockedDomains { get; }
    DbSet<WhitelistedDomain> WhitelistedDomains { get; }

    // Kit Builder
    DbSet<Kit> Kits { get; }
    DbSet<KitItem> KitItems { get; }

    // Collections
    DbSet<Collection> Collections { get; }
    DbSet<CollectionItem> CollectionItems { get; }

    // Dashboard Performance Snapshot
    DbSet<DashboardMetricsSnapshot> DashboardMetricsSnapshots { get; }

    // User Preferences (theme, appearance, etc.)
    DbSet<UserPreference> UserPreferences { get; }

    // User Column Preferences (per-table column visibility and order)
    DbSet<UserColumnPreference> UserColumnPreferences { get; }

    // ===== Layout Operations =====
    DbSet<RailroadProfile> RailroadProfiles { get; }
    DbSet<LayoutIndustry> LayoutIndustries { get; }
    DbSet<UserOperationsProfile> UserOperationsProfiles { get; }
    DbSet<OperatorCertification> OperatorCertifications { get; }
    DbSet<LayoutNetworkConnection> LayoutNetworkConnections { get; }
    DbSet<LayoutTrafficProfile> LayoutTrafficProfiles { get; }
    DbSet<LayoutEquipmentAssignment> LayoutEquipmentAssignments { get; }

    // Waybill & Equipment Management
    DbSet<Waybill> Waybills { get; }
    DbSet<WaybillStep> WaybillSteps { get; }
    DbSet<CarCard> CarCards { get; }
    DbSet<BadOrderOverlay> BadOrderOverlays { get; }
    DbSet<EmptyCarOrder> EmptyCarOrders { get; }
    DbSet<SpecialWaybill> SpecialWaybills { get; }
    DbSet<UnitTrain> UnitTrains { get; }
    DbSet<MineBlockCard> MineBlockCards { get; }
    DbSet<LocomotiveCard> LocomotiveCards { get; }

    // Layout State Snapshots
    DbSet<SavedLayoutState> SavedLayoutStates { get; }

    // Sensor Calibration
    DbSet<CalibrationRun> CalibrationRuns { get; }
    DbSet<IndustryProduction> IndustryProductions { get; }

    // Simulation World Entities
    DbSet<Domain.Entities.Simulation.SimCommodityType> SimCommodityTypes { get; }
    DbSet<Domain.Entities.Simulation.SimCommodityEraVolume> SimCommodityEraVolumes { get; }
    DbSet<Domain.Entities.Simulation.SimCommoditySeasonalFactor> SimCommoditySeasonalFactors { get; }
    DbSet<Domain.Entities.Simulation.SimCommodityRegionalFactor> SimCommodityRegionalFactors { get; }
    DbSet<Domain.Entities.Simulation.SimTrafficRegion> SimTrafficRegions { get; }
    DbSet<Domain.Entities.Simulation.SimCountryProfile> SimCountryProfiles { get; }
    DbSet<Domain.Entities.Simulation.SimPassengerService> SimPassengerServices { get; }
    DbSet<Domain.Entities.Simulation.SimPassengerTimetable> SimPassengerTimetables { get; }
    DbSet<Domain.Entities.Simulation.SimMixedTrafficCorridor> SimMixedTrafficCorridors { get; }
    DbSet<Domain.Entities.Simulation.SimEra> SimEras { get; }
    DbSet<Domain.Entities.Simulation.SimEpisode> SimEpisodes { get; }
    DbSet<Domain.Entities.Simulation.SimEpisodeSchedule> SimEpisodeSchedules { get; }
    DbSet<Domain.Entities.Simulation.SimEpisodeCommodityMultiplier> SimEpisodeCommodityMultipliers { get; }
    DbSet<Domain.Entities.Simulation.SimEpisodeRegionalWeather> SimEpisodeRegionalWeather { get; }
    DbSet<Domain.Entities.Simulation.SimEpisodeEvent> SimEpisodeEvents { get; }
    DbSet<Domain.Entities.Simulation.SimEpisodeTechnology> SimEpisodeTechnologies { get; }
    DbSet<Domain.Entities.Simulation.SimEpisodeRoleChallenge> SimEpisodeRoleChallenges { get; }
    DbSet<Domain.Entities.Simulation.SimEraWorldState> SimEraWorldStates { get; }
    DbSet<Domain.Entities.Simulation.SimLoad> SimLoads { get; }
    DbSet<Domain.Entities.Simulation.SimLoadEvent> SimLoadEvents { get; }

    // Operating Sessions (Session 3.1 + 3.2)
    DbSet<Domain.Entities.Simulation.OperatingSession> OperatingSessions { get; }
    /// <summary>
    /// SessionParticipants and JobAssignments are grouped with OperatingSessions and declared in
    /// the Simulation namespace. OpsSessionParticipants and OpsJobAssignments, beside OpsSessions,
    /// are declared in the RailCommand namespace. These parallel sets have different declared
    /// element types, so a participant staged in one is returned by the other only if the types are
    /// related by inheritance.
    /// </summary>
    DbSet<Domain.Entities.Simulation.SessionParticipant> SessionParticipants { get; }
    DbSet<Domain.Entities.Simulation.CapturedFormEntry> CapturedFormEntries { get; }
    DbSet<Domain.Entities.Simulation.JobAssignment> JobAssignments { get; }

    // NPC / AI Persona Framework
    DbSet<NpcPersona> NpcPersonas { get; }
    DbSet<NpcSessionConversation> NpcSessionConversations { get; }
    DbSet<NpcSessionMessage> NpcSessionMessages { get; }
    DbSet<NpcSessionAssignment> NpcSessionAssignments { get; }
    DbSet<Domain.Entities.Operations.Npc.NpcSessionSkill> NpcSessionSkills { get; }
    DbSet<Domain.Entities.Operations.Npc.NpcSessionSubagent> NpcSessionSubagents { get; }
    DbSet<Domain.Entities.Operations.Npc.NpcSessionMemory> NpcSessionMemory { get; }
    /// <summary>
    /// The property name and the element type differ here: NpcEvolutionLog returns
    /// NpcEvolutionGeneration entities. NpcSessionMemory and NpcRoleSkillBaseline keep singular
    /// names, so a search for a plural property name misses them. CausalRuleFiringLog, TqiScores
    /// and ElementTypes further down also differ from their element type names, so find such sets
    /// by element type.
    /// </summary>
    DbSet<Domain.Entities.Operations.Npc.NpcEvolutionGeneration> NpcEvolutionLog { get; }
    DbSet<Domain.Entities.Operations.Npc.NpcRoleSkillBaseline> NpcRoleSkillBaseline { get; }
    DbSet<NpcRoleBehaviorCatalog> NpcRoleBehaviorCatalogs { get; }

    // ===== Train Control System (RailCommand) =====
    DbSet<Train> Trains { get; }
    DbSet<OperationsSchedule> OperationsSchedules { get; }
    DbSet<LayoutTrackSegment> LayoutTrackSegments { get; }
    DbSet<LayoutTurnout> LayoutTurnouts { get; }
    DbSet<OperationsMacro> OperationsMacros { get; }
    DbSet<OperationsTimetable> OperationsTimetables { get; }
    DbSet<TrainConsist> TrainConsists { get; }
    DbSet<LocomotiveConsist> LocomotiveConsists { get; }
    DbSet<LocomotiveConsistMember> LocomotiveConsistMembers { get; }

    // ===== RCS Layout Elements (Sensors, Signals, Memory, Sections, Routes, Transits) =====
    DbSet<LayoutSensor> LayoutSensors { get; }
    DbSet<LayoutSignalHead> LayoutSignalHeads { get; }
    DbSet<LayoutSignalMast> LayoutSignalMasts { get; }
    DbSet<LayoutLight> LayoutLights { get; }
    DbSet<LayoutReporter> LayoutReporters { get; }
    DbSet<LayoutMemory> LayoutMemories { get; }
    DbSet<LayoutSection> LayoutSections { get; }
    DbSet<LayoutTransit> LayoutTransits { get; }
    DbSet<LayoutRoute> LayoutRoutes { get; }

    // Signal System
    DbSet<SignalingSystem> SignalingSystems { get; }
    DbSet<PrototypeSignalAspect> PrototypeSignalAspects { get; }
    DbSet<SignalProgressionRule> SignalProgressionRules { get; }
    DbSet<SpeedDefinition> SpeedDefinitions { get; }
    DbSet<SignalStateHistory> SignalStateHistory { get; }
    DbSet<Interlocking> Interlockings { get; }
    DbSet<InterlockingRoute> InterlockingRoutes { get; }
    DbSet<CustomSignalingRule> CustomSignalingRules { get; }
    DbSet<Flagman> Flagmen { get; }

    // Layout Ruleset (persistence for LayoutRulesetService)
    DbSet<NorraTia.Domain.Entities.RailCommand.LayoutRuleset> LayoutRulesets { get; }

    // ===== Crew Management =====
    DbSet<CrewMember> CrewMembers { get; }
    DbSet<CrewAssignment> CrewAssignments { get; }
    DbSet<CrewChangePoint> CrewChangePoints { get; }

    // ===== HIL Safety System =====
    DbSet<NorraTia.Domain.Entities.RailCommand.HardwareProductCatalog> HardwareProductCatalog { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.HardwareDriverLetter> HardwareDriverLetters { get; }

    // ===== Universal Tagging System =====
    DbSet<TagDefinition> TagDefinitions { get; }
    DbSet<TagValue> TagValues { get; }
    DbSet<EntityTag> EntityTags { get; }

    // ===== Skill Training =====
    DbSet<PuzzleTemplate> PuzzleTemplates { get; }
    DbSet<OperationsDaily> OperationsDailies { get; }
    DbSet<DailyPuzzleAttempt> DailyPuzzleAttempts { get; }
    DbSet<PuzzleStreak> PuzzleStreaks { get; }
    DbSet<StreakWager> StreakWagers { get; }
    DbSet<PuzzleLeaderboardEntry> PuzzleLeaderboardEntries { get; }
    DbSet<PuzzleHint> PuzzleHints { get; }
    DbSet<PuzzleHintUsage> PuzzleHintUsages { get; }

    // ===== Achievements & Gamification =====
    DbSet<Achievement> Achievements { get; }
    DbSet<UserAchievement> UserAchievements { get; }
    DbSet<UserPoints> UserPoints { get; }

    // ===== System Admin & Asset Merge =====
    DbSet<AssetMergeHistory> AssetMergeHistory { get; }
    DbSet<AssetMergeFieldChange> AssetMergeFieldChanges { get; }
    DbSet<LoginAudit> LoginAudits { get; }
    DbSet<SecurityEvent> SecurityEvents { get; }
    DbSet<SecuritySettings> SecuritySettings { get; }
    DbSet<AdminNote> AdminNotes { get; }
    DbSet<AdminAuditLog> AdminAuditLogs { get; }
    DbSet<UserFeatureOverride> UserFeatureOverrides { get; }
    DbSet<OrganizationIntegration> OrganizationIntegrations { get; }
    DbSet<ApiKey> ApiKeys { get; }

    // ===== Model Registry (Real-World Reference) =====
    DbSet<NorraTia.Domain.Entities.Model.ModelManufacturer> ModelManufacturers { get; }
    DbSet<NorraTia.Domain.Entities.Model.ModelProduct> ModelProducts { get; }
    DbSet<NorraTia.Domain.Entities.Model.ModelReview> ModelReviews { get; }

    // ===== Catalog & Ingestion System =====
    DbSet<MasterProductCatalog> MasterProductCatalog { get; }
    DbSet<CommunityProductCatalog> CommunityProductCatalog { get; }
    DbSet<DataPipelineRun> DataPipelineRuns { get; }
    DbSet<MarketPriceHistory> MarketPriceHistories { get; }
    DbSet<ProductIdentifier> ProductIdentifiers { get; }
    DbSet<ValuationComparable> ValuationComparables { get; }

    // ===== Export, Import & Documents =====
    DbSet<ExportJob> ExportJobs { get; }
    DbSet<GeneratedDocument> GeneratedDocuments { get; }
    DbSet<ImportLog> ImportLogs { get; }
    DbSet<ExportTemplate> ExportTemplates { get; }
    DbSet<PublicAccessToken> PublicAccessTokens { get; }

    // Bug Report System
    DbSet<BugReport> BugReports { get; }
    DbSet<BugReportVote> BugReportVotes { get; }
    DbSet<BugReportFollower> BugReportFollowers { get; }
    DbSet<BugReportComment> BugReportComments { get; }
    DbSet<FeatureRequest> FeatureRequests { get; }
    DbSet<FeatureVote> FeatureVotes { get; }
    DbSet<FeatureComment> FeatureComments { get; }
    DbSet<SurveyResponse> SurveyResponses { get; }
    DbSet<Model3DGenerationBatch> Model3DGenerationBatches { get; }
    DbSet<Model3DGenerationBatchItem> Model3DGenerationBatchItems { get; }

    // Training & Help System
    DbSet<HelpArticle> HelpArticles { get; }
    DbSet<UserOnboardingProgress> UserOnboardingProgress { get; }
    DbSet<UserWalkthroughProgress> UserWalkthroughProgress { get; }

    // Error & Event Logging
    DbSet<ErrorLog> ErrorLogs { get; }
    DbSet<NotFoundEvent> NotFoundEvents { get; }

    // Player Reporting and Moderation
    DbSet<PlayerReport> PlayerReports { get; }
    /// <summary>
    /// UserSuspension, ModerationAppeal, PlayerReputation, ChatLog and AutoModerationRule come from
    /// the nested Moderation namespace, while PlayerReport just above is unqualified. ChatLogs is a
    /// different set from ChatMessages and ClubChatMessages, which hold their own types.
    /// </summary>
    DbSet<Domain.Entities.Moderation.UserSuspension> UserSuspensions { get; }
    DbSet<Domain.Entities.Moderation.ModerationAppeal> ModerationAppeals { get; }
    DbSet<Domain.Entities.Moderation.PlayerReputation> PlayerReputations { get; }
    DbSet<Domain.Entities.Moderation.ChatLog> ChatLogs { get; }
    DbSet<Domain.Entities.Moderation.AutoModerationRule> AutoModerationRules { get; }
    DbSet<FeatureFlag> FeatureFlags { get; }

    // Usage Tracking
    DbSet<TrackedOperation> TrackedOperations { get; }
    DbSet<UsageEvent> UsageEvents { get; }
    DbSet<DailyUsageSnapshot> DailyUsageSnapshots { get; }

    // Research Request Module
    DbSet<Domain.Entities.Research.ResearchSource> ResearchSources { get; }
    DbSet<Domain.Entities.Research.ResearchFact> ResearchFacts { get; }
    DbSet<Domain.Entities.Research.ResearchPhoto> ResearchPhotos { get; }
    DbSet<Domain.Entities.Research.ResearchDocument> ResearchDocuments { get; }
    DbSet<Domain.Entities.Research.ResearchExternalLink> ResearchExternalLinks { get; }
    DbSet<Domain.Entities.Research.ResearchEntitySummary> ResearchEntitySummaries { get; }

    // System Rule Sources — governing railroad operating rulebooks (Rule 251, 805, etc.)
    DbSet<RuleSourceDocument> RuleSourceDocuments { get; }
    DbSet<RuleSourceSection> RuleSourceSections { get; }
    DbSet<RuleSourceCitation> RuleSourceCitations { get; }
    DbSet<RuleSourceRetrieval> RuleSourceRetrievals { get; }

    // Unified root Rulebook layering: System -> Layout/Train -> Operator -> Accumulator
    DbSet<SystemRulebook> SystemRulebooks { get; }
    DbSet<SystemRule> SystemRules { get; }
    DbSet<LayoutRulesetBinding> LayoutRulesetBindings { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.RuleOverrideSession> RuleOverrideSessions { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.RuleOverride> RuleOverrides { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.CausalRule> CausalRules { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.AccumulatorState> AccumulatorStates { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.CausalRuleOverride> CausalRuleOverrides { get; }
    /// <summary>
    /// CausalRuleFiringLog returns CausalRuleFiring entities: the property name ends in Log but the
    /// type name does not. AccumulatorStates, CausalRuleOverrides and RuleOverrides sit beside it
    /// as separate sets, so a rule firing and an override are staged through different sets.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.RailCommand.CausalRuleFiring> CausalRuleFiringLog { get; }
    DbSet<LayoutRule> LayoutRules { get; }
    DbSet<RuleChangeEvent> RuleChangeEvents { get; }
    DbSet<RuleImportPreview> RuleImportPreviews { get; }
    DbSet<RuleImportAudit> RuleImportAudits { get; }
    DbSet<WebbAuthoringSession> WebbAuthoringSessions { get; }
    DbSet<WebbAuthoringTurn> WebbAuthoringTurns { get; }
    DbSet<TenantWebbUsage> TenantWebbUsages { get; }

    // Training & Certification System
    DbSet<CertificationDefinition> CertificationDefinitions { get; }
    DbSet<CertificationModule> CertificationModules { get; }
    DbSet<Certificate> Certificates { get; }
    DbSet<ModuleProgress> ModuleProgresses { get; }
    DbSet<CertificationQuestionBank> CertificationQuestionBanks { get; }
    DbSet<CertificationExam> CertificationExams { get; }

    // Study Habit System — streaks, XP, adaptive learning, social motivation
    DbSet<LearningStreak> LearningStreaks { get; }
    DbSet<TrainingXpLog> TrainingXpLogs { get; }
    DbSet<LearnerProfile> LearnerProfiles { get; }
    DbSet<KnowledgeStrength> KnowledgeStrengths { get; }
    DbSet<TrainingChallenge> TrainingChallenges { get; }
    DbSet<TrainingStudyGroup> TrainingStudyGroups { get; }
    DbSet<TrainingStudyGroupMember> TrainingStudyGroupMembers { get; }
    DbSet<CustomTrainingProgram> CustomTrainingPrograms { get; }
    DbSet<CustomTrainingModule> CustomTrainingModules { get; }
    DbSet<CustomTrainingQuestion> CustomTrainingQuestions { get; }

    // Developer Publishing Platform (DPP)
    DbSet<Domain.Entities.Dpp.DppPlatformConnection> DppPlatformConnections { get; }
    DbSet<Domain.Entities.Dpp.DppAsset> DppAssets { get; }
    DbSet<Domain.Entities.Dpp.DppAssetFolder> DppAssetFolders { get; }
    DbSet<Domain.Entities.Dpp.DppAssetTag> DppAssetTags { get; }
    DbSet<Domain.Entities.Dpp.DppBrandKit> DppBrandKits { get; }
    DbSet<Domain.Entities.Dpp.DppBrandColor> DppBrandColors { get; }
    DbSet<Domain.Entities.Dpp.DppBrandTypography> DppBrandTypographies { get; }
    DbSet<Domain.Entities.Dpp.DppCampaign> DppCampaigns { get; }
    DbSet<Domain.Entities.Dpp.DppCampaignPlatform> DppCampaignPlatforms { get; }
    DbSet<Domain.Entities.Dpp.DppCampaignCreative> DppCampaignCreatives { get; }
    DbSet<Domain.Entities.Dpp.DppCampaignMetrics> DppCampaignMetrics { get; }
    DbSet<Domain.Entities.Dpp.DppSocialPost> DppSocialPosts { get; }
    DbSet<Domain.Entities.Dpp.DppSocialPostPlatform> DppSocialPostPlatforms { get; }
    DbSet<Domain.Entities.Dpp.DppContentCalendar> DppContentCalendars { get; }
    DbSet<Domain.Entities.Dpp.DppCollaborator> DppCollaborators { get; }
    DbSet<Domain.Entities.Dpp.DppOutreachCampaign> DppOutreachCampaigns { get; }
    DbSet<Domain.Entities.Dpp.DppOutreachSequence> DppOutreachSequences { get; }
    DbSet<Domain.Entities.Dpp.DppOutreachSequenceStep> DppOutreachSequenceSteps { get; }
    DbSet<Domain.Entities.Dpp.DppOutreachContact> DppOutreachContacts { get; }
    DbSet<Domain.Entities.Dpp.DppOutreachActivity> DppOutreachActivities { get; }
    DbSet<Domain.Entities.Dpp.DppSyncLog> DppSyncLogs { get; }
    DbSet<Domain.Entities.Dpp.DppWebhookEvent> DppWebhookEvents { get; }
    DbSet<Domain.Entities.Dpp.DppBackgroundJob> DppBackgroundJobs { get; }
    // DPP Content Generation Engine
    DbSet<Domain.Entities.Dpp.DppGenerationJob> DppGenerationJobs { get; }
    DbSet<Domain.Entities.Dpp.DppGenerationResult> DppGenerationResults { get; }
    DbSet<Domain.Entities.Dpp.DppConfiguration> DppConfigurations { get; }

    // PanelPro Panel & Control System
    DbSet<Domain.Entities.PanelPro.PanelDefinition> PanelDefinitions { get; }
    /// <summary>
    /// PanelItems and PanelLayers are separate sets from PanelDefinitions. Loading a panel
    /// definition through this interface does not by itself load its items or layers, because EF
    /// Core brings related rows only when a query asks for them or lazy loading is configured.
    /// </summary>
    DbSet<Domain.Entities.PanelPro.PanelItem> PanelItems { get; }
    DbSet<Domain.Entities.PanelPro.PanelLayer> PanelLayers { get; }
    DbSet<Domain.Entities.PanelPro.PanelTemplate> PanelTemplates { get; }
    DbSet<Domain.Entities.PanelPro.SignalSystemDefinition> SignalSystemDefinitions { get; }
    DbSet<Domain.Entities.PanelPro.SignalAspectDefinition> SignalAspectDefinitions { get; }
    DbSet<Domain.Entities.PanelPro.SignalAppearanceMap> SignalAppearanceMaps { get; }
    DbSet<Domain.Entities.PanelPro.SignalLogicRule> SignalLogicRules { get; }

    // PanelPro Automation & Sequencing
    DbSet<Domain.Entities.PanelPro.Automation.AutomationRule> AutomationRules { get; }

    // Coupon & Promo Code System
    DbSet<Coupon> Coupons { get; }
    DbSet<CouponRedemption> CouponRedemptions { get; }

    // Refund Request Management
    DbSet<RefundRequest> RefundRequests { get; }

    // Stop Builder (RailCommand Map system)
    DbSet<OperationsLocation> OperationsLocations { get; }
    DbSet<OperationsTrack> OperationsTracks { get; }
    DbSet<RailroadDivision> RailroadDivisions { get; }
    DbSet<RailroadSubdivision> RailroadSubdivisions { get; }
    DbSet<OperationsDistrict> OperationsDistricts { get; }
    DbSet<Railroad> Railroads { get; }

    // ===== RailCommand Routing & Intelligence =====
    DbSet<NorraTia.Domain.Entities.RailCommand.LayoutGraphNode> LayoutGraphNodes { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.LayoutGraphEdge> LayoutGraphEdges { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TrainDescription> TrainDescriptions { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TrainDescriptionEntry> TrainDescriptionEntries { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TrainDescriptionPatternLine> TrainDescriptionPatternLines { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.LocomotivePhysicsProfile> LocomotivePhysicsProfiles { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.LocomotiveResourceProfile> LocomotiveResourceProfiles { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.DecoderDefinition> DecoderDefinitions { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.ScheduleSuccessor> ScheduleSuccessors { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.ScheduleGroup> ScheduleGroups { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.ScheduleGroupMember> ScheduleGroupMembers { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Facility> Facilities { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TransferPoint> TransferPoints { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.ControlTable> ControlTables { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.ControlTableMember> ControlTableMembers { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OperatorPin> OperatorPins { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.MastType> MastTypes { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.MastAppearance> MastAppearances { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SignalSpeedBand> SignalSpeedBands { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SignalingRelation> SignalingRelations { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SignalingRelationOverride> SignalingRelationOverrides { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.FreightType> FreightTypes { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.CommodityCategory> CommodityCategories { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.CommodityCrosswalk> CommodityCrosswalks { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.CommodityEraProfile> CommodityEraProfiles { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.CarLoadDefinition> CarLoadDefinitions { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SpurSchedule> SpurSchedules { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SpurScheduleItem> SpurScheduleItems { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Kernel> Kernels { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.ManufacturingChain> ManufacturingChains { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OperationsRoute> OperationsRoutes { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OperationsRouteLocation> OperationsRouteLocations { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.RcSoundProfile> RcSoundProfiles { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.RcSoundProfileEvent> RcSoundProfileEvents { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.HardwareBinding> HardwareBindings { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.CommodityAssignment> CommodityAssignments { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.SlowOrderLog> SlowOrderLogs { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.WorkWindow> WorkWindows { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.CapitalProgram> CapitalPrograms { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.CapitalProgramMilestone> CapitalProgramMilestones { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.TrackConditionSegment> TrackConditionSegments { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.MowAssetInventory> MowAssetInventories { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.EngineeringThresholdByEra> EngineeringThresholdsByEra { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TrainmasterIncident> TrainmasterIncidents { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.IncidentThreshold> IncidentThresholds { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.CommodityEraValidity> CommodityEraValidities { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OperationsEvent> OperationsEvents { get; }
    /// <summary>
    /// RailroadFinancialState, IncidentChain, IncidentChainEvent, RailroadOrganizationalState and
    /// ConditionAssessment sit in this group but are declared directly in NorraTia.Domain.Entities,
    /// not in the RailCommand namespace. They are spelled with the full prefix, although the using
    /// directive would also reach them as long as no type in NorraTia.Domain.Identity shares their
    /// names.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.RailroadFinancialState> RailroadFinancialState { get; }
    DbSet<NorraTia.Domain.Entities.IncidentChain> IncidentChains { get; }
    DbSet<NorraTia.Domain.Entities.IncidentChainEvent> IncidentChainEvents { get; }
    DbSet<NorraTia.Domain.Entities.RailroadOrganizationalState> RailroadOrganizationalState { get; }
    DbSet<NorraTia.Domain.Entities.ConditionAssessment> ConditionAssessments { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.MeshSession> MeshSessions { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.MeshNode> MeshNodes { get; }

    // ===== Power Districts =====
    DbSet<NorraTia.Domain.Entities.RailCommand.PowerDistrict> PowerDistricts { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.PowerDistrictEdge> PowerDistrictEdges { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OperationsVariable> OperationsVariables { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.PlantSession> PlantSessions { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OpsSession> OpsSessions { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OpsSessionParticipant> OpsSessionParticipants { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OpsJobAssignment> OpsJobAssignments { get; }

    // ===== RCS.Rules — Ruleset binding + Role catalog =====
    DbSet<NorraTia.Domain.Entities.RailCommand.RoleDefinition> RoleDefinitions { get; }
    /// <summary>
    /// OpsCarCards holds OpsCarCard entities from the RailCommand namespace, whereas CarCards in
    /// the waybill group holds the unqualified CarCard type. The two are declared separately, so
    /// card data staged in one set is returned by the other only if the types are related.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.RailCommand.OpsCarCard> OpsCarCards { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TimetableEntry> TimetableEntries { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TimetableStop> TimetableStops { get; }
    /// <summary>
    /// TrainOrders holds TrainOrder entities and is not the same set as Orders near the end of the
    /// interface, which holds the RailCommand Order type. TrackWarrants and TrackAuthorities also
    /// declare separate element types.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.RailCommand.TrainOrder> TrainOrders { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TrackWarrant> TrackWarrants { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TrackAuthority> TrackAuthorities { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SwitchList> SwitchLists { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SwitchMove> SwitchMoves { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SessionScore> SessionScores { get; }

    // ===== Safety & Onboarding (RailCommand Control and Panel tiers) =====
    DbSet<NorraTia.Domain.Entities.RailCommand.LayoutSafetyConfig> LayoutSafetyConfigs { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.LayoutHardwareConnection> LayoutHardwareConnections { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.LayoutInstanceRegistration> LayoutInstanceRegistrations { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SafetyViolationLog> SafetyViolationLogs { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.HardwareCapabilityProfile> HardwareCapabilityProfiles { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.DriverConfigChangeAudit> DriverConfigChangeAudits { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.OperatingModeTransition> OperatingModeTransitions { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.DiagnosticPreset> DiagnosticPresets { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.BlueFlagHold> BlueFlagHolds { get; }

    // ===== Switchboard Panel System =====
    DbSet<NorraTia.Domain.Entities.RailCommand.SwitchboardPanel> SwitchboardPanels { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.SwitchboardCell> SwitchboardCells { get; }
    /// <summary>
    /// ElementTypes returns SwitchboardElementType entities. The property name drops the
    /// Switchboard prefix, so a search for a member named SwitchboardElementTypes finds nothing.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.RailCommand.SwitchboardElementType> ElementTypes { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.UserPanelViewport> UserPanelViewports { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.TrackLibraryPiece> TrackLibraryPieces { get; }

    // ===== Universal Decoder System =====
    DbSet<NorraTia.Domain.Entities.RailCommand.DecoderProfile> DecoderProfiles { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.FunctionTemplate> FunctionTemplates { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.RollingStockDecoder> RollingStockDecoders { get; }
    /// <summary>
    /// The property name and the element type share no words: rows here are EraPersonaAvatar
    /// entities from the nested namespace spelled on this line. Find this set by its element type,
    /// not by its property name.
    /// </summary>
    DbSet<Domain.Entities.Casey.EraPersonaAvatar> CaseyAvatarRegistry { get; }

    // ===== Prototype Equipment =====
    DbSet<Domain.Entities.PrototypeEquipment> PrototypeEquipment { get; }
    DbSet<Domain.Entities.PrototypeEquipmentAlias> PrototypeEquipmentAliases { get; }
    DbSet<Domain.Entities.PrototypeMergeReview> PrototypeMergeReviews { get; }

    // ===== Economy.* AI World System =====
    DbSet<NorraTia.Domain.Entities.Economy.ModeDefinition> ModeDefinitions { get; }
    DbSet<NorraTia.Domain.Entities.Economy.EconomyNode> EconomyNodes { get; }
    DbSet<NorraTia.Domain.Entities.Economy.EconomyEdge> EconomyEdges { get; }
    /// <summary>
    /// TransferArcs holds Economy TransferArc entities, EconomyTradeArcs at the end of the
    /// interface holds EconomyTradeArc entities, and TransferPoints holds RailCommand TransferPoint
    /// entities. These are three similar names for three separate sets with three element types.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.Economy.TransferArc> TransferArcs { get; }
    DbSet<NorraTia.Domain.Entities.Economy.NodeCapability> NodeCapabilities { get; }
    DbSet<NorraTia.Domain.Entities.Economy.Corporation> Corporations { get; }
    DbSet<NorraTia.Domain.Entities.Economy.EconomyIndustry> EconomyIndustries { get; }
    DbSet<NorraTia.Domain.Entities.Economy.IndustryCapability> IndustryCapabilities { get; }
    DbSet<NorraTia.Domain.Entities.Economy.IndustrySeasonalProfile> IndustrySeasonalProfiles { get; }
    DbSet<NorraTia.Domain.Entities.Economy.PopulationCenter> PopulationCenters { get; }
    DbSet<NorraTia.Domain.Entities.Economy.ShipmentLeg> ShipmentLegs { get; }
    DbSet<NorraTia.Domain.Entities.Economy.PassengerTrip> PassengerTrips { get; }
    DbSet<NorraTia.Domain.Entities.Economy.PassengerLeg> PassengerLegs { get; }
    DbSet<NorraTia.Domain.Entities.Economy.AggregateFlow> AggregateFlows { get; }
    DbSet<NorraTia.Domain.Entities.Economy.Carrier> Carriers { get; }
    DbSet<NorraTia.Domain.Entities.Economy.CarrierCorridor> CarrierCorridors { get; }
    DbSet<NorraTia.Domain.Entities.Economy.CarrierRateCard> CarrierRateCards { get; }
    DbSet<NorraTia.Domain.Entities.Economy.CarrierServiceQuality> CarrierServiceQualities { get; }
    DbSet<NorraTia.Domain.Entities.Economy.CarrierAssetPool> CarrierAssetPools { get; }
    DbSet<NorraTia.Domain.Entities.Economy.CarrierIdentity> CarrierIdentities { get; }
    DbSet<NorraTia.Domain.Entities.Economy.SystemRetentionPolicy> SystemRetentionPolicies { get; }
    DbSet<NorraTia.Domain.Entities.Economy.DataSourceRegistration> DataSourceRegistrations { get; }

    // ===== RCS Freight Ledger (settlement / IISS) =====
    DbSet<ShipmentLedger> ShipmentLedger { get; }

    // ===== Economy.Recovery — ISS / settlement layer =====
    DbSet<NorraTia.Domain.Entities.Economy.SettlementTariff> SettlementTariffs { get; }
    DbSet<IssSettlementBatch> IssSettlementBatches { get; }
    DbSet<IssSettlementLineItem> IssSettlementLineItems { get; }
    DbSet<IssSettlementLedgerSignature> IssSettlementLedgerSignatures { get; }
    DbSet<InterchangeAccount> InterchangeAccounts { get; }
    DbSet<NorraTia.Domain.Entities.Economy.SettlementDispute> SettlementDisputes { get; }
    /// <summary>
    /// TqiScores returns StateTqiScore entities. RailroadSites, RailDefectEras and
    /// RailDefectThresholds after it share the RailCommand.Engineering namespace, even though they
    /// are declared among the settlement sets.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.StateTqiScore> TqiScores { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.RailroadSite> RailroadSites { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.RailDefectEra> RailDefectEras { get; }
    DbSet<NorraTia.Domain.Entities.RailCommand.Engineering.RailDefectThreshold> RailDefectThresholds { get; }

    /// <summary>
    /// The current tenant ID from the authenticated user context.
    /// </summary>
    Guid? CurrentTenantId { get; }

    /// <summary>
    /// The current user ID from the authenticated user context.
    /// </summary>
    Guid? CurrentUserId { get; }

    /// <summary>
    /// Gives a set for any entity type, including generic helpers where the type is a parameter.
    /// The class constraint matches DbSet&lt;TEntity&gt;'s own constraint. On a DbContext,
    /// Set&lt;Organization&gt;() and the Organizations property reach the same entity type and the
    /// same change tracking. An entity staged through either one is written by the same
    /// SaveChangesAsync call.
    /// </summary>
    DbSet<TEntity> Set<TEntity>() where TEntity : class;
    /// <summary>
    /// Writes every change staged through the sets and Entry. The signature matches
    /// DbContext.SaveChangesAsync(CancellationToken), so a DbContext subclass satisfies it without
    /// an extra member. The int follows that method and counts the state entries written: staging
    /// one Add and two Remove calls on plain entities and then saving yields 3. Omitting the token
    /// passes default, which cannot be cancelled.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Compare this with DiscardPendingChanges, whose documented contract reverts staged edits
    /// while keeping already-loaded entities tracked. Callers that still need those entities
    /// tracked afterwards should call DiscardPendingChanges rather than this member.
    /// </summary>
    void ClearChangeTracker();
    /// <summary>
    /// Reverts the changes staged but not yet saved (added rows detached, modified and deleted rows
    /// back to their loaded values), and keeps the other tracked entities tracked.
    /// </summary>
    void DiscardPendingChanges();
    /// <summary>
    /// The change-tracking entry of <paramref name="entity"/>, to set its state or a property's value.
    /// </summary>
    Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;
    /// <summary>
    /// Bypasses the tenant and user slug content visibility filters for the duration
    /// of the returned IDisposable. Required for system scans and cross-tenant queries
    /// in automation handlers.
    /// </summary>
    IDisposable BeginSystemContentScope();
    /// <summary>
    /// Begins an EF Core SQL Server transaction scoped to this DbContext instance.
    /// All <see cref="SaveChangesAsync"/> calls made while the returned transaction
    /// is in scope reuse the same connection. Dispose / roll back if anything throws.
    /// </summary>
    Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Strategy-safe transaction wrapper. Opens a transaction via the SQL Server
    /// retrying execution strategy, runs <paramref name="action"/>, calls
    /// <see cref="SaveChangesAsync"/>, and commits or rolls back. Prefer this over
    /// <see cref="BeginTransactionAsync"/> for long-lived tick processors that
    /// tolerate transient connection failures.
    /// </summary>
    Task ExecuteInTransactionAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken = default);
    /// <summary>
    /// These four sets are declared after the unit-of-work members instead of in a section. Member
    /// order in an interface has no effect, so they behave like every other set.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.RailCommand.TrainRoute> TrainRoutes { get; }
    /// <summary>
    /// Orders returns the RailCommand Order type, spelled with its full namespace. It is a separate
    /// set with a separate element type from TrainOrders and from MarketplacePurchases.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.RailCommand.Order> Orders { get; }
    /// <summary>
    /// RollingStockHealth is unqualified, so it resolves through the using directives. It is a
    /// separate set from RollingStocks, so health rows are queried here and are not loaded along
    /// with the rolling stock unless a query asks for them.
    /// </summary>
    DbSet<RollingStockHealth> RollingStockHealth { get; }
    /// <summary>
    /// EconomyTradeArc is spelled with the full Economy namespace like the economy group's types,
    /// even though it is declared outside that group, and it is a different element type from
    /// TransferArc.
    /// </summary>
    DbSet<NorraTia.Domain.Entities.Economy.EconomyTradeArc> EconomyTradeArcs { get; }
}
