/*
 * Holds the changeable state of one rail block: occupancy, reservation, lock, direction, power,
 * per-end entry and exit locks, and the trains detected in it. Instances come from CreateEmpty or
 * FromSnapshot, and every later change goes through a mutator method because all setters are
 * private. Occupancy, reservation and detection are stored separately, and no method checks one
 * against another, so a block can be reserved by one train while occupied by or detecting another.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.State;

public sealed class BlockState
{
    public bool IsOccupied { get; private set; }
    public Guid? OccupyingTrainId { get; private set; }
    public int? SpeedLimit { get; private set; }
    public bool IsReserved { get; private set; }
    public Guid? ReservedByTrainId { get; private set; }
    public bool IsLocked { get; private set; }

    public BlockDirection Direction { get; private set; }
    public BlockPowerState PowerState { get; private set; }

    public bool EntryLockA { get; private set; }
    public bool EntryLockB { get; private set; }
    public bool ExitLockA { get; private set; }
    public bool ExitLockB { get; private set; }

    /// <summary>
    /// DetectTrain keeps this list free of duplicates, but FromSnapshot copies its input as given,
    /// duplicates included.
    /// </summary>
    private readonly List<Guid> _detectedTrainIds = [];
    public IReadOnlyList<Guid> DetectedTrainIds => _detectedTrainIds;

    private BlockState(
        bool isOccupied,
        Guid? occupyingTrainId,
        int? speedLimit)
    {
        IsOccupied = isOccupied;
        OccupyingTrainId = occupyingTrainId;
        SpeedLimit = speedLimit;
    }

    public static BlockState CreateEmpty()
    {
        return new BlockState(
            isOccupied: false,
            occupyingTrainId: null,
            speedLimit: null);
    }

    /// <summary>
    /// Rebuilds a block from stored values. Reservation, lock, direction and power are not
    /// parameters, so they start as false, null or the enums' default values.
    /// </summary>
    public static BlockState FromSnapshot(
        bool isOccupied,
        Guid? occupyingTrainId,
        int? speedLimit,
        bool entryLockA = false,
        bool entryLockB = false,
        bool exitLockA = false,
        bool exitLockB = false,
        IReadOnlyList<Guid>? detectedTrainIds = null)
    {
        var state = new BlockState(isOccupied, occupyingTrainId, speedLimit)
        {
            EntryLockA = entryLockA,
            EntryLockB = entryLockB,
            ExitLockA = exitLockA,
            ExitLockB = exitLockB,
        };

        if (detectedTrainIds is not null)
        {
            state._detectedTrainIds.AddRange(detectedTrainIds);
        }

        return state;
    }

    /// <summary>
    /// Accepts a null id, so a block can be marked occupied without naming a train.
    /// </summary>
    public void Occupy(Guid? trainId)
    {
        IsOccupied = true;
        OccupyingTrainId = trainId;
    }

    /// <summary>
    /// Resets only occupancy; the reservation, locks and detected trains are left unchanged.
    /// </summary>
    public void Clear()
    {
        IsOccupied = false;
        OccupyingTrainId = null;
    }

    public void SetSpeedLimit(int? speedLimit)
    {
        SpeedLimit = speedLimit;
    }

    public void Reserve(Guid trainId)
    {
        IsReserved = true;
        ReservedByTrainId = trainId;
    }

    public void ReleaseReservation()
    {
        IsReserved = false;
        ReservedByTrainId = null;
    }

    public void Lock() => IsLocked = true;
    public void Unlock() => IsLocked = false;

    public void SetDirection(BlockDirection direction) => Direction = direction;
    public void SetPowerState(BlockPowerState powerState) => PowerState = powerState;

    /// <summary>
    /// Any end other than A sets the B lock, so an undefined BlockEnd value also lands on B.
    /// </summary>
    public void SetEntryLock(BlockEnd end, bool locked)
    {
        if (end == BlockEnd.A) EntryLockA = locked;
        else EntryLockB = locked;
    }

    public void SetExitLock(BlockEnd end, bool locked)
    {
        if (end == BlockEnd.A) ExitLockA = locked;
        else ExitLockB = locked;
    }

    public void DetectTrain(Guid trainId)
    {
        if (!_detectedTrainIds.Contains(trainId))
            _detectedTrainIds.Add(trainId);
    }

    public void ClearDetectedTrain(Guid trainId)
    {
        // Removes only the first match and does nothing if the id is absent.
        _detectedTrainIds.Remove(trainId);
    }
}
