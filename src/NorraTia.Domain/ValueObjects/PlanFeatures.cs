using System.Text.Json;

namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Represents the features and limits for a subscription plan
/// </summary>
public record PlanFeatures
{
    /// <summary>
    /// Maximum number of inventory items allowed
    /// </summary>
    public int MaxInventoryItems { get; init; } = 25;

    /// <summary>
    /// Maximum photos per inventory item
    /// </summary>
    public int MaxPhotosPerItem { get; init; } = int.MaxValue;

    /// <summary>
    /// Maximum storage in GB for file uploads
    /// </summary>
    public int MaxStorageGb { get; init; } = 1;

    /// <summary>
    /// Maximum team members allowed in the organization
    /// </summary>
    public int MaxTeamMembers { get; init; } = 1;

    // AI Features
    /// <summary>
    /// Whether AI Vision features are enabled
    /// </summary>
    public bool AiVisionEnabled { get; init; } = false;

    /// <summary>
    /// Maximum AI analyses per month (0 = unlimited)
    /// </summary>
    public int MaxAiAnalysesPerMonth { get; init; } = 0;

    // Marketplace Features
    /// <summary>
    /// Whether marketplace is accessible
    /// </summary>
    public bool MarketplaceEnabled { get; init; } = false;

    /// <summary>
    /// Level of marketplace access
    /// </summary>
    public MarketplaceAccessLevel MarketplaceAccess { get; init; } = MarketplaceAccessLevel.None;

    /// <summary>
    /// Maximum marketplace listings (0 = unlimited)
    /// </summary>
    public int MaxMarketplaceListings { get; init; } = 0;

    // Insurance & Analytics Features
    /// <summary>
    /// Whether insurance reports are available
    /// </summary>
    public bool InsuranceReportsEnabled { get; init; } = false;

    /// <summary>
    /// Whether automated valuations are enabled
    /// </summary>
    public bool AutomatedValuationsEnabled { get; init; } = false;

    /// <summary>
    /// Whether market comparables are available
    /// </summary>
    public bool MarketComparablesEnabled { get; init; } = false;

    /// <summary>
    /// Whether price predictions are available
    /// </summary>
    public bool PricePredictionsEnabled { get; init; } = false;

    /// <summary>
    /// Whether insurance certificates can be generated
    /// </summary>
    public bool InsuranceCertificatesEnabled { get; init; } = false;

    // Operations & Integration Features
    /// <summary>
    /// Whether bulk export (CSV/Manifest) is enabled
    /// </summary>
    public bool CsvExportEnabled { get; init; } = false;

    /// <summary>
    /// Whether JMRI integration is enabled
    /// </summary>
    public bool JmriIntegrationEnabled { get; init; } = false;

    /// <summary>
    /// Whether custom fields are available
    /// </summary>
    public bool CustomFieldsEnabled { get; init; } = false;

    /// <summary>
    /// Whether API access is enabled
    /// </summary>
    public bool ApiAccessEnabled { get; init; } = false;

    /// <summary>
    /// Whether priority support is available
    /// </summary>
    public bool PrioritySupport { get; init; } = false;

    // Legacy compatibility properties
    /// <summary>
    /// Legacy property for backward compatibility with valuation features
    /// </summary>
    public bool ValuationsEnabled => AutomatedValuationsEnabled; // Core valuation functionality
    
    /// <summary>
    /// Legacy property for backward compatibility with reports
    /// </summary>
    public bool ReportsEnabled => InsuranceReportsEnabled; // Maps to insurance reports
    
    /// <summary>
    /// Legacy property for backward compatibility with API access
    /// </summary>
    public bool ApiAccess => ApiAccessEnabled; // Maps to API access
    
    /// <summary>
    /// Legacy property for backward compatibility with bulk operations
    /// </summary>
    public bool BulkExportEnabled => CsvExportEnabled; // Maps to CSV export
    
