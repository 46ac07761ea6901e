namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Recommendation focus area
/// </summary>
public enum RecommendationFocus
{
    FillGaps,           // Fill missing cars for roads the user already collects
    CompleteConsists,   // Complete multi-car sets
    ExpandRailroads,    // Add new railroads
    RareCollectibles,   // Focus on hard-to-find items
    BestValue           // Focus on excellent condition items at fair prices
}

/// <summary>
/// Recommendation item type
/// </summary>
public enum RecommendationItemType
{
    /// <summary>
    /// Both is the first member, so an unset value means both kinds.
    /// </summary>
    Both,
    LocomotivesOnly,
    RollingStockOnly
}
