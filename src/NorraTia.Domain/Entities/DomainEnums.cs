/*
 * Defines the shared value sets for domain entities: plain enums, [Flags] enums combined with
 * bitwise OR, and static classes of string constants. Enum members without an explicit number take
 * their position from 0 in declaration order, so inserting or reordering members shifts the value
 * of every later member. Where a member is assigned another member's name, both names share one
 * number and cannot be told apart once reduced to that number. The string-constant classes hold
 * the literal text that string fields are compared against.
 */
namespace NorraTia.Domain.Entities
{
    public enum DriftReason
    {
        PositiveCoaching,
        HarshFeedback,
        LearningSpeedTrigger,
        PatternOfBehavior,
        Manual,
        EditorialOverride
    }

    public enum EdiDirection
    {
        Inbound,
        Outbound
    }

    public enum EdiEnvelopeStatus
    {
        Received,
        Acknowledged,
        Rejected,
        Settled
    }

    public enum EdiTransport
    {
        AS2,
        SFTP,
        HTTPS
    }

    public enum EdiX12Version
    {
        /// <summary>
        /// Each value equals its X12 version number, so casting V5030 to int gives 5030 and an int
        /// 4010 casts back to V4010.
        /// </summary>
        V4010 = 4010,
        V5030 = 5030,
        V6020 = 6020
    }

    public enum EmailFrequency
    {
        Immediate,
        Weekly,
        BiWeekly,
        Monthly,
        ImportantOnly
    }

    public enum EquipmentAssignmentStatus
    {
        OnLayout,
        InStorage,
        InTransit,
        OnLoan,
        BadOrdered,
        Staged,
        Idle
    }

    public enum EventType
    {
        /// <summary>
        /// Explicit numbers 0 to 9 with Other at 99 leave 10 to 98 unused, so a member added there
        /// changes no existing value.
        /// </summary>
        OpenHouse = 0,
        ClubMeeting = 1,
        OperatingSession = 2,
        TrainShow = 3,
        Workshop = 4,
        Swap = 5,
        Tour = 6,
        Virtual = 7,
        Social = 8,
        Meetup = 9,
        Other = 99
    }

    public enum ExhibitStatus
    {
        Draft,
        Active,
        Scheduled,
        Archived,
        Planning
    }

    /// <summary>
    /// Queued is 0, Processing 1, Completed 2 and Failed 3 by declaration order.
    /// </summary>
    public enum ExportJobState
    {
        Queued,
        Processing,
        Completed,
        Failed,
        /// <summary>
        /// Pending is an alias of Queued: both are 0, Enum.Parse of either name gives 0, and
        /// formatting the value 0 may print either name because they share a number.
        /// </summary>
        Pending = Queued
    }

    public enum ExportType
    {
        Inventory,
        PhotoMetadata,
        /// <summary>
        /// GDPRDataExport (2) and GdprDataExport (3) are separate members with different values,
        /// not aliases, so a switch over ExportType sees them as two cases.
        /// </summary>
        GDPRDataExport,
        GdprDataExport
    }

    public enum FinancialStateStatus
    {
        Open,
        Closed,
        Restated,
        Draft
    }

    /// <summary>
    /// Static string constants rather than an enum: a string property may hold any text, and only
    /// these three exact values match these names.
    /// </summary>
    public static class HintTypes
    {
        public const string General = "General";
        public const string Specific = "Specific";
        public const string Solution = "Solution";
    }

    public static class IdentifierTypes
    {
        public const string UPC = "UPC";
        public const string EAN = "EAN";
        public const string GTIN = "GTIN";
        public const string SKU = "SKU";
        public const string JAN = "JAN";
        public const string ASIN = "ASIN";
    }

    public enum IncidentChainStatus
    {
        Open,
        InResponse,
        Mitigated,
        Closed,
        Escalated
    }

    public enum IncidentChainStepType
    {
        OriginatingEvent,
        InspectionTriggered,
        EquipmentSidelined,
        ScheduleAdjusted,
        ShipmentDelayed,
        CustomerNotified,
        RegulatorReported,
        MediaIncident,
        RepairOrdered,
        RepairCompleted,
        SettlementClaim,
        InsuranceClaim,
        FineLevied,
        PolicyChange,
        TrainingTriggered,
        InitialIncident
    }

