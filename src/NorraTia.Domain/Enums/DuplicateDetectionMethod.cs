namespace NorraTia.Domain.Enums;

/// <summary>
/// Method used to detect duplicate catalog entries.
/// Ordered from most precise (certain match) to most expensive (AI analysis).
/// </summary>
public enum DuplicateDetectionMethod
{
    /// <summary>Exact match on composite key fields (scale, manufacturer, roadName, roadNumber, type).</summary>
    ExactCompositeKey = 0,

    /// <summary>Fuzzy string matching and attribute similarity analysis.</summary>
    FuzzyAttributes = 1,

    /// <summary>AI vision analysis of catalog reference images to detect visual duplicates.</summary>
    VisionAnalysis = 2,

    /// <summary>Manual flag by a user or Identity Keeper.</summary>
    ManualReview = 3,
    Exact = 4
}