    /// <summary>
    /// Legacy property for backward compatibility with bulk operations
    /// </summary>
    public bool BulkImportEnabled => CsvExportEnabled; // Maps to CSV export (import uses same capability)
    
    /// <summary>
    /// Legacy property for custom branding features
    /// </summary>
    public bool CustomBranding { get; init; } = false;
    
    /// <summary>
    /// Legacy property for organization operations
    /// </summary>
    public bool OperationsEnabled { get; init; } = false; // Maps to Operations Mode
    
    /// <summary>
    /// Legacy property for batch operations limits
    /// </summary>
    public int MaxConcurrentBatchJobs { get; init; } = 0; // Maps to batch processing limits

    // Additional Features
    /// <summary>
    /// Whether public galleries are enabled
    /// </summary>
    public bool PublicGalleriesEnabled { get; init; } = false;

    /// <summary>
    /// Whether educational tools are enabled
    /// </summary>
    public bool EducationalToolsEnabled { get; init; } = false;

    // Marketplace Incentives
    /// <summary>
    /// Discount percentage applied to marketplace transaction fees (0-100).
    /// E.g., 10 means a 10% discount on seller fees.
    /// </summary>
    public int MarketplaceDiscountPercent { get; init; } = 0;

    /// <summary>
    /// Whether the user can purchase discounted item unlock credit packs
    /// from the Rail Yard Market.
    /// </summary>
    public bool CanPurchaseCreditPacks { get; init; } = false;

    /// <summary>
    /// Additional features for extensibility
    /// </summary>
    public Dictionary<string, object> AdditionalFeatures { get; init; } = new();

    /// <summary>
    /// Factory method to create Starter plan features (Free tier).
    /// </summary>
    public static PlanFeatures CreateStarter()
    {
        // Tier limits use two "unlimited" conventions. Item, photo, storage and team limits use
        // int.MaxValue, while MaxAiAnalysesPerMonth and MaxMarketplaceListings treat 0 as
        // unlimited. So the 25 here is a real monthly cap, and setting it to 0 to switch analyses
        // off would grant unlimited analyses instead; AiVisionEnabled = false is the switch for
        // that. MaxMarketplaceListings = 0 is also the unlimited value, so the ReadOnly access
        // level is the only marketplace restriction set for this tier. CreateFree returns this
        // same object graph, so any change here also changes the Free alias. AdditionalFeatures is
        // not set, so each call gets its own empty dictionary. Record equality compares that
        // dictionary by reference, so two results of this factory are never Equal to each other,
        // even with identical limits.
        return new PlanFeatures
        {
            MaxInventoryItems = 100,
            MaxPhotosPerItem = int.MaxValue,
            MaxStorageGb = 1,
            MaxTeamMembers = 1,
            AiVisionEnabled = true,
            MaxAiAnalysesPerMonth = 25,
            MarketplaceEnabled = true,
            MarketplaceAccess = MarketplaceAccessLevel.ReadOnly,
            MaxMarketplaceListings = 0,
            InsuranceReportsEnabled = false,
            AutomatedValuationsEnabled = false,
            MarketComparablesEnabled = false,
            PricePredictionsEnabled = false,
            InsuranceCertificatesEnabled = false,
            CsvExportEnabled = false,
            JmriIntegrationEnabled = false,
            OperationsEnabled = false,
            CustomFieldsEnabled = false,
            ApiAccessEnabled = false,
            PrioritySupport = false,
            PublicGalleriesEnabled = false,
            EducationalToolsEnabled = false,
            MaxConcurrentBatchJobs = 0
        };
    }

    /// <summary>
    /// Factory method to create Free plan features (backward compatibility alias)
    /// </summary>
    public static PlanFeatures CreateFree() => CreateStarter();

