namespace NorraTia.Application.Queries.Consist;

public sealed class AssetConsistMembershipDto
{
    public Guid GroupId { get; set; }
    public string GroupName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array so Members is never null.
    /// </summary>
    public IReadOnlyList<AssetConsistMemberDto> Members { get; set; } = Array.Empty<AssetConsistMemberDto>();
}

public sealed class AssetConsistMemberDto
{
    public Guid AssetId { get; set; }
    /// <summary>
    /// Position and FacingForward describe where and which way the asset sits in the group.
    /// </summary>
    public int Position { get; set; }
    public bool FacingForward { get; set; }
    public string? ReportingMark { get; set; }
    public string? RoadNumber { get; set; }
}
