/*
 * Join row that links one social post to one asset, with SortOrder giving the asset's position
 * within the post. Create sets only the two ids, the order and the creation time, so the
 * navigation properties stay unset until loaded.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Links assets to a social post (many-to-many relationship)
/// </summary>
public class DppSocialPostAsset : BaseEntity
{
    public Guid SocialPostId { get; private set; }
    public virtual DppSocialPost SocialPost { get; private set; } = null!;

    public Guid AssetId { get; private set; }
    public virtual DppAsset Asset { get; private set; } = null!;

    /// <summary>
    /// Defaults to 0, so assets added without an order share the same position.
    /// </summary>
    public int SortOrder { get; private set; }

    // Parameterless constructor for EF Core
    public DppSocialPostAsset() { }

    public static DppSocialPostAsset Create(
        Guid socialPostId,
        Guid assetId,
        int sortOrder = 0)
    {
        return new DppSocialPostAsset
        {
            SocialPostId = socialPostId,
            AssetId = assetId,
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow
        };
    }
}
