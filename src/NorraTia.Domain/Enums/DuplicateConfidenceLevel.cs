namespace NorraTia.Domain.Enums;

/// <summary>
/// Categorical confidence level for duplicate detection suspects.
/// Derived from the numeric ConfidenceScore (0.0-1.0) but provides a
/// discrete classification for filtering and UI display.
/// </summary>
public enum DuplicateConfidenceLevel
{
    /// <summary>Low confidence — score below 0.5. Requires manual review.</summary>
    Low = 0,

    /// <summary>Medium confidence — score between 0.5 and 0.79. Likely duplicate but not certain.</summary>
    Medium = 1,

    /// <summary>High confidence — score between 0.8 and 0.99. Strong duplicate indicators.</summary>
    High = 2,

    /// <summary>Certain match — score above 0.99. Essentially the same catalog entry.</summary>
    Certain = 3
}
