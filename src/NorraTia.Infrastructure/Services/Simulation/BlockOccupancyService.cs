using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Block occupancy read from, and sensor reports written to, the layout's simulation state
/// (<see cref="LayoutSimulationState"/>): physical block states from sensors, virtual block states
/// from the simulated trains, approach from the CTC approach locks.
/// </summary>
public class BlockOccupancyService : IBlockOccupancyService
{
    private static readonly string[] OccupiedValues = ["active", "occupied", "on", "high", "true", "1"];
    private static readonly string[] ClearValues = ["inactive", "clear", "empty", "off", "low", "false", "0"];

    private readonly ISimulationEngine _simulationEngine;

    public BlockOccupancyService(ISimulationEngine simulationEngine)
    {
        _simulationEngine = simulationEngine;
    }

    public BlockOccupancyInfo? GetBlockOccupancy(Guid layoutId, string blockId)
    {
        var state = _simulationEngine.GetState(layoutId);
        return state != null && (state.PhysicalBlockStates.ContainsKey(blockId) || state.VirtualBlockStates.ContainsKey(blockId))
            ? ToInfo(state, blockId)
            : null;
    }

    public IReadOnlyList<BlockOccupancyInfo> GetAllBlockOccupancy(Guid layoutId)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null) return [];
        return state.PhysicalBlockStates.Keys.Union(state.VirtualBlockStates.Keys)
            .Order(StringComparer.Ordinal)
            .Select(id => ToInfo(state, id))
            .ToList();
    }

    public bool IsBlockOccupied(Guid layoutId, string blockId)
        => GetBlockOccupancy(layoutId, blockId)?.IsOccupied == true;

    public Guid? GetTrainInBlock(Guid layoutId, string blockId)
        => GetBlockOccupancy(layoutId, blockId)?.OccupyingTrainId;

    public IReadOnlyList<string> GetOccupiedBlockIds(Guid layoutId)
        => GetAllBlockOccupancy(layoutId).Where(b => b.IsOccupied).Select(b => b.BlockId).ToList();

    public void ReportPhysicalOccupancy(Guid layoutId, string blockId, bool isOccupied, Guid? trainId = null)
        => Report(layoutId, blockId, isOccupied, trainId, null);

    /// <summary>
    /// Active/Inactive (as sensors store them), On/Off, 1/0 and true/false set the occupancy; any
    /// other value (Unknown, Inconsistent) is kept as the sensor value and leaves occupancy as it was.
    /// </summary>
    public void ReportSensorValue(Guid layoutId, string blockId, string sensorValue)
    {
        var value = sensorValue.Trim().ToLowerInvariant();
        bool? occupied = OccupiedValues.Contains(value) ? true : ClearValues.Contains(value) ? false : null;
        Report(layoutId, blockId, occupied, null, sensorValue);
    }

    public BlockApproachState GetApproachState(Guid layoutId, string blockId)
    {
        var locks = _simulationEngine.GetState(layoutId)?.ApproachLocks.Values
            .Where(l => l.ElementId == blockId && l.IsLocked)
            .ToList() ?? [];
        return new BlockApproachState
        {
            BlockId = blockId,
            IsApproaching = locks.Count > 0,
            ApproachingFromBlockIds = locks.Select(l => l.ApproachingFromBlockId).OfType<string>().ToList()
        };
    }

    public IReadOnlyList<BlockReservationInfo> GetBlockReservations(Guid layoutId)
        => GetAllBlockOccupancy(layoutId)
            .Where(b => b.IsReserved)
            .Select(b => new BlockReservationInfo { BlockId = b.BlockId, IsReserved = true })
            .ToList();

    public BlockOccupancySnapshot GetSnapshot(Guid layoutId) => new()
    {
        LayoutId = layoutId,
        CapturedAt = DateTime.UtcNow,
        BlockStates = GetAllBlockOccupancy(layoutId).ToList()
    };

    public void RestoreFromSnapshot(Guid layoutId, BlockOccupancySnapshot snapshot)
    {
        var state = StateFor(layoutId);
        state.PhysicalBlockStates.Clear();
        state.VirtualBlockStates.Clear();
        foreach (var block in snapshot.BlockStates)
        {
            state.PhysicalBlockStates[block.BlockId] = new BlockPhysicalState
            {
                BlockId = block.BlockId,
                IsOccupied = block.IsPhysicallyOccupied,
                OccupyingTrainId = block.IsPhysicallyOccupied ? block.OccupyingTrainId : null,
                LastUpdated = block.LastStateChange
            };
            state.VirtualBlockStates[block.BlockId] = new BlockVirtualState
            {
                BlockId = block.BlockId,
                IsOccupied = block.IsVirtuallyOccupied,
                OccupyingTrainId = block.IsVirtuallyOccupied ? block.OccupyingTrainId : null,
                TrainProgress = block.TrainProgress,
                IsReserved = block.IsReserved
            };
        }
    }

    private void Report(Guid layoutId, string blockId, bool? isOccupied, Guid? trainId, string? sensorValue)
    {
        var blocks = StateFor(layoutId).PhysicalBlockStates;
        blocks.TryGetValue(blockId, out var previous);
        var occupied = isOccupied ?? previous?.IsOccupied ?? false;
        blocks[blockId] = new BlockPhysicalState
        {
            BlockId = blockId,
            IsOccupied = occupied,
            OccupyingTrainId = !occupied ? null : isOccupied.HasValue ? trainId : previous?.OccupyingTrainId,
            LastUpdated = isOccupied.HasValue || previous == null ? DateTime.UtcNow : previous.LastUpdated,
            SensorValue = sensorValue ?? previous?.SensorValue
        };
    }

    /// <summary>
    /// Sensor reports for a layout the engine does not run yet register it, so they are not lost.
    /// </summary>
    private LayoutSimulationState StateFor(Guid layoutId)
    {
        _simulationEngine.RegisterLayout(layoutId);
        return _simulationEngine.GetState(layoutId)!;
    }

    /// <summary>
    /// Occupied when either the sensor or the simulation holds a train there; the simulated train's
    /// id and name win over the sensor's.
    /// </summary>
    private static BlockOccupancyInfo ToInfo(LayoutSimulationState state, string blockId)
    {
        state.PhysicalBlockStates.TryGetValue(blockId, out var physical);
        state.VirtualBlockStates.TryGetValue(blockId, out var simulated);
        var isPhysical = physical?.IsOccupied == true;
        var isVirtual = simulated?.IsOccupied == true;
        var trainId = (isVirtual ? simulated!.OccupyingTrainId : null) ?? (isPhysical ? physical!.OccupyingTrainId : null);
        return new BlockOccupancyInfo
        {
            BlockId = blockId,
            IsOccupied = isPhysical || isVirtual,
            Source = isPhysical || !isVirtual ? OccupancySource.Physical : OccupancySource.Virtual,
            IsPhysicallyOccupied = isPhysical,
            IsVirtuallyOccupied = isVirtual,
            OccupyingTrainId = trainId,
            OccupyingTrainName = state.VirtualTrains.FirstOrDefault(t => t.Id == trainId || (trainId != null && t.PhysicalTrainId == trainId))?.Name,
            TrainProgress = simulated?.TrainProgress ?? 0,
            State = isPhysical || isVirtual ? BlockOccupancyState.Occupied : BlockOccupancyState.Clear,
            IsReserved = simulated?.IsReserved == true,
            LastStateChange = physical?.LastUpdated ?? default
        };
    }
}
