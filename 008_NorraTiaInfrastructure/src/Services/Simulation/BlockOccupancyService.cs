using System.Collections.Concurrent;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Block occupancy per layout. Physical occupancy comes from sensor reports held here; virtual
/// occupancy, reservations, train names and approach come from the running operations state
/// (<see cref="IOperationsEngine.CurrentState"/>) when it belongs to the layout asked, its blocks
/// keyed by their id in string form.
/// </summary>
public class BlockOccupancyService : IBlockOccupancyService
{
    private static readonly string[] OccupiedValues = ["active", "occupied", "on", "high", "true", "1"];
    private static readonly string[] ClearValues = ["inactive", "clear", "empty", "off", "low", "false", "0"];

    private readonly IOperationsEngine? _operationsEngine;

    // layoutId → (blockId → last reported or restored state)
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, BlockOccupancyInfo>> _reported = new();

    public BlockOccupancyService(IOperationsEngine? operationsEngine = null)
    {
        _operationsEngine = operationsEngine;
    }

    public BlockOccupancyInfo? GetBlockOccupancy(Guid layoutId, string blockId)
        => GetAllBlockOccupancy(layoutId).FirstOrDefault(b => b.BlockId == blockId);

    public IReadOnlyList<BlockOccupancyInfo> GetAllBlockOccupancy(Guid layoutId)
    {
        var blocks = new Dictionary<string, BlockOccupancyInfo>(Reported(layoutId));
        var state = RunningState(layoutId);
        if (state != null)
        {
            foreach (var (id, block) in state.Blocks)
            {
                var key = id.ToString();
                blocks.TryGetValue(key, out var reported);
                blocks[key] = Merge(key, reported, block, state);
            }
        }
        return blocks.Values.OrderBy(b => b.BlockId, StringComparer.Ordinal).ToList();
    }

    public bool IsBlockOccupied(Guid layoutId, string blockId)
        => GetBlockOccupancy(layoutId, blockId)?.IsOccupied == true;

    public Guid? GetTrainInBlock(Guid layoutId, string blockId)
        => GetBlockOccupancy(layoutId, blockId)?.OccupyingTrainId;

    public IReadOnlyList<string> GetOccupiedBlockIds(Guid layoutId)
        => GetAllBlockOccupancy(layoutId).Where(b => b.IsOccupied).Select(b => b.BlockId).ToList();

    public void ReportPhysicalOccupancy(Guid layoutId, string blockId, bool isOccupied, Guid? trainId = null)
    {
        var blocks = Reported(layoutId);
        blocks.TryGetValue(blockId, out var previous);
        blocks[blockId] = new BlockOccupancyInfo
        {
            BlockId = blockId,
            IsOccupied = isOccupied,
            Source = OccupancySource.Physical,
            IsPhysicallyOccupied = isOccupied,
            OccupyingTrainId = isOccupied ? trainId : null,
            State = isOccupied ? BlockOccupancyState.Occupied : BlockOccupancyState.Clear,
            IsReserved = previous?.IsReserved == true,
            LastStateChange = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Active/Inactive (as sensors store them), On/Off, 1/0 and true/false are understood; any other
    /// value (Unknown, Inconsistent) leaves the block as it was.
    /// </summary>
    public void ReportSensorValue(Guid layoutId, string blockId, string sensorValue)
    {
        var value = sensorValue.Trim().ToLowerInvariant();
        if (OccupiedValues.Contains(value))
            ReportPhysicalOccupancy(layoutId, blockId, true);
        else if (ClearValues.Contains(value))
            ReportPhysicalOccupancy(layoutId, blockId, false);
    }

    /// <summary>
    /// A block is approached when a live movement authority's block order runs through a block the
    /// authority's train occupies and then on to this block.
    /// </summary>
    public BlockApproachState GetApproachState(Guid layoutId, string blockId)
    {
        var from = new List<string>();
        var state = RunningState(layoutId);
        if (state != null)
        {
            var blocks = GetAllBlockOccupancy(layoutId);
            foreach (var authority in state.MovementAuthorities.Values.Where(a => !a.IsTerminal))
            {
                var order = authority.BlockOrder.Select(b => b.ToString()).ToList();
                var target = order.IndexOf(blockId);
                from.AddRange(blocks
                    .Where(b => b.OccupyingTrainId == authority.TrainId && order.IndexOf(b.BlockId) is var i && i >= 0 && i < target)
                    .Select(b => b.BlockId));
            }
        }
        return new BlockApproachState { BlockId = blockId, IsApproaching = from.Count > 0, ApproachingFromBlockIds = from };
    }

    public IReadOnlyList<BlockReservationInfo> GetBlockReservations(Guid layoutId)
    {
        var state = RunningState(layoutId);
        return GetAllBlockOccupancy(layoutId)
            .Where(b => b.IsReserved)
            .Select(b => new BlockReservationInfo
            {
                BlockId = b.BlockId,
                IsReserved = true,
                ReservedByTrainId = state != null && Guid.TryParse(b.BlockId, out var id) && state.Blocks.TryGetValue(id, out var block)
                    ? block.ReservedByTrainId
                    : null
            })
            .ToList();
    }

    public BlockOccupancySnapshot GetSnapshot(Guid layoutId) => new()
    {
        LayoutId = layoutId,
        CapturedAt = DateTime.UtcNow,
        BlockStates = GetAllBlockOccupancy(layoutId).ToList()
    };

    public void RestoreFromSnapshot(Guid layoutId, BlockOccupancySnapshot snapshot)
    {
        _reported[layoutId] = new ConcurrentDictionary<string, BlockOccupancyInfo>(
            snapshot.BlockStates.Select(b => KeyValuePair.Create(b.BlockId, b)));
    }

    private ConcurrentDictionary<string, BlockOccupancyInfo> Reported(Guid layoutId)
        => _reported.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, BlockOccupancyInfo>());

    private LayoutState? RunningState(Guid layoutId)
        => _operationsEngine?.CurrentState is { } state && state.LayoutId == layoutId ? state : null;

    /// <summary>
    /// Occupied when the sensor or the operations state says so; the operations state's train wins.
    /// </summary>
    private static BlockOccupancyInfo Merge(string blockId, BlockOccupancyInfo? reported, BlockState block, LayoutState state)
    {
        var physical = reported?.IsPhysicallyOccupied == true;
        var occupied = physical || block.IsOccupied;
        var trainId = block.OccupyingTrainId ?? reported?.OccupyingTrainId;
        return new BlockOccupancyInfo
        {
            BlockId = blockId,
            IsOccupied = occupied,
            Source = physical ? OccupancySource.Physical : OccupancySource.Virtual,
            IsPhysicallyOccupied = physical,
            IsVirtuallyOccupied = block.IsOccupied,
            OccupyingTrainId = trainId,
            OccupyingTrainName = trainId is { } id && state.Trains.TryGetValue(id, out var train) ? train.Name : reported?.OccupyingTrainName,
            State = occupied ? BlockOccupancyState.Occupied : BlockOccupancyState.Clear,
            IsReserved = block.IsReserved,
            LastStateChange = reported?.LastStateChange ?? default
        };
    }
}
