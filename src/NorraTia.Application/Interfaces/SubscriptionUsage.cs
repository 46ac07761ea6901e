/*
 * Defines two data classes for subscription limits. SubscriptionPlanFeatures lists the numeric
 * caps and boolean feature flags a plan grants. SubscriptionUsage pairs each metered resource's
 * current usage with its limit so callers can compare the two.
 */
namespace NorraTia.Application.Interfaces
{
    // ==========================================
    // SUBSCRIPTION PLAN TYPES
    // ==========================================

    /// <summary>
    /// Subscription plan feature limits and access
    /// </summary>
    public class SubscriptionPlanFeatures
    {
        public int MaxInventoryItems { get; set; }
        public int MaxPhotosPerItem { get; set; }
        public int VisionAnalysisPerMonth { get; set; }
        public bool HasMarketplaceAccess { get; set; }
        /// <summary>
        /// Has no setter and reads HasMarketplaceAccess, so setting that property changes both
        /// values.
        /// </summary>
        public bool CanAccessMarketplace => HasMarketplaceAccess; // Alias for compatibility
        public bool HasValuationsAccess { get; set; }
        public bool HasBulkImport { get; set; }
        public bool HasBulkExport { get; set; }
        public bool CanExportData { get; set; }
        public bool CanAccessReports { get; set; }
        public bool HasPrioritySupport { get; set; }
        public bool HasApiAccess { get; set; }
        public bool HasCustomBranding { get; set; }
        /// <summary>
        /// Defaults to -1, unlike the other numeric limits here, which default to 0. A plan built
        /// without setting it keeps -1.
        /// </summary>
        public int MaxLayouts { get; set; } = -1;
    }

    /// <summary>
    /// Current subscription usage statistics
    /// </summary>
    public class SubscriptionUsage
    {
        public int InventoryItemsUsed { get; set; }
        public int InventoryItemsLimit { get; set; }
        public int PhotosUsed { get; set; }
        public int PhotosLimit { get; set; }
        public int VisionAnalysisUsed { get; set; }
        public int VisionAnalysisLimit { get; set; }
        /// <summary>
        /// Storage is tracked in gigabytes as decimal values, while the other usage and limit pairs
        /// are integer counts.
        /// </summary>
        public decimal StorageUsedGB { get; set; }
        public decimal StorageLimitGB { get; set; }
    }
}
