/*
 * Declares the query that asks for one duplicate group by GroupId, and the detail DTO that its
 * handler's Result wraps.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>Detail view for a single duplicate group.</summary>
public class DuplicateGroupDetailDto
{
    public Guid GroupId { get; set; }
    public Guid ParentItemId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Confidence { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Member item ids of the group; the list starts empty rather than null.
    /// </summary>
    public List<Guid> MemberItemIds { get; set; } = new();
    public string? ResolutionNotes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class GetDuplicateGroupDetailQuery : IQuery<Result<DuplicateGroupDetailDto>>
{
    public Guid GroupId { get; set; }
}
