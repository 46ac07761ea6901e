/*
 * Holds dashboard counts, percentages and timing figures as a mutable object with public setters
 * and no logic, so every value comes from the code that builds it.
 */
namespace NorraTia.Application.Queries.Dashboard;

public class DashboardSummaryDto
{
    public int TotalAssets { get; set; }
    public int AddedLast7Days { get; set; }
    public int AddedLast24Hours { get; set; }
    public int ActiveListings { get; set; }
    public int InactiveListings { get; set; }
    public int SoftDeletedAssets { get; set; }
    public int KitsDefined { get; set; }
    public int AssetsAssignedToKits { get; set; }
    public int PendingVisionAnalyses { get; set; }
    public int VisionAnalysisErrors { get; set; }
    public int AssetsMissingPrimaryPhoto { get; set; }
    public int AssetsMissingRequiredMetadata { get; set; }
    public int DuplicateSuspectAssets { get; set; }

    public int RecentlyUpdatedAssets24h { get; set; }
    public int RecentlyUpdatedAssets7d { get; set; }
    public int StaleAssetsOver90Days { get; set; }
    public int PhotosTotal { get; set; }
    public int PhotosLast7Days { get; set; }
    /// <summary>
    /// Nullable, unlike the counts above, so null can be told apart from a real zero; an unset int
    /// count simply reads as 0.
    /// </summary>
    public int? ArchivedAssets { get; set; }
    public double? AvgVisionProcessingSecondsLast24h { get; set; }
    public double? MaxVisionProcessingSecondsLast24h { get; set; }
    public double? SevenDayGrowthPercent { get; set; }
    public double? VisionFailureRatePercent { get; set; }
    /// <summary>
    /// Not nullable, so an unset value reads as 0 rather than null.
    /// </summary>
    public double KitCoveragePercent { get; set; }
    /// <summary>
    /// Left unset, this is DateTime.MinValue.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }
    public int SnapshotAgeSeconds { get; set; }
}
