using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A user-named, agent-managed aggregate per docs/design/architecture.md §3.4
/// and project_occupancy_model.md §3-§5. Sits ABOVE Block (grid engine) and ABOVE
/// Car (Trains membership). One Train = one movable RailCommand.DCC-EX token =
/// one user-named locomotive group at runtime.
/// </summary>
public class Group : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public GroupType Type { get; private set; }

    /// <summary>NULL for OffLayout; required otherwise.</summary>
    public Guid? LayoutId { get; private set; }

    /// <summary>
    /// Discriminates user-authored (operating view: Trains) from
    /// the system-authored runtime dispatch rows (Consists/Parked/Staging/System).
    /// </summary>
    public bool IsUserAuthored { get; private set; }

    public string Name { get; private set; } = string.Empty;

    /// <summary>NULL for OffLayout. Train head = the placed block (the locomotive's plant point).</summary>
    public Guid? HeadBlockId { get; private set; }

    /// <summary>
    /// HeadBlockEnd and StartOffset are set only by CreateTrain and MoveTo; other group types leave
    /// them null.
    /// </summary>
    public BlockEnd? HeadBlockEnd { get; private set; }

    public decimal? StartOffset { get; private set; }

    // Cached / derived columns per project_occupancy_model.md §3.4 Q5.
    public Guid? TailBlockId { get; private set; }
    public string? BlocksOccupiedJson { get; private set; }
    public int? LengthMm { get; private set; }
    public int? WeightKg { get; private set; }
    public int? DccAddress { get; private set; }
    /// <summary>
    /// Set only by SetSpeed to 0 or 1; Stop clears it to null.
    /// </summary>
    public byte? Direction { get; private set; }
    /// <summary>
    /// Stop sets this to 0 instead of null, so a stopped train is at step 0 with no direction.
    /// </summary>
    public short? SpeedStep { get; private set; }

    private Group() { }

    /// <summary>
    /// Create a user-authored Train (the operating-view aggregate).
    /// Per project_runtime_to_operating_view.md §5: no auto-promotion anywhere.
    /// </summary>
    public static Group CreateTrain(
        Guid organizationId,
        Guid layoutId,
        string name,
        Guid headBlockId,
        BlockPosition headPosition,
        int? dccAddress = null)
    {
        // Organization and layout ids are not checked for Guid.Empty, unlike the factories of
        // other entities.
        ValidateName(name);

        return new Group
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Type = GroupType.Train,
            Name = name,
            IsUserAuthored = true,
            HeadBlockId = headBlockId,
            HeadBlockEnd = headPosition.End,
            StartOffset = headPosition.StartOffset,
            DccAddress = dccAddress,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>Create a system-authored Consist/Parked/Staging/System row.</summary>
    public static Group CreateSystemAuthored(
        Guid organizationId,
        Guid layoutId,
        GroupType type,
        string name,
        Guid headBlockId)
    {
        ValidateName(name);
        // Only CreateTrain builds Train rows and only CreateOffLayout builds OffLayout rows, so
        // every other type comes through here.
        if (type == GroupType.Train)
            throw new ArgumentException("Train is user-authored; use CreateTrain().", nameof(type));
        if (type == GroupType.OffLayout)
            throw new ArgumentException("OffLayout has no layout/block; use CreateOffLayout().", nameof(type));

        return new Group
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Type = type,
            Name = name,
            IsUserAuthored = false,
            HeadBlockId = headBlockId,
            CreatedAt = DateTime.UtcNow,
        };
    }

    public static Group CreateOffLayout(Guid organizationId, string name)
    {
        ValidateName(name);

        // OffLayout rows have no layout or head block; both are left null.
        return new Group
        {
            OrganizationId = organizationId,
            LayoutId = null,
            Type = GroupType.OffLayout,
            Name = name,
            IsUserAuthored = false,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>Move a train by setting its head position. Called from TrainService.ApplyMove.</summary>
    public void MoveTo(Guid newHeadBlockId, BlockPosition newHeadPosition)
    {
        // Only Train groups can move, change speed or stop; any other type throws
        // InvalidOperationException.
        RequireTrain();
        HeadBlockId = newHeadBlockId;
        HeadBlockEnd = newHeadPosition.End;
        StartOffset = newHeadPosition.StartOffset;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Speed mutation per architecture.md §5.14. Called from TrainService speed operations.</summary>
    public void SetSpeed(byte direction, short speedStep)
    {
        RequireTrain();
        // Checked before speed, so an invalid direction throws even when the speed step is valid.
        if (direction > 1)
            throw new ArgumentOutOfRangeException(nameof(direction), direction, "Direction must be 0 (Forward) or 1 (Reverse).");
        // Accepts 0..127, one wider than the 0..126 preset cap on DiagnosticPreset.
        if (speedStep is < 0 or > 127)
            throw new ArgumentOutOfRangeException(nameof(speedStep), speedStep, "SpeedStep must be 0..127.");

        Direction = direction;
        SpeedStep = speedStep;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Stop()
    {
        RequireTrain();
        Direction = null;
        SpeedStep = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Refresh the cached / derived columns. Called from TrainService.OnTrainEntryChanged handler.</summary>
    public void RecomputeCache(int? lengthMm, int? weightKg, Guid? tailBlockId, string? blocksOccupiedJson)
    {
        // All four cached values are replaced together; passing null clears one.
        LengthMm = lengthMm;
        WeightKg = weightKg;
        TailBlockId = tailBlockId;
        BlocksOccupiedJson = blocksOccupiedJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Rename(string newName)
    {
        ValidateName(newName);
        Name = newName;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft-delete (stamp DeletedAt) rather than leaving the row to a raw SQL
    /// DELETE — a hard delete would cascade-remove the Group's Car membership
    /// and orphan its TrainCar pieces. The Car/TrainCar membership is left
    /// untouched so the Group (and its consist, if the departure fails) remain
    /// recoverable; the caller filters on DeletedAt.
    /// </summary>
    public void SoftDelete(string deletedBy)
    {
        // Only stamps DeletedAt and DeletedBy; membership rows are not touched, and filtering is
        // left to callers.
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
        UpdatedAt = DateTime.UtcNow;
    }

    private void RequireTrain()
    {
        if (Type != GroupType.Train)
            throw new InvalidOperationException($"Operation only valid on Train groups; this is {Type}.");
    }

    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Group name is required.", nameof(name));
        // Length is measured on the raw name, so leading and trailing spaces count toward the 120
        // limit.
        if (name.Length > 120)
            throw new ArgumentException("Group name max 120 chars.", nameof(name));
    }
}