    /// <summary>
    /// Factory method to create Hobbyist plan features.
    /// Unlimited photos, 25GB storage, all valuation features and full marketplace access.
    /// </summary>
    public static PlanFeatures CreateHobbyist()
    {
        // CreateCollector and CreateBasic both return this method's result, so every change here
        // also applies to those two aliases. CsvExportEnabled = true also turns on the
        // BulkExportEnabled and BulkImportEnabled properties, which read from it.
        // AutomatedValuationsEnabled and InsuranceReportsEnabled likewise drive ValuationsEnabled
        // and ReportsEnabled. MaxAiAnalysesPerMonth = 0 here means unlimited, unlike the Starter
        // cap of 25.
        return new PlanFeatures
        {
            MaxInventoryItems = int.MaxValue,
            MaxPhotosPerItem = int.MaxValue,
            MaxStorageGb = 25,
            MaxTeamMembers = 1,
            AiVisionEnabled = true,
            MaxAiAnalysesPerMonth = 0,
            MarketplaceEnabled = true,
            MarketplaceAccess = MarketplaceAccessLevel.Full,
            MaxMarketplaceListings = 0,
            InsuranceReportsEnabled = true,
            AutomatedValuationsEnabled = true,
            MarketComparablesEnabled = true,
            PricePredictionsEnabled = true,
            InsuranceCertificatesEnabled = true,
            CsvExportEnabled = true,
            JmriIntegrationEnabled = true,
            OperationsEnabled = true,
            CustomFieldsEnabled = true,
            PublicGalleriesEnabled = true,
            ApiAccessEnabled = false,
            PrioritySupport = false,
            EducationalToolsEnabled = false,
            MaxConcurrentBatchJobs = 0
        };
    }

    /// <summary>
    /// Factory method to create Collector plan features (backward compatibility alias → same as Hobbyist)
    /// </summary>
    public static PlanFeatures CreateCollector() => CreateHobbyist();

    /// <summary>
    /// Factory method to create Basic plan features (backward compatibility)
    /// </summary>
    public static PlanFeatures CreateBasic() => CreateHobbyist();

    /// <summary>
    /// Factory method to create Family plan features.
    /// </summary>
    public static PlanFeatures CreateFamily()
    {
        // Family differs from Hobbyist only in storage (50 GB) and team size (5 members); every
        // feature flag is the same.
        return new PlanFeatures
        {
            MaxInventoryItems = int.MaxValue,
            MaxPhotosPerItem = int.MaxValue,
            MaxStorageGb = 50, // Kept modest for family sharing
            MaxTeamMembers = 5,
            AiVisionEnabled = true,
            MaxAiAnalysesPerMonth = 0,
            MarketplaceEnabled = true,
            MarketplaceAccess = MarketplaceAccessLevel.Full,
            MaxMarketplaceListings = 0,
            InsuranceReportsEnabled = true,
            AutomatedValuationsEnabled = true,
            MarketComparablesEnabled = true,
            PricePredictionsEnabled = true,
            InsuranceCertificatesEnabled = true,
            CsvExportEnabled = true,
            JmriIntegrationEnabled = true,
            OperationsEnabled = true,
            CustomFieldsEnabled = true,
            PublicGalleriesEnabled = true,
            ApiAccessEnabled = false,
            PrioritySupport = false,
            EducationalToolsEnabled = false,
            MaxConcurrentBatchJobs = 0
        };
    }