    public enum IncidentSeverity
    {
        Minor,
        Major,
        Critical,
        /// <summary>
        /// Values follow declaration order, so Warning (3), Info (4) and MinorInjury (5) sit
        /// numerically above Critical (2); a numeric comparison does not rank these by severity.
        /// </summary>
        Warning,
        Info,
        MinorInjury
    }

    public enum InspectionTriggerType
    {
        TimeBased,
        MileageBased,
        EventBased
    }

    public enum InterchangeProtocol
    {
        Edi417,
        JmriXml,
        CustomJson,
        Ccims5
    }

    public enum IssBatchStatus
    {
        Drafted,
        Submitted,
        Disputed,
        Cleared,
        Settled
    }

    public enum LayoutStatus
    {
        Planning,
        UnderConstruction,
        Operational,
        Renovation,
        Dismantled,
        Stored,
        Draft,
        Completed,
        InProgress
    }

    public static class LeaderboardTypes
    {
        public const string Daily = "Daily";
        public const string Weekly = "Weekly";
        public const string Monthly = "Monthly";
        public const string AllTime = "AllTime";
        public const string Streak = "Streak";
    }

    public enum LinkBlockingMode
    {
        BlockAll,
        WhitelistOnly,
        BlocklistOnly,
        AllowAll,
        OffPlatform,
        SmartFiltering,
        /// <summary>
        /// BlacklistOnly is an alias of BlocklistOnly, so both names are 2 and compare equal.
        /// </summary>
        BlacklistOnly = BlocklistOnly
    }

    public enum ListingCategory
    {
        Sale,
        Trade,
        Wanted
    }

    public enum ListingType
    {
        FixedPrice,
        Auction,
        BestOffer
    }

    public enum LocationDisplayLevel
    {
        None,
        StateOnly,
        CityState,
        FullAddress
    }

    /// <summary>
    /// Other is 99, leaving 8 to 98 free for new location types without moving any existing number.
    /// </summary>
    public enum LocationType
    {
        Room = 0,
        Cabinet = 1,
        Shelf = 2,
        Box = 3,
        DisplayCase = 4,
        Layout = 5,
        OffSite = 6,
        MuseumExhibit = 7,
        Other = 99
    }

    public enum MaintenancePhilosophy
    {
        Reactive,
        Scheduled,
        ConditionBased,
        Predictive,
        AIAssistedPredictive
    }

    public static class MatchMethods
    {
        public const string Auto = "Auto";
        public const string UserSelected = "UserSelected";
        public const string UserRejected = "UserRejected";
    }

    public enum MemberSearchVisibility
    {
        Disabled,
        ClubMembersOnly,
        AllAuthenticatedUsers,
        Public
    }

    public enum MessageType
    {
        Text,
        Image,
        File,
        Link,
        System,
        ListingReference,
        RollingStockReference,
        Attachment
    }

    public enum NetworkConnectionType
    {
        Staging,
        Interchange,
        Industry,
        Junction,
        Port,
        Unknown
    }

    public enum NewsletterFrequency
    {
        Daily,
        Weekly,
        BiWeekly,
        Monthly,
        OnlyImportant
    }

    public enum NewsletterSubscriptionStatus
    {
        Pending,
        Active,
        Paused,
        Unsubscribed,
        Bounced
    }

    /// <summary>
    /// Members are powers of two so they combine with bitwise OR; for example Events | Videos is 2
    /// + 4 = 6.
    /// </summary>
    [System.Flags]
    public enum NewsletterTopics
    {
        /// <summary>
        /// HasFlag(None) is true for every value, since any value ANDed with 0 equals 0.
        /// </summary>
        None = 0,
        BlogPosts = 1,
        Events = 2,
        Videos = 4,
        PhotoUpdates = 8,
        ConstructionProgress = 16,
        NewAcquisitions = 32,
        OperatingSessions = 64,
        /// <summary>
        /// All is 127, which is 1 + 2 + 4 + 8 + 16 + 32 + 64, exactly the seven topic bits; a new
        /// flag at 128 would not be included in All.
        /// </summary>
        All = 127
    }

    public enum NpcAuthorityLevel
    {
        Local,
        Division,
        SystemWide,
        Observational,
        Decisional
    }

    public enum OperationsIntegrationMode
    {
        FullDigital,
        Hybrid,
        PaperOps,
        Virtual,
        Live,
        Simulated,
        AirGapped
    }

    public enum OperatorRank
    {
        Trainee,
        Operator,
        Agent,
        Dispatcher,
        ChiefDispatcher,
        BrassPounder
    }

