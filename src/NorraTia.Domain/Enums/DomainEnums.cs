/*
 * Declares application-wide enums and string-constant classes in a file-scoped namespace. Several
 * enums start at 1 or use explicit numbers with gaps, so default(T), which is 0, may match no
 * member, and values need not follow declaration order. The two [Flags] enums for API keys combine
 * bits, with composite members precomputed as sums. AcquisitionMethod carries Display attributes,
 * which the DataAnnotations import supplies.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Enums;

public enum AbTestWinningMetric
{
    OpenRate,
    ClickRate,
    ClickToOpenRate,
    ConversionRate
}

/// <summary>
/// Trialing (1) and Trial (6) are different values, as are the other members by declaration order.
/// </summary>
public enum AccountStatus
{
    Active,
    Trialing,
    TrialExpired,
    Frozen,
    Suspended,
    Cancelled,
    Trial,
    PendingDeletion
}

public enum AchievementCategory
{
    Sessions,
    Streaks,
    Points,
    Certifications,
    DailyPuzzles,
    Social,
    Special,
    Founding
}

/// <summary>
/// Numbered 1 to 5 in ascending rarity, so Legendary &gt; Rare compares true and
/// default(AchievementRarity), 0, matches no member.
/// </summary>
public enum AchievementRarity
{
    Common = 1,
    Uncommon = 2,
    Rare = 3,
    Epic = 4,
    Legendary = 5
}

public enum AcquisitionMethod
{
    [Display(Name = "Purchase")]
    Purchase = 0,
    [Display(Name = "Inheritance")]
    Inheritance = 1,
    [Display(Name = "Gift")]
    Gift = 2,
    [Display(Name = "Trade")]
    Trade = 3,
    [Display(Name = "Consignment")]
    Consignment = 4,
    [Display(Name = "Loan")]
    Loan = 5,
    /// <summary>
    /// TradeIn has no Display attribute, so a reflection lookup of its DisplayAttribute finds none,
    /// while every other member carries one.
    /// </summary>
    TradeIn = 6,
    [Display(Name = "Other")]
    Other = 99
}

public enum AnalysisType
{
    SingleSideView,
    MultiAngle6Photo,
    Museum20Photo,
    InitialScan
}

/// <summary>
/// Read, Write and Delete are bits 1, 2 and 4; ReadWrite is 1 | 2 = 3 and Full is 1 | 2 | 4 = 7, so
/// Full.HasFlag(Delete) is true while ReadWrite.HasFlag(Delete) is false.
/// </summary>
[Flags]
public enum ApiKeyAccessLevel
{
    None = 0,
    Read = 1,
    Write = 2,
    Delete = 4,
    Full = 7,
    ReadWrite = 3
}

/// <summary>
/// Nine single-bit sections from 1 to 256; All is 511, their sum, and Inventory | Dpp, for example,
/// is 1 + 32 = 33.
/// </summary>
[Flags]
public enum ApiKeyFeatureSection
{
    None = 0,
    Inventory = 1,
    Telegraph = 2,
    Marketplace = 4,
    Valuations = 8,
    Clubs = 16,
    Dpp = 32,
    Operations = 64,
    Wishlist = 128,
    PrivateWire = 256,
    All = 511
}

/// <summary>
/// Numbered 1 to 11 without [Flags], so each scope is a single code rather than a bit, and 0 names
/// no scope.
/// </summary>
public enum ApiKeyScope
{
    ReadOnly = 1,
    InventoryAccess = 2,
    MarketplaceAccess = 3,
    PhotoAccess = 4,
    FullAccess = 5,
    JMRIIntegration = 6,
    MobileApp = 7,
    ThirdPartyIntegration = 8,
    McpAccess = 9,
    ReadWrite = 10,
    DesktopServiceOperations = 11
}

/// <summary>
/// Distinct from the Moderation namespace's AppealStatus: here 3 is Rejected and 4
/// PartiallyApproved, where that enum has Denied and Escalated, so converting between them by
/// number changes meaning.
/// </summary>
public enum AppealStatus
{
    Pending,
    UnderReview,
    Approved,
    Rejected,
    PartiallyApproved
}

/// <summary>
/// Values 1 to 31 plus Unknown at 99; similar names such as CC_BY (3), CreativeCommonsBy (22), CCBY
/// (27) and CCBy (30) are different numbers, so equality checks treat them as different rights.
/// </summary>
public enum ArchiveContentRights
{
    PublicDomain = 1,
    CC0 = 2,
    CC_BY = 3,
    CC_BY_SA = 4,
    CC_BY_NC = 5,
    CC_BY_NC_SA = 6,
    CC_BY_ND = 7,
    CC_BY_NC_ND = 8,
    InCopyright = 9,
    InCopyrightEducational = 10,
    RightsReservedFreeAccess = 11,
    CopyrightNotEvaluated = 12,
    NoKnownCopyright = 13,
    InCopyleft_EducationalUse = 14,
    NoneApply = 15,
    NoCopyrightOther = 16,
    RightsReserved = 17,
    CreativeCommonsZero = 18,
    CreativeCommonsBySa = 19,
    CreativeCommonsByNcSa = 20,
    CreativeCommonsByNc = 21,
    CreativeCommonsBy = 22,
    Custom = 23,
    CCBYSA = 24,
    CCBYNCSA = 25,
    CCBYNC = 26,
    CCBY = 27,
    CCBySa = 28,
    CCByNc = 29,
    CCBy = 30,
    Protected = 31,
    Unknown = 99
}

public enum ArchiveContentUsage
{
    FullUse = 1,
    AttributionRequired = 2,
    LinkOnly = 3,
    MetadataOnly = 4,
    Restricted = 5,
    FreeToUse = 6,
    FreeWithAttribution = 7,
    NoDerivatives = 8,
    NonCommercialOnly = 9,
    EducationalOnly = 10,
    RestrictedUse = 11,
    RestrictedByCountry = 12,
    FreeUse = 13,
    FreeUseWithAttribution = 14,
    ThumbnailOnly = 15,
    ContextLink = 16,
    NonCommercial = 17,
    ReferenceOnly = 18,
    FullImport = 19
}

/// <summary>
/// Numbered from 1, so 0 matches no region.
/// </summary>
public enum ArchiveRegion
{
    NorthAmerica = 1,
    Europe = 2,
    UnitedKingdom = 3,
    Germany = 4,
    France = 5,
    Japan = 6,
    AsiaPacific = 7,
    Global = 8,
    US = 9,
    Paris = 10,
    Canada = 11,
    Australia = 12
}

public enum ArchiveType
{
    Document,
    Photo,
    Blueprint,
    Map,
    Timetable,
    Artifact,
    Ephemera,
    Audio,
    Video,
    Book,
    Magazine,
    Report,
    Other,
    Image,
    Text,
    Physical,
    Newspaper,
    HistoricalPhoto
}

public enum AspectParadigm
{
    SpeedBased,
    RouteBased,
    Hybrid,
    CarriageMovement3Aspect,
    StateCab5Aspect
}

public enum BatchCatalogItemStatus
{
    Pending,
    Uploaded,
    Analyzing,
    Completed,
    Failed,
    Skipped,
    Processing,
    InProgress,
    PhotoUploaded,
    PreviewCreated,
    Confirmed,
    AgentCompleted
}

public enum BatchCatalogStatus
{
    Created,
    Uploading,
    Processing,
    Completed,
    Failed,
    Cancelled,
    Draft,
    Pending,
    Queued,
    PartiallyCompleted
}

public enum BlockMarkerType
{
    Stop,
    SpeedRestriction,
    Route,
    Boundary,
    Signal
}

public enum CapstoneStatus
{
    NotStarted,
    ProposalSubmitted,
    InProgress,
    UnderReview,
    Completed,
    RequiresRevision
}

/// <summary>
/// Inactive is 99 but declared between Classified (18) and Produced (19); the explicit numbers, not
/// the listed order, fix each value, and 0 is unnamed.
/// </summary>
public enum CarCardStatus
{
    Active = 1,
    InTransit = 2,
    Spotted = 3,
    InYard = 4,
    SetOut = 5,
    BadOrder = 6,
    Unknown = 7,
    Scrapped = 8,
    NeedsSpotting = 9,
    StaleInactive = 10,
    Empty = 11,
    OutOfService = 12,
    Loaded = 13,
    Loading = 14,
    Available = 15,
    Staged = 16,
    PreClassified = 17,
    Classified = 18,
    Inactive = 99,
    Produced = 19,
    Archived = 20
}

public enum CarrierAssetType
{
    Locomotive = 1,
    BoxCar = 2,
    TankCar = 3,
    HopperCar = 4,
    Container = 5,
    Trailer = 6,
    Vessel = 7,
    Aircraft = 8,
    PipelineSegment = 9
}

public enum CarrierInterchangeRequestStatus
{
    Pending = 1,
    Approved = 2,
    Denied = 3
}

/// <summary>
/// No member has the value 3, so the sequence jumps from Rapid (2) to Telegram (4); without
/// [Flags], Batch | Rapid gives the unnamed 3.
/// </summary>
public enum CatalogMode
{
    Batch = 1,
    Rapid = 2,
    Telegram = 4,
    BatchUpload = 5,
    RapidTripmanCapture = 6,
    RapidCapture = 7,
    TelegramContinuousScan = 8
}

public enum CertificateStatus
{
    InProgress,
    Completed,
    Expired,
    Revoked,
    Certified,
    Active,
    Pending,
    Awarded
}

public enum CertificationCategory
{
    TrainingCenter,
    University,
    PlatformTraining,
    Experienced
}

/// <summary>
/// Human-readable text with spaces and ampersands, matched exactly as written.
/// </summary>
public static class CertificationDepartments
{
    public const string TrainOperations = "Train Operations";
    public const string TrafficControl = "Traffic Control";
    public const string YardOperations = "Yard Operations";
    public const string StationsAndFreight = "Stations & Freight";
    public const string MaintenanceOfWay = "Maintenance of Way";
    public const string MuseumAndHeritage = "Museum & Heritage";
    public const string FinanceAndAdmin = "Finance & Administration";
}

public enum CertificationExamStatus
{
    InProgress,
    Completed,
    Abandoned,
    Invalidated,
    Passed
}

public enum CertificationExamType
{
    Written,
    Practical,
    Oral
}

public static class CertificationSchools
{
    public const string TerminalManagement = "School of Terminal Management";
    public const string Transportation = "School of Transportation";
    public const string OperationsLeadership = "School of Operations Leadership";
    public const string ExecutiveManagement = "School of Executive Management";
    public const string MuseumHeritage = "School of Museum & Heritage";
    public const string RailroadFinance = "School of Railroad Finance";
}

/// <summary>
/// By declaration order Bronze is 9, Gold 10, Platinum 11 and Silver 12, so number order does not
/// follow metal rank.
/// </summary>
public enum CertificationTier
{
    Apprentice,
    Certified,
    SeniorCertified,
    MasterCertified,
    Master,
    Trainee,
    Advanced,
    Standard,
    Expert,
    Bronze,
    Gold,
    Platinum,
    Silver
}

/// <summary>
/// Explicit values 0 to 8 with Master at 99, leaving 9 to 98 free.
/// </summary>
public enum CertificationType
{
    Switching = 0,
    Mainline = 1,
    Dispatcher = 2,
    Yardmaster = 3,
    LocomotiveEngineer = 4,
    Conductor = 5,
    Brakeman = 6,
    Signaling = 7,
    FastClock = 8,
    Master = 99
}

/// <summary>
/// Short codes matched as exact, case-sensitive strings; the PLAT- prefixed group, such as PLAT-DP
/// for PlatformDpp, sits beside the role codes.
/// </summary>
public static class CertificationTypeCodes
{
    public const string Engineer = "LOC";
    public const string Conductor = "CON";
    public const string Dispatcher = "DSP";
    public const string TowerOperator = "TWR";
    public const string Switchman = "BRK";
    public const string Hostler = "HST";
    public const string StationAgent = "STA";
    public const string CarInspector = "INS";
    public const string SignalMaintainer = "SIG";
    public const string MowForeman = "MOW";
    public const string MuseumDocent = "DOC";
    public const string Archivist = "ARC";
    public const string RestorationTech = "RST";
    public const string RailroadClerk = "CLK";
    public const string TicketAgent = "TKT";
    public const string Treasurer = "TRS";
    public const string Yardmaster = "YM";
    public const string Trainmaster = "TM";
    public const string Superintendent = "SUP";
    public const string Executive = "EXEC";
    public const string MuseumDirector = "MSD";
    public const string Cfo = "CFO";
    public const string RailroadBanker = "BNK";
    public const string InvestmentBanker = "INV";
    public const string RailroadPresident = "PRES";
    public const string ChiefOperatingOfficer = "COO";
    public const string GeneralManager = "GM";
    public const string ChiefMechanicalOfficer = "CMO";
    public const string ChiefEngineer = "CE";
    public const string ChiefDispatcher = "CDSP";
    public const string MasterMechanic = "MM";
    public const string Roadmaster = "RMAS";
    public const string RailroadPolice = "RRPD";
    public const string CrewDispatcher = "CREW";
    public const string PlantManager = "PMGR";
    public const string ShippingClerk = "SHIP";
    public const string ReceivingClerk = "RECV";
    public const string PlatformAssetManagement = "PLAT-AM";
    public const string PlatformPhotoManagement = "PLAT-PM";
    public const string PlatformTelegraph = "PLAT-TG";
    public const string PlatformOperationsGaming = "PLAT-OP";
    public const string PlatformMarketplace = "PLAT-MK";
    public const string PlatformValuations = "PLAT-VL";
    public const string PlatformMuseumFeatures = "PLAT-MU";
    public const string PlatformClubFeatures = "PLAT-CL";
    public const string PlatformWishlist = "PLAT-WL";
    public const string PlatformMaintenance = "PLAT-MT";
    public const string PlatformReports = "PLAT-RP";
    public const string PlatformResearch = "PLAT-RS";
    public const string PlatformRapidCatalog = "PLAT-RC";
    public const string PlatformImportExport = "PLAT-IE";
    public const string PlatformDpp = "PLAT-DP";
    public const string PlatformProfileSettings = "PLAT-PS";
    public const string PlatformTeamManagement = "PLAT-TM";
    public const string PlatformSubscription = "PLAT-SB";
    public const string PlatformAiFeatures = "PLAT-AI";
    public const string PlatformKitBuilding = "PLAT-KB";
    public const string PlatformPrototypeEquipment = "PLAT-PE";
    public const string PlatformLocationManagement = "PLAT-LM";
}

/// <summary>
/// Numbered 1 to 8, so a Platform property left at 0 matches no platform.
/// </summary>
public enum ChatPlatform
{
    Telegram = 1,
    Discord = 2,
    Slack = 3,
    WhatsApp = 4,
    Signal = 5,
    MicrosoftTeams = 6,
    Matrix = 7,
    IMessage = 8
}

/// <summary>
/// Explicit values 0 to 10 with Other at 99.
/// </summary>
public enum ClubCategory
{
    LocalClub = 0,
    OnlineGroup = 1,
    ScaleSpecific = 2,
    EraSpecific = 3,
    RegionalRailroad = 4,
    ModelRailroadClub = 5,
    CollectorsGroup = 6,
    OperationsGroup = 7,
    HistoricalSociety = 8,
    EducationalGroup = 9,
    GeneralRailfan = 10,
    Other = 99
}

public enum ClubPrivacy
{
    Public,
    Private,
    Secret
}
