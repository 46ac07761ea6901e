namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Defines filtering criteria for an audience segment.
/// </summary>
internal class SegmentDefinition
{
    public List<string>? PlanTiers { get; set; }

    /// <summary>
    /// Nullable, so null stays distinct from false and can mean no founding-member filter.
    /// </summary>
    public bool? FoundingMembersOnly { get; set; }

    /// <summary>
    /// Either date may be null; nothing here orders the two.
    /// </summary>
    public DateTime? RegisteredAfter { get; set; }

    public DateTime? RegisteredBefore { get; set; }

    public string? ActivityLevel { get; set; }

    public List<string>? OrganizationTypes { get; set; }
}