    public enum PerDiemPolicy
    {
        AarStandard,
        Negotiated,
        Waived,
        Honor
    }

    public enum PersonalityDimension
    {
        RiskTolerance,
        EfficiencyFocus,
        RuleAdherence,
        StressResistance,
        Cooperation,
        LearningSpeed
    }

    public static class PhysicsConstants
    {
        /// <summary>
        /// Used with the standard relation tractive effort (lb) = 375 × horsepower ÷ speed (mph);
        /// for example 3,000 hp at 30 mph gives 375 × 3000 ÷ 30 = 37,500 lb.
        /// </summary>
        public const double HorsepowerToTractiveEffort = 375.0;
        /// <summary>
        /// Pounds of resistance per ton for each percent of grade: a 100-ton train on a 1.5% grade
        /// gives 20 × 1.5 × 100 = 3,000 lb.
        /// </summary>
        public const double GradeResistancePerPercentLbPerTon = 20.0;
        /// <summary>
        /// Pounds of resistance per ton for each degree of curvature: a 100-ton train on a
        /// 10-degree curve gives 0.8 × 10 × 100 = 800 lb.
        /// </summary>
        public const double CurveResistancePerDegreeLbPerTon = 0.8;
    }

    public enum PlatformBlogCategory
    {
        News,
        Product,
        Tutorial,
        Industry,
        CaseStudy,
        Company,
        Technical,
        Tips,
        Events
    }

    public enum PrivacyLevel
    {
        Public,
        FollowersOnly,
        FriendsOnly,
        Private
    }

    public enum ProfanityFilterMode
    {
        Block,
        ReplaceWithAsterisks,
        RequireManualReview,
        Warn,
        Flag,
        Autoblock,
        Filter
    }

    public enum ReactionType
    {
        Signal,
        Admire,
        Celebrate,
        Support,
        Insightful,
        Curious,
        Light
    }

    public enum ReportStatus
    {
        Pending,
        UnderReview,
        Resolved,
        Dismissed,
        Escalated,
        UnderAppeal,
        Overturned,
        AppealDenied,
        AppealApproved,
        AppealRejected,
        Reviewed,
        Confirmed
    }

    public enum RetrospectiveStatus
    {
        Draft,
        Published,
        Archived
    }

    /// <summary>
    /// Upper-case literals; C# string equality is case-sensitive, so "allowed" does not equal
    /// Allowed.
    /// </summary>
    public static class RobotsStatus
    {
        public const string Allowed = "ALLOWED";
        public const string Disallowed = "DISALLOWED";
        public const string Unknown = "UNKNOWN";
    }

    public enum RsvpStatus
    {
        Pending,
        Confirmed,
        Waitlisted,
        Cancelled,
        NoShow,
        Attending
    }

    public static class ScrapingPriority
    {
        public const string High = "HIGH";
        public const string Medium = "MEDIUM";
        public const string Low = "LOW";
    }

    public enum SectionType
    {
        Welcome,
        About,
        PhotoGallery,
        RosterShowcase,
        LayoutInfo,
        Videos,
        BlogUpdates,
        Events,
        VisitorInfo,
        Custom,
        Statistics,
        Timeline,
        Downloads,
        Links,
        Contact,
        Guestbook,
        Wishlist,
        Gallery,
        RollingStock,
        Layout,
        Info
    }

    public enum ShipmentEventType
    {
        Originated,
        LoadedOnConveyance,
        DepartedNode,
        ArrivedNode,
        CustodyTransferred,
        HandedOffTo,
        CustomsCleared,
        CustomsHeld,
        Delivered,
        Damaged,
        Lost,
        Cancelled,
        Decomposed,
        Combined,
        Bridged,
        RoutePlanned,
        BridgedShipmentEvent,
        Created
    }

    public enum ShipmentStatus
    {
        Originated,
        InTransit,
        InCustody,
        Detained,
        Delivered,
        LostOrDamaged,
        Cancelled,
        Denied,
        OutOfNetwork,
        Outbound
    }

    public enum StreakWagerStatus
    {
        Active,
        Won,
        Lost,
        Cancelled
    }

    public static class StudyGroupRole
    {
        public const string Owner = "Owner";
        public const string Admin = "Admin";
        public const string Member = "Member";
    }

    public static class StudyGroupStatus
    {
        public const string Active = "Active";
        public const string Archived = "Archived";
        public const string Full = "Full";
    }

