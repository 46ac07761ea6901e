namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// DTO for a specific manufacturer product/version of a locomotive or rolling stock item.
/// Captures production run years and many additional properties (DCC-ready, sound, era-accurate details, etc.).
/// </summary>
public record GrokModelVersion
{
    /// <summary>
    /// All members are nullable with init-only setters, so a field the research result did not
    /// supply stays null rather than a default value.
    /// </summary>
    public string? Manufacturer { get; init; }
    public string? Scale { get; init; }
    public string? ProductNumber { get; init; }           // e.g. "54123", "B-120"
    /// <summary>
    /// Kept as free text because a run may be a range, open-ended or a limited edition, which no
    /// single year type can hold.
    /// </summary>
    public string? ProductionYears { get; init; }         // e.g. "1987–1996", "2023–present" or "Limited 1,000 produced 2019"
    public string? DetailLevel { get; init; }             // "Exact", "Improved", "Approximate", "Battle-Ready", etc.
    /// <summary>
    /// Null means unknown, which differs from false meaning the model lacks it.
    /// </summary>
    public bool? DccEquipped { get; init; }
    public bool? SoundEquipped { get; init; }
    /// <summary>
    /// Decimal avoids binary rounding of prices; null when no price was found, not zero.
    /// </summary>
    public decimal? Msrp { get; init; }                   // in USD if known
    public string? ProductUrl { get; init; }              // manufacturer page if surfaced
}

/// <summary>
/// Timeline event for "when did it run?" - critical for prototype authenticity research.
/// </summary>
public record GrokTimelineEvent
{
    /// <summary>
    /// A string so partial dates like a year alone or year-month can be stored without inventing a
    /// day.
    /// </summary>
    public string? Year { get; init; }                    // "1985", "1992-03", etc.
    public string? Event { get; init; }                   // "First served Santa Fe", "Renumbered to traffic number"
    public string? Details { get; init; }
}

/// <summary>
/// Ownership / purchase history - helps collectors understand model's provenance.
/// </summary>
public record GrokOwnershipRecord
{
    /// <summary>
    /// Free text, since periods may be decades, ranges or estimates and are not sortable as given.
    /// </summary>
    public string? Period { get; init; }                  // "1970s", "1985-1992", "Est. 2005+"
    public string? Owner { get; init; }                   // Real railroad or private owner, or dealer/manufacturer
    public string? Notes { get; init; }                   // "Purchased to replace aging units", "Renovated in shops 1983"
}

/// <summary>
/// Live / era-specific customization and livery history.
/// </summary>
public record GrokLiveryRecord
{
    public string? Period { get; init; }
    public string? Scheme { get; init; }
    public string? Reason { get; init; }                  // "Shop rebuild", "Modern appearance program 2013"
    public string? VisualRef { get; init; }               // hint to locate reference image
}

/// <summary>
/// Visual media reference - photos, drawings.
/// </summary>
public record GrokVisualMedia
{
    public string? Type { get; init; }                    // "ClassicTrains Magazine", "WHF Photo", "Factory Drawing", "Video Capture"
    public string? Era { get; init; }
    public string? Description { get; init; }
    public string? SourceUrl { get; init; }
    public string? ThumbnailUrl { get; init; }
    /// <summary>
    /// Holds a name tag only; any link belongs in SourceUrl.
    /// </summary>
    public string? Photographer { get; init; }            // Small clean tag only, no embedded URL
    public string? License { get; init; }
}

/// <summary>
/// DTO for customization/upgrade suggestions.
/// </summary>
public record GrokCustomizationSuggestion
{
    public string? Aspect { get; init; }                  // "Livery Weathering", "DCC Sound", "Lighting", "Socket Upgrade"
    public string? Suggestion { get; init; }
    public string? BasedOn { get; init; }                // "Actual Santa Fe Ep units 1966-1972 run"
}
