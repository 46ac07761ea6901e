/*
 * Exposes typed DbSet roots to EF Core. Each public DbSet property adds its entity type to the
 * model and gives callers a starting point for LINQ queries and for Add or Remove, which
 * SaveChanges then writes. The context derives from IdentityDbContext with ApplicationUser,
 * IdentityRole<Guid> and a Guid key, so the Identity user and role tables sit in the same model
 * and database as these sets. All sets belong to one context instance, so changes staged on
 * several of them are written by a single SaveChanges call. On relational providers that call runs
 * inside one transaction when none is already open.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Operations.Npc;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Entities.Dpp;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Infrastructure.Data;

public partial class TenantDbContext : IdentityDbContext<ApplicationUser, IdentityRole<Guid>, Guid>, IApplicationDbContext
{
    // Club feature tables.
    public DbSet<ChatMessage> ChatMessages { get; set; }
    /// <summary>
    /// Under EF Core conventions each property name becomes the default table name unless mapping
    /// configuration sets another. Renaming a property here can therefore change the table the
    /// model expects, and the same holds for every set below.
    /// </summary>
    public DbSet<PrivateWire> PrivateWires { get; set; }
    /// <summary>
    /// None of these properties has an initializer. The DbContext base constructor assigns a set
    /// instance to each public settable DbSet property, so they are usable as soon as the context
    /// is constructed.
    /// </summary>
    public DbSet<AiChatConversation> AiChatConversations { get; set; }
    public DbSet<AiChatMessage> AiChatMessages { get; set; }
    public DbSet<KnowledgeBaseDocument> KnowledgeBaseDocuments { get; set; }
    public DbSet<KnowledgeBaseChunk> KnowledgeBaseChunks { get; set; }
    public DbSet<ClubPost> ClubPosts { get; set; }
    public DbSet<ClubPostComment> ClubPostComments { get; set; }
    public DbSet<ClubPostLike> ClubPostLikes { get; set; }
    public DbSet<ClubEvent> ClubEvents { get; set; }
    public DbSet<ClubEventAttendee> ClubEventAttendees { get; set; }
    public DbSet<ClubChatMessage> ClubChatMessages { get; set; }
    public DbSet<ClubCommittee> ClubCommittees { get; set; }
    public DbSet<CommitteeMembership> CommitteeMemberships { get; set; }
    public DbSet<MuseumDepartment> MuseumDepartments { get; set; }
    /// <summary>
    /// This property has the same name as its entity type, VolunteerHours. C# allows this: inside
    /// the class the bare name binds to the property, while lookups that only make sense on the
    /// type still reach the type. The same pattern appears below for SimEpisodeRegionalWeather,
    /// NpcSessionMemory, NpcRoleSkillBaseline, UserPoints, AssetMergeHistory, SignalStateHistory,
    /// HardwareProductCatalog, UserOnboardingProgress, UserWalkthroughProgress and
    /// DppCampaignMetrics. Their singular table names follow from the property names.
    /// </summary>
    public DbSet<VolunteerHours> VolunteerHours { get; set; }
    public DbSet<DocentShift> DocentShifts { get; set; }
    public DbSet<UserMuseumFavorite> UserMuseumFavorites { get; set; }
    public DbSet<ForumCategory> ForumCategories { get; set; }
    public DbSet<ForumThread> ForumThreads { get; set; }
    public DbSet<ForumReply> ForumReplies { get; set; }
    public DbSet<ThreadLike> ThreadLikes { get; set; }
    public DbSet<PushSubscription> PushSubscriptions { get; set; }
    public DbSet<ModerationQueueItem> ModerationQueueItems { get; set; }
    public DbSet<ModerationActionLog> ModerationActionLogs { get; set; }
    public DbSet<ContentFlag> ContentFlags { get; set; }
    public DbSet<DashboardMetricsSnapshot> DashboardMetricsSnapshots { get; set; }
    public DbSet<LoanPayment> LoanPayments { get; set; }
    public DbSet<UserPreference> UserPreferences { get; set; }
    public DbSet<UserColumnPreference> UserColumnPreferences { get; set; }
    public DbSet<EmailTemplate> EmailTemplates { get; set; }
    public DbSet<EmailTemplateVersion> EmailTemplateVersions { get; set; }
    public DbSet<EmailLog> EmailLogs { get; set; }
    public DbSet<RailroadProfile> RailroadProfiles { get; set; }
    public DbSet<LayoutIndustry> LayoutIndustries { get; set; }
    public DbSet<UserOperationsProfile> UserOperationsProfiles { get; set; }
    public DbSet<OperatorCertification> OperatorCertifications { get; set; }
    public DbSet<Train> Trains { get; set; }
    public DbSet<OperationsSchedule> OperationsSchedules { get; set; }
    public DbSet<LayoutTrackSegment> LayoutTrackSegments { get; set; }
    public DbSet<LayoutTurnout> LayoutTurnouts { get; set; }
    public DbSet<OperationsMacro> OperationsMacros { get; set; }
    public DbSet<OperationsTimetable> OperationsTimetables { get; set; }
    public DbSet<TrainConsist> TrainConsists { get; set; }
    public DbSet<LocomotiveConsist> LocomotiveConsists { get; set; }
    public DbSet<LocomotiveConsistMember> LocomotiveConsistMembers { get; set; }
    public DbSet<LayoutSensor> LayoutSensors { get; set; }
    public DbSet<LayoutSignalHead> LayoutSignalHeads { get; set; }
    public DbSet<LayoutSignalMast> LayoutSignalMasts { get; set; }
    public DbSet<LayoutLight> LayoutLights { get; set; }
    public DbSet<LayoutReporter> LayoutReporters { get; set; }
    public DbSet<LayoutMemory> LayoutMemories { get; set; }
    public DbSet<LayoutSection> LayoutSections { get; set; }
    public DbSet<LayoutTransit> LayoutTransits { get; set; }
    public DbSet<LayoutRoute> LayoutRoutes { get; set; }
    public DbSet<LayoutNetworkConnection> LayoutNetworkConnections { get; set; }
    public DbSet<LayoutTrafficProfile> LayoutTrafficProfiles { get; set; }
    public DbSet<LayoutEquipmentAssignment> LayoutEquipmentAssignments { get; set; }
    public DbSet<Waybill> Waybills { get; set; }
    public DbSet<WaybillStep> WaybillSteps { get; set; }
    public DbSet<CarCard> CarCards { get; set; }
    public DbSet<BadOrderOverlay> BadOrderOverlays { get; set; }
    public DbSet<EmptyCarOrder> EmptyCarOrders { get; set; }
    public DbSet<SpecialWaybill> SpecialWaybills { get; set; }
    public DbSet<UnitTrain> UnitTrains { get; set; }
    public DbSet<MineBlockCard> MineBlockCards { get; set; }
    public DbSet<LocomotiveCard> LocomotiveCards { get; set; }
    public DbSet<SavedLayoutState> SavedLayoutStates { get; set; }
    public DbSet<CalibrationRun> CalibrationRuns { get; set; }
    /// <summary>
    /// EF Core scans these properties when it first builds the model for this context type and then
    /// caches that model. A set added or removed here takes effect when the application next
    /// starts, not per context instance.
    /// </summary>
    public DbSet<IndustryProduction> IndustryProductions { get; set; }

    // Operations Simulator data model.
    public DbSet<SimCommodityType> SimCommodityTypes { get; set; }
    public DbSet<SimCommodityEraVolume> SimCommodityEraVolumes { get; set; }
    public DbSet<SimCommoditySeasonalFactor> SimCommoditySeasonalFactors { get; set; }
    public DbSet<SimCommodityRegionalFactor> SimCommodityRegionalFactors { get; set; }
    public DbSet<SimTrafficRegion> SimTrafficRegions { get; set; }
    public DbSet<SimCountryProfile> SimCountryProfiles { get; set; }
    public DbSet<SimPassengerService> SimPassengerServices { get; set; }
    public DbSet<SimPassengerTimetable> SimPassengerTimetables { get; set; }
    public DbSet<SimMixedTrafficCorridor> SimMixedTrafficCorridors { get; set; }
    public DbSet<SimEra> SimEras { get; set; }
    public DbSet<SimEpisode> SimEpisodes { get; set; }
    public DbSet<SimEpisodeSchedule> SimEpisodeSchedules { get; set; }
    public DbSet<SimEpisodeCommodityMultiplier> SimEpisodeCommodityMultipliers { get; set; }
    public DbSet<SimEpisodeRegionalWeather> SimEpisodeRegionalWeather { get; set; }
    public DbSet<SimEpisodeEvent> SimEpisodeEvents { get; set; }
    public DbSet<SimEpisodeTechnology> SimEpisodeTechnologies { get; set; }
    public DbSet<SimEpisodeRoleChallenge> SimEpisodeRoleChallenges { get; set; }
    public DbSet<SimEraWorldState> SimEraWorldStates { get; set; }
    public DbSet<SimLoad> SimLoads { get; set; }
    /// <summary>
    /// By default, queries through any set track the returned entities in this context. Read-only
    /// listings over large sets can use AsNoTracking so the change tracker does not hold every
    /// returned row until the context is disposed.
    /// </summary>
    public DbSet<SimLoadEvent> SimLoadEvents { get; set; }
    public DbSet<OperatingSession> OperatingSessions { get; set; }
    public DbSet<SessionParticipant> SessionParticipants { get; set; }
    public DbSet<CapturedFormEntry> CapturedFormEntries { get; set; }
    public DbSet<JobAssignment> JobAssignments { get; set; }
    public DbSet<NpcPersona> NpcPersonas { get; set; }

    // Operations Sim multi-NPC board.
    public DbSet<NpcSessionConversation> NpcSessionConversations { get; set; }
    public DbSet<NpcSessionMessage> NpcSessionMessages { get; set; }
    public DbSet<NpcSessionAssignment> NpcSessionAssignments { get; set; }
    public DbSet<NpcSessionSkill> NpcSessionSkills { get; set; }
    public DbSet<NpcSessionSubagent> NpcSessionSubagents { get; set; }
    public DbSet<NpcSessionMemory> NpcSessionMemory { get; set; }
    /// <summary>
    /// The property name NpcEvolutionLog differs from its entity type NpcEvolutionGeneration. The
    /// default table name and context-level access follow NpcEvolutionLog, while code that builds
    /// or configures rows uses NpcEvolutionGeneration, so a change to this set means searching for
    /// both names.
    /// </summary>
    public DbSet<NpcEvolutionGeneration> NpcEvolutionLog { get; set; }
    public DbSet<NpcRoleSkillBaseline> NpcRoleSkillBaseline { get; set; }

    // Certification Training System.
    public DbSet<CertificationDefinition> CertificationDefinitions { get; set; }
    public DbSet<CertificationModule> CertificationModules { get; set; }
    public DbSet<Certificate> Certificates { get; set; }
    public DbSet<CertificationExam> CertificationExams { get; set; }
    public DbSet<ModuleProgress> ModuleProgresses { get; set; }

    // Certification Training System — question banks, streaks, learners and study groups.
    public DbSet<CertificationQuestionBank> CertificationQuestionBanks { get; set; }
    public DbSet<LearningStreak> LearningStreaks { get; set; }
    public DbSet<TrainingXpLog> TrainingXpLogs { get; set; }
    /// <summary>
    /// Find on a set first looks up the primary key among entities this context already tracks, and
    /// queries the database only when none matches. Repeated lookups of one key within a context
    /// therefore return the same instance without another round trip.
    /// </summary>
    public DbSet<LearnerProfile> LearnerProfiles { get; set; }
    public DbSet<KnowledgeStrength> KnowledgeStrengths { get; set; }
    public DbSet<TrainingChallenge> TrainingChallenges { get; set; }
    public DbSet<TrainingStudyGroup> TrainingStudyGroups { get; set; }
    public DbSet<TrainingStudyGroupMember> TrainingStudyGroupMembers { get; set; }

    // Certification Training System — custom training programs.
    public DbSet<CustomTrainingProgram> CustomTrainingPrograms { get; set; }
    public DbSet<CustomTrainingModule> CustomTrainingModules { get; set; }
    public DbSet<CustomTrainingQuestion> CustomTrainingQuestions { get; set; }

    // Tag system.
    public DbSet<TagDefinition> TagDefinitions { get; set; }
    /// <summary>
    /// Update on a set marks the entity, and the graph reachable from it, as Modified, so every
    /// mapped column is written. Changing properties on an entity already tracked writes only the
    /// columns that actually changed.
    /// </summary>
    public DbSet<TagValue> TagValues { get; set; }
    public DbSet<EntityTag> EntityTags { get; set; }

    // Daily Puzzle.
    public DbSet<PuzzleTemplate> PuzzleTemplates { get; set; }
    public DbSet<OperationsDaily> OperationsDailies { get; set; }
    public DbSet<DailyPuzzleAttempt> DailyPuzzleAttempts { get; set; }
    public DbSet<PuzzleStreak> PuzzleStreaks { get; set; }
    public DbSet<StreakWager> StreakWagers { get; set; }
    public DbSet<PuzzleLeaderboardEntry> PuzzleLeaderboardEntries { get; set; }
    public DbSet<PuzzleHint> PuzzleHints { get; set; }
    public DbSet<PuzzleHintUsage> PuzzleHintUsages { get; set; }

    // Achievements and points.
    public DbSet<Achievement> Achievements { get; set; }
    public DbSet<UserAchievement> UserAchievements { get; set; }
    public DbSet<UserPoints> UserPoints { get; set; }

    // Duplicate merge history.
    public DbSet<AssetMergeHistory> AssetMergeHistory { get; set; }

    // Per-field changes made during a merge.
    public DbSet<AssetMergeFieldChange> AssetMergeFieldChanges { get; set; }

    // Export and import data model.
    public DbSet<ExportJob> ExportJobs { get; set; }
    public DbSet<GeneratedDocument> GeneratedDocuments { get; set; }
    public DbSet<ImportLog> ImportLogs { get; set; }
    public DbSet<ExportTemplate> ExportTemplates { get; set; }

    // Signaling.
    public DbSet<SignalingSystem> SignalingSystems { get; set; }
    public DbSet<PrototypeSignalAspect> PrototypeSignalAspects { get; set; }
    public DbSet<SignalProgressionRule> SignalProgressionRules { get; set; }
    public DbSet<SpeedDefinition> SpeedDefinitions { get; set; }
    public DbSet<SignalStateHistory> SignalStateHistory { get; set; }
    public DbSet<Interlocking> Interlockings { get; set; }
    public DbSet<InterlockingRoute> InterlockingRoutes { get; set; }
    public DbSet<CustomSignalingRule> CustomSignalingRules { get; set; }

    // Human flagmen.
    public DbSet<Flagman> Flagmen { get; set; }

    // RailCommand layout rulesets.
    public DbSet<LayoutRuleset> LayoutRulesets { get; set; }

    // Crew management.
    public DbSet<CrewMember> CrewMembers { get; set; }
    /// <summary>
    /// Remove on a set only marks the entity Deleted in the change tracker. The row stays in the
    /// database, and still comes back from queries, until SaveChanges runs on this context.
    /// </summary>
    public DbSet<CrewAssignment> CrewAssignments { get; set; }
    public DbSet<CrewChangePoint> CrewChangePoints { get; set; }

    // Block-detection hardware catalog and driver letters.
    public DbSet<HardwareProductCatalog> HardwareProductCatalog { get; set; }
    public DbSet<HardwareDriverLetter> HardwareDriverLetters { get; set; }

    // Anonymous public sharing.
    public DbSet<PublicAccessToken> PublicAccessTokens { get; set; }

    // Bug reports.
    public DbSet<BugReport> BugReports { get; set; }
    public DbSet<BugReportVote> BugReportVotes { get; set; }
    public DbSet<BugReportFollower> BugReportFollowers { get; set; }
    public DbSet<BugReportComment> BugReportComments { get; set; }

    // Feature-request board.
    public DbSet<FeatureRequest> FeatureRequests { get; set; }
    /// <summary>
    /// LINQ queries against a set always go to the database. An entity added through FeatureVotes,
    /// for example, is not returned by a query on the same set until SaveChanges has run. Find and
    /// the set's Local view do see such added but unsaved entities.
    /// </summary>
    public DbSet<FeatureVote> FeatureVotes { get; set; }
    public DbSet<FeatureComment> FeatureComments { get; set; }

    // Survey responses.
    public DbSet<SurveyResponse> SurveyResponses { get; set; }

    // Batch 3D asset generation.
    public DbSet<Model3DGenerationBatch> Model3DGenerationBatches { get; set; }
    public DbSet<Model3DGenerationBatchItem> Model3DGenerationBatchItems { get; set; }

    // User help system.
    public DbSet<HelpArticle> HelpArticles { get; set; }
    public DbSet<UserOnboardingProgress> UserOnboardingProgress { get; set; }
    public DbSet<UserWalkthroughProgress> UserWalkthroughProgress { get; set; }

    // Digital Product Passport.
    public DbSet<DppPlatformConnection> DppPlatformConnections { get; set; }
    public DbSet<DppAsset> DppAssets { get; set; }
    public DbSet<DppAssetFolder> DppAssetFolders { get; set; }
    public DbSet<DppAssetTag> DppAssetTags { get; set; }
    public DbSet<DppAssetGroup> DppAssetGroups { get; set; }
    public DbSet<DppAssetGroupAsset> DppAssetGroupAssets { get; set; }
    public DbSet<DppBrandKit> DppBrandKits { get; set; }
    public DbSet<DppBrandColor> DppBrandColors { get; set; }
    public DbSet<DppBrandTypography> DppBrandTypographies { get; set; }
    public DbSet<DppCampaign> DppCampaigns { get; set; }
    public DbSet<DppCampaignPlatform> DppCampaignPlatforms { get; set; }
    public DbSet<DppCampaignCreative> DppCampaignCreatives { get; set; }
    public DbSet<DppCampaignMetrics> DppCampaignMetrics { get; set; }
    public DbSet<DppSocialPost> DppSocialPosts { get; set; }
    public DbSet<DppClick> DppClicks { get; set; }
    public DbSet<DppConversion> DppConversions { get; set; }
    public DbSet<DppSocialPostPlatform> DppSocialPostPlatforms { get; set; }
    public DbSet<DppContentCalendar> DppContentCalendars { get; set; }
    /// <summary>
    /// A new entity type joins the model as soon as a DbSet for it is declared here. Its key and
    /// relationships are inferred by convention unless explicit configuration overrides them; for
    /// example, a property named Id, or the type name followed by Id, becomes the key. The database
    /// schema does not change until it is updated to match the model.
    /// </summary>
    public DbSet<DppCollaborator> DppCollaborators { get; set; }
}