    /// <summary>
    /// Same layout as NewsletterTopics: seven power-of-two flags from 1 to 64, with All = 127
    /// covering exactly those bits.
    /// </summary>
    [System.Flags]
    public enum SubscriptionCategories
    {
        None = 0,
        BlogPosts = 1,
        ProductUpdates = 2,
        Tips = 4,
        IndustryNews = 8,
        Events = 16,
        Promotions = 32,
        Announcements = 64,
        All = 127,
        /// <summary>
        /// Blog is an alias of BlogPosts, so both are 1 and a value set through either name tests
        /// equal to the other.
        /// </summary>
        Blog = BlogPosts
    }

    public enum SubscriptionSource
    {
        Blog,
        LandingPage,
        PricingPage,
        Footer,
        Popup,
        Registration,
        Waitlist,
        Referral,
        Event,
        Import,
        Api
    }

    public enum SystemRulebookStatus
    {
        Draft,
        Published,
        Superseded
    }

    /// <summary>
    /// Other is 99, so the gap from 10 to 98 holds no members.
    /// </summary>
    public enum TourPointType
    {
        Overview = 0,
        Station = 1,
        Yard = 2,
        Industry = 3,
        Scenic = 4,
        Bridge = 5,
        Tunnel = 6,
        ControlPanel = 7,
        Workshop = 8,
        Storage = 9,
        Other = 99
    }

    /// <summary>
    /// Both (2) and Bidirectional (3) are distinct values, so code testing for one does not match
    /// the other.
    /// </summary>
    public enum TrafficDirection
    {
        Inbound,
        Outbound,
        Both,
        Bidirectional
    }

    public enum TransactionStatus
    {
        Pending,
        Processing,
        Completed,
        Cancelled,
        Refunded
    }

    public enum TransactionType
    {
        Payment,
        Refund,
        Credit,
        FailedPayment,
        MarketplaceSale,
        MarketplacePurchase,
        Charge,
        Failed
    }

    public enum TransferRequestStatus
    {
        Pending,
        Accepted,
        Declined,
        Cancelled,
        Expired
    }

    public enum TransferType
    {
        Gift,
        Trade,
        DirectTransfer,
        Transfer
    }

    public static class VerificationMethod
    {
        public const string RobotsTxt = "ROBOTS_TXT";
        public const string TosReview = "TOS_REVIEW";
        public const string ExplicitConsent = "EXPLICIT_CONSENT";
        public const string Automated = "AUTOMATED";
    }

    /// <summary>
    /// Explicit numbers 0 to 8 with Other at 99; VideoPlatform below uses the same pattern with
    /// Custom at 99.
    /// </summary>
    public enum VideoCategory
    {
        LayoutTour = 0,
        OperatingSession = 1,
        ConstructionProgress = 2,
        Tutorial = 3,
        Review = 4,
        ShowCoverage = 5,
        Interview = 6,
        Documentary = 7,
        Other = 99
    }

    public enum VideoPlatform
    {
        YouTube = 0,
        Vimeo = 1,
        Facebook = 2,
        Custom = 99
    }

    /// <summary>
    /// By declaration order Express is 0 and Standard is 6; Normal (5) and Standard (6) are
    /// different values.
    /// </summary>
    public enum WaybillPriority
    {
        Express,
        Priority,
        Manifest,
        Local,
        Low,
        Normal,
        Standard
    }

    public enum WaybillStatus
    {
        Pending,
        Assigned,
        InTransit,
        Delivered,
        Completed,
        Cancelled,
        Active,
        Approved,
        Open,
        /// <summary>
        /// Complete is an alias of Completed (4) and Draft of Pending (0), so a waybill set to
        /// Draft compares equal to Pending and formatting may print either name.
        /// </summary>
        Complete = Completed,
        Draft = Pending
    }

    public static class WebsiteStatus
    {
        public const string Online = "ONLINE";
        public const string Offline = "OFFLINE";
        public const string Unknown = "UNKNOWN";
    }

    public enum WhitelistedDomainCategory
    {
        Trusted,
        ModelRailroading,
        Social,
        Commerce,
        News,
        Other
    }

    public enum WireType
    {
        Standard,
        Bulletin,
        Flash,
        OS,
        Call,
        Blast,
        Spark,
        Broadcast,
        RailroadHistory,
        Exo,
        Wire,
        Weather
    }
}
