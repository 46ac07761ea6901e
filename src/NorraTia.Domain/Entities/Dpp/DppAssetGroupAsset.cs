using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Junction entity between DppAssetGroup and DppAsset with role/ordering
/// </summary>
public class DppAssetGroupAsset
{
    /// <summary>
    /// Unique identifier
    /// </summary>
    public Guid Id { get; private set; }

    /// <summary>
    /// Asset group ID
    /// </summary>
    public Guid AssetGroupId { get; private set; }
    public virtual DppAssetGroup AssetGroup { get; private set; } = null!;

    /// <summary>
    /// Asset ID (for media assets) - null for text assets
    /// </summary>
    public Guid? AssetId { get; private set; }
    public virtual DppAsset? Asset { get; private set; }

    /// <summary>
    /// Role of this asset in the asset group
    /// </summary>
    public DppAssetRole AssetRole { get; private set; }

    /// <summary>
    /// Text content (for text assets only)
    /// </summary>
    public string? TextContent { get; private set; }

    /// <summary>
    /// Display order within the asset group
    /// </summary>
    public int SortOrder { get; private set; }

    /// <summary>
    /// Whether this asset is pinned to a specific position
    /// </summary>
    public bool IsPinned { get; private set; }

    /// <summary>
    /// Pin position (1, 2, 3, etc.)
    /// </summary>
    public int? PinnedPosition { get; private set; }

    /// <summary>
    /// Google Asset resource name (after sync)
    /// </summary>
    public string? GoogleAssetResourceName { get; private set; }

    /// <summary>
    /// Performance label from Google
    /// </summary>
    public DppAssetPerformanceLabel? PerformanceLabel { get; private set; }

    /// <summary>
    /// Creation timestamp
    /// </summary>
    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// Parameterless constructor for materialization; use CreateText or CreateMedia.
    /// </summary>
    public DppAssetGroupAsset() { }

    /// <summary>
    /// Creates a text asset for the asset group
    /// </summary>
    public static DppAssetGroupAsset CreateText(
        Guid assetGroupId,
        DppAssetRole role,
        string textContent,
        int sortOrder = 0)
    {
        if (string.IsNullOrWhiteSpace(textContent))
            throw new ArgumentException("Text content is required", nameof(textContent));

        // Text rows leave AssetId null, and UpdateTextContent relies on that to tell them apart
        // from media rows.
        return new DppAssetGroupAsset
        {
            Id = Guid.NewGuid(),
            AssetGroupId = assetGroupId,
            AssetRole = role,
            TextContent = textContent.Trim(),
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates a media asset reference
    /// </summary>
    public static DppAssetGroupAsset CreateMedia(
        Guid assetGroupId,
        DppAssetRole role,
        Guid assetId,
        int sortOrder = 0)
    {
        // Media rows carry no text; AssetId being set blocks later text edits.
        return new DppAssetGroupAsset
        {
            Id = Guid.NewGuid(),
            AssetGroupId = assetGroupId,
            AssetId = assetId,
            AssetRole = role,
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Pins this asset to a specific position
    /// </summary>
    public void Pin(int position)
    {
        // The position is not range-checked here; Unpin clears it so that PinnedPosition is null
        // whenever IsPinned is false.
        IsPinned = true;
        PinnedPosition = position;
    }

    /// <summary>
    /// Unpins this asset
    /// </summary>
    public void Unpin()
    {
        IsPinned = false;
        PinnedPosition = null;
    }

    /// <summary>
    /// Sets the Google asset reference
    /// </summary>
    public void SetGoogleReference(string resourceName)
    {
        GoogleAssetResourceName = resourceName;
    }

    /// <summary>
    /// Sets performance label from Google API
    /// </summary>
    public void SetPerformanceLabel(DppAssetPerformanceLabel label)
    {
        PerformanceLabel = label;
    }

    /// <summary>
    /// Updates sort order
    /// </summary>
    public void SetSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
    }

    /// <summary>
    /// Updates text content (for text assets)
    /// </summary>
    public void UpdateTextContent(string textContent)
    {
        // Media rows reject text so one row never holds both an asset reference and text.
        if (AssetId != null)
            throw new InvalidOperationException("Cannot set text content on a media asset");

        if (string.IsNullOrWhiteSpace(textContent))
            throw new ArgumentException("Text content is required", nameof(textContent));

        TextContent = textContent.Trim();
    }
}