    /// <summary>
    /// Factory method to create Professional plan features.
    /// </summary>
    public static PlanFeatures CreatePro()
    {
        // ApiAccessEnabled is the first tier in the ladder to turn this on; the legacy ApiAccess
        // property reads it. Apart from the 100 GB of storage, the 10-member team limit and API
        // access, the values are identical to CreateFamily.
        return new PlanFeatures
        {
            MaxInventoryItems = int.MaxValue,
            MaxPhotosPerItem = int.MaxValue,
            MaxStorageGb = 100,
            MaxTeamMembers = 10,
            AiVisionEnabled = true,
            MaxAiAnalysesPerMonth = 0,
            MarketplaceEnabled = true,
            MarketplaceAccess = MarketplaceAccessLevel.Full,
            MaxMarketplaceListings = 0,
            InsuranceReportsEnabled = true,
            AutomatedValuationsEnabled = true,
            MarketComparablesEnabled = true,
            PricePredictionsEnabled = true,
            InsuranceCertificatesEnabled = true,
            CsvExportEnabled = true,
            JmriIntegrationEnabled = true,
            OperationsEnabled = true,
            CustomFieldsEnabled = true,
            PublicGalleriesEnabled = true,
            ApiAccessEnabled = true, // Pro gets API access
            PrioritySupport = false,
            EducationalToolsEnabled = false,
            MaxConcurrentBatchJobs = 0
        };
    }

    /// <summary>
    /// Factory method to create Club plan features.
    /// 
    /// CLUB TIER KEY DIFFERENTIATION:
    /// - 10% discount on marketplace transaction fees
    /// - All valuation features (comps, predictions, certificates) match Pro tier
    /// - Storage matched to Pro (100GB)
    /// 
    /// The discount is the primary Club-specific feature.
    /// </summary>
    public static PlanFeatures CreateClub()
    {
        // MarketplaceDiscountPercent must stay within 0-100. The 10 means a seller fee of 5.00
        // becomes 4.50. Only Club, Museum and Enterprise set a nonzero discount; every other tier
        // relies on the default of 0. Compared with Pro, this tier raises MaxTeamMembers from 10
        // to 50, turns on PrioritySupport and adds the discount. The other values are the same as
        // CreatePro, so changes to Pro's valuation flags or storage need repeating here to keep
        // the comments' "matches Pro" true.
        return new PlanFeatures
        {
            MaxInventoryItems = int.MaxValue,
            MaxPhotosPerItem = int.MaxValue,
            MaxStorageGb = 100, // Match Pro storage
            MaxTeamMembers = 50,
            AiVisionEnabled = true,
            MaxAiAnalysesPerMonth = 0,
            MarketplaceEnabled = true,
            MarketplaceAccess = MarketplaceAccessLevel.Full,
            MaxMarketplaceListings = 0,
            MarketplaceDiscountPercent = 10, // Club discount (10%)
            InsuranceReportsEnabled = true,
            AutomatedValuationsEnabled = true,
            MarketComparablesEnabled = true, // Matches Pro
            PricePredictionsEnabled = true, // Matches Pro
            InsuranceCertificatesEnabled = true, // Matches Pro
            CsvExportEnabled = true,
            JmriIntegrationEnabled = true,
            OperationsEnabled = true,
            CustomFieldsEnabled = true,
            PublicGalleriesEnabled = true,
            ApiAccessEnabled = true,
            PrioritySupport = true,
            EducationalToolsEnabled = false,
            MaxConcurrentBatchJobs = 0
        };
    }

    /// <summary>
    /// Factory method to create Museum plan features.
    /// 
    /// MUSEUM TIER-SPECIFIC:
    /// - Priority support (institutional customers)
    /// - Educational tools and resources
    /// </summary>
    public static PlanFeatures CreateMuseum()
    {
        // MaxTeamMembers uses int.MaxValue as unlimited while storage stays capped at 500 GB.
        // EducationalToolsEnabled is true only here and in Enterprise.
        return new PlanFeatures
        {
            MaxInventoryItems = int.MaxValue,
            MaxPhotosPerItem = int.MaxValue,
            MaxStorageGb = 500,
            MaxTeamMembers = int.MaxValue,
            AiVisionEnabled = true,
            MaxAiAnalysesPerMonth = 0,
            MarketplaceEnabled = true,
            MarketplaceAccess = MarketplaceAccessLevel.Full,
            MaxMarketplaceListings = 0,
            MarketplaceDiscountPercent = 10,
            InsuranceReportsEnabled = true,
            AutomatedValuationsEnabled = true,
            MarketComparablesEnabled = true,
            PricePredictionsEnabled = true,
            InsuranceCertificatesEnabled = true,
            CsvExportEnabled = true,
            JmriIntegrationEnabled = true,
            OperationsEnabled = true,
            CustomFieldsEnabled = true,
            PublicGalleriesEnabled = true,
            ApiAccessEnabled = true,
            PrioritySupport = true,
            EducationalToolsEnabled = true,
            MaxConcurrentBatchJobs = 0
        };
    }

