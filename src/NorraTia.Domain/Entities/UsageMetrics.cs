/*
 * Holds a snapshot of an organization's usage counts and the time the snapshot was taken, as a
 * record with init-only properties. The parameterized constructor and Deconstruct mirror each
 * other field for field, so construction and deconstruction work like a positional record's.
 */
namespace NorraTia.Domain.Entities;

/// <summary>
/// Cached usage metrics for an organization, updated periodically for fast quota checks.
/// </summary>
public record UsageMetrics
{
    public int InventoryItemCount { get; init; }
    public int PhotoCount { get; init; }
    /// <summary>
    /// Stored as long because an int would overflow past about 2 GiB of stored bytes.
    /// </summary>
    public long StorageUsedBytes { get; init; }
    public int TeamMemberCount { get; init; }
    public int AiAnalysesCount { get; init; }
    public int MarketplaceListingsCount { get; init; }
    public DateTime LastUpdated { get; init; }

    /// <summary>
    /// With every default, LastUpdated is default(DateTime). The parameterless constructor instead
    /// stamps the current UTC time, so new UsageMetrics() and new UsageMetrics(0) differ only in
    /// LastUpdated.
    /// </summary>
    public UsageMetrics(
        int InventoryItemCount = 0,
        int PhotoCount = 0,
        long StorageUsedBytes = 0,
        int TeamMemberCount = 0,
        int AiAnalysesCount = 0,
        int MarketplaceListingsCount = 0,
        DateTime LastUpdated = default)
    {
        this.InventoryItemCount = InventoryItemCount;
        this.PhotoCount = PhotoCount;
        this.StorageUsedBytes = StorageUsedBytes;
        this.TeamMemberCount = TeamMemberCount;
        this.AiAnalysesCount = AiAnalysesCount;
        this.MarketplaceListingsCount = MarketplaceListingsCount;
        this.LastUpdated = LastUpdated;
    }

    public UsageMetrics() : this(0, 0, 0, 0, 0, 0, DateTime.UtcNow)
    {
    }

    /// <summary>
    /// The out parameters follow the constructor's order, so var (items, photos, bytes, members,
    /// analyses, listings, updated) = metrics unpacks every field.
    /// </summary>
    public void Deconstruct(
        out int InventoryItemCount,
        out int PhotoCount,
        out long StorageUsedBytes,
        out int TeamMemberCount,
        out int AiAnalysesCount,
        out int MarketplaceListingsCount,
        out DateTime LastUpdated)
    {
        InventoryItemCount = this.InventoryItemCount;
        PhotoCount = this.PhotoCount;
        StorageUsedBytes = this.StorageUsedBytes;
        TeamMemberCount = this.TeamMemberCount;
        AiAnalysesCount = this.AiAnalysesCount;
        MarketplaceListingsCount = this.MarketplaceListingsCount;
        LastUpdated = this.LastUpdated;
    }
}
