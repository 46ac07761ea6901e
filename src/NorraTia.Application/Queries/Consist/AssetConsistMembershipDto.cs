/*
 * Read-only shapes for an asset's consist membership: a group holds members, and each member holds
 * its schedules. GroupId and the members' orientation and marking fields are not constructor
 * parameters and are set after construction.
 */
namespace NorraTia.Application.Queries.Consist;

public sealed record AssetConsistMembershipDto(
    string? GroupName,
    bool IsLeader,
    string AssetName,
    string CategoryName,
    Guid? LeaderAssetId,
    int? UnitGroupCount,
    IReadOnlyList<AssetConsistMemberDto> Members)
{
    public Guid GroupId { get; set; }
    /// <summary>
    /// These redeclarations replace the generated positional properties, so a null GroupName or
    /// Members argument becomes an empty string or an empty array.
    /// </summary>
    public string GroupName { get; set; } = GroupName ?? string.Empty;
    public IReadOnlyList<AssetConsistMemberDto> Members { get; set; } = Members ?? Array.Empty<AssetConsistMemberDto>();
}

public sealed record AssetConsistMemberDto(
    Guid AssetId,
    string Name,
    bool IsLeader,
    int Position,
    IReadOnlyList<AssetConsistMemberScheduleDto> Schedules)
{
    public bool FacingForward { get; set; }
    public string? ReportingMark { get; set; }
    public string? RoadNumber { get; set; }
}

/// <summary>
/// A schedule of a member; IsActive is true only when the schedule is both enabled and not deleted.
/// </summary>
public sealed record AssetConsistMemberScheduleDto(
    Guid Id,
    string Name,
    DateTime? DueDate,
    bool IsEnabled,
    bool IsNotDeleted,
    bool IsActive);
