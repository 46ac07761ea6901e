using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of attempting to attach a newly created inventory item to an
/// existing duplicate group.
/// </summary>
public sealed class DuplicateGroupDetectionResult
{
    /// <summary>True when the new item was added to any group.</summary>
    public bool HasGroup => GroupId.HasValue;

    /// <summary>The group the new item was added to, if any.</summary>
    public Guid? GroupId { get; init; }

    /// <summary>The item the new one matched against.</summary>
    public Guid ParentItemId { get; init; }

    /// <summary>Match method that produced the suggestion.</summary>
    public DuplicateDetectionMethod Method { get; init; }

    /// <summary>Confidence level of the suggestion.</summary>
    public DuplicateConfidenceLevel Confidence { get; init; }

    /// <summary>True when a brand-new group was created for this suggestion.</summary>
    public bool CreatedNewGroup { get; init; }

    /// <summary>All member item ids that ended up in the group.</summary>
    public IReadOnlyList<Guid> MemberItemIds { get; init; } = Array.Empty<Guid>();
}
