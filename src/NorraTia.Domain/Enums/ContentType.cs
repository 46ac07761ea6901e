namespace NorraTia.Domain.Enums;

/// <summary>
/// Types of user content for moderation.
/// </summary>
public enum ContentType
{
    /// <summary>Rolling stock entry.</summary>
    RollingStock = 0,

    /// <summary>Photo/image upload.</summary>
    Photo = 1,

    /// <summary>Comment on catalog item.</summary>
    Comment = 2,

    /// <summary>Marketplace listing.</summary>
    Listing = 3,

    /// <summary>Marketplace listing.</summary>
    MarketplaceListing = 4,

    /// <summary>User profile content.</summary>
    Profile = 5,

    /// <summary>Forum post.</summary>
    Post = 6,

    /// <summary>Direct message.</summary>
    Message = 7,

    /// <summary>Club content.</summary>
    Club = 8,

    /// <summary>Collection content.</summary>
    Collection = 9,

    /// <summary>Layout content.</summary>
    Layout = 10,

    /// <summary>Activity feed item.</summary>
    ActivityFeed = 11,

    /// <summary>Railroad Family-Tree wiki page.</summary>
    RailroadPage = 12,
    AtlasPost = 13,
    MarketplaceOffer = 14,
    UserProfile = 15,
    Wire = 16
}