    /// <summary>
    /// Factory method to create Creator plan features.
    /// Storage matches Pro (100GB).
    /// CustomBranding flagged.
    /// </summary>
    public static PlanFeatures CreateCreator()
    {
        // This tier keeps MaxTeamMembers at 1 and ApiAccessEnabled false like Hobbyist, but has
        // Pro's 100 GB of storage. It is one of only two tiers that set CustomBranding, which is
        // not one of the legacy computed properties: it is stored directly and defaults to false
        // when left out.
        return new PlanFeatures
        {
            MaxInventoryItems = int.MaxValue,
            MaxPhotosPerItem = int.MaxValue,
            MaxStorageGb = 100, // Matches Pro tier
            MaxTeamMembers = 1,
            AiVisionEnabled = true,
            MaxAiAnalysesPerMonth = 0,
            MarketplaceEnabled = true,
            MarketplaceAccess = MarketplaceAccessLevel.Full,
            MaxMarketplaceListings = 0,
            InsuranceReportsEnabled = true,
            AutomatedValuationsEnabled = true,
            MarketComparablesEnabled = true,
            PricePredictionsEnabled = true,
            InsuranceCertificatesEnabled = true,
            CsvExportEnabled = true,
            JmriIntegrationEnabled = true,
            OperationsEnabled = true,
            CustomFieldsEnabled = true,
            PublicGalleriesEnabled = true,
            ApiAccessEnabled = false,
            PrioritySupport = false,
            EducationalToolsEnabled = false,
            CustomBranding = true,
            MaxConcurrentBatchJobs = 0
        };
    }

    /// <summary>
    /// Factory method to create Enterprise plan features
    /// </summary>
    public static PlanFeatures CreateEnterprise()
    {
        // MaxStorageGb is int.MaxValue here, so converting it to bytes must be done in long. For
        // example, 2,147,483,647 × 1,073,741,824 is about 2.3 × 10^18, which fits in a long but
        // overflows int arithmetic. MaxTeamMembers uses the same int.MaxValue sentinel, so any
        // "members remaining" arithmetic that adds to it can overflow. This tier is the only one
        // that sets both CustomBranding and EducationalToolsEnabled along with the 10% marketplace
        // discount.
        return new PlanFeatures
        {
            MaxInventoryItems = int.MaxValue,
            MaxPhotosPerItem = int.MaxValue,
            MaxStorageGb = int.MaxValue,
            MaxTeamMembers = int.MaxValue,
            AiVisionEnabled = true,
            MaxAiAnalysesPerMonth = 0,
            MarketplaceEnabled = true,
            MarketplaceAccess = MarketplaceAccessLevel.Full,
            MaxMarketplaceListings = 0,
            MarketplaceDiscountPercent = 10,
            InsuranceReportsEnabled = true,
            AutomatedValuationsEnabled = true,
            MarketComparablesEnabled = true,
            PricePredictionsEnabled = true,
            InsuranceCertificatesEnabled = true,
            CsvExportEnabled = true,
            JmriIntegrationEnabled = true,
            OperationsEnabled = true,
            CustomFieldsEnabled = true,
            PublicGalleriesEnabled = true,
            ApiAccessEnabled = true,
            PrioritySupport = true,
            EducationalToolsEnabled = true,
            CustomBranding = true,
            MaxConcurrentBatchJobs = 0
        };
    }
}
