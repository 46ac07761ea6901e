/*
 * Replays movement-authority events into LayoutState and checks the authority it builds. Fact
 * wraps a payload in an OperationsEvent with a rising sequence number, and Apply folds each event
 * into the state. A snapshot that round-trips through JSON must keep the authorities, so that
 * later events still apply to the restored state.
 */
using System.Text.Json;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Movement;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Tests.Domain;

public class MovementAuthorityReplayTests
{
    private static readonly Guid Layout = Guid.NewGuid();
    /// <summary>
    /// xUnit creates a new class instance for each test, so the sequence numbers in every test
    /// start again at 1.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// blockId is left null for request events. The other event kinds name the block that was
    /// granted, allocated or released.
    /// </summary>
    private OperationsEvent Fact(OperationsEventType type, Guid authorityId, Guid trainId, Guid[] order, Guid? blockId = null)
    {
        var evt = OperationsEvent.Create(Layout, Guid.Empty, type, eventData: JsonSerializer.Serialize(
            new MovementAuthorityEventPayload { AuthorityId = authorityId, TrainId = trainId, BlockOrder = order.ToList(), BlockId = blockId }));
        evt.SetSequenceNumber(++_sequence);
        return evt;
    }

    [Fact]
    public void Replayed_authority_advances_block_by_block_and_ignores_a_second_grant()
    {
        Guid id = Guid.NewGuid(), train = Guid.NewGuid(), b1 = Guid.NewGuid(), b2 = Guid.NewGuid(), b3 = Guid.NewGuid();
        Guid[] order = [b1, b2, b3];
        var state = LayoutState.Empty(Layout, Guid.NewGuid());

        state.Apply(Fact(OperationsEventType.MovementAuthorityRequested, id, train, order));
        state.Apply(Fact(OperationsEventType.MovementAuthorityGranted, id, train, order, b1));
        state.Apply(Fact(OperationsEventType.MovementAuthorityBlockAllocated, id, train, order, b2));
        state.Apply(Fact(OperationsEventType.MovementAuthorityBlockReleased, id, train, order, b1));
        // A second grant of b1, arriving after b1 was released, is expected to be ignored, so the
        // allocated blocks stay [b2].
        state.Apply(Fact(OperationsEventType.MovementAuthorityGranted, id, train, order, b1));

        MovementAuthority authority = state.MovementAuthorities[id];
        Assert.Equal(MovementAuthorityStatus.Active, authority.Status);
        Assert.Equal([b2], authority.AllocatedBlocks);
        // The ignored grant still moves the sequence on: all five applied events count, so the
        // last sequence number is 5.
        Assert.Equal(5, state.LastSequenceNumber);

        // Once occupancy reaches b2, the engine is expected to allocate the next block in the
        // order, which is b3.
        var decision = new AuthorityOrchestrationEngine().OnOccupancyAdvanced(authority, b2);
        Assert.Equal(AuthorityOrchestrationActionKind.AllocateNext, decision.Kind);
        Assert.Equal(b3, decision.BlockId);
    }

    [Fact]
    public void Authorities_survive_a_snapshot_round_trip_and_later_events_still_apply()
    {
        Guid id = Guid.NewGuid(), train = Guid.NewGuid(), b1 = Guid.NewGuid(), b2 = Guid.NewGuid();
        Guid[] order = [b1, b2];
        var state = LayoutState.Empty(Layout, Guid.NewGuid());
        state.Apply(Fact(OperationsEventType.MovementAuthorityRequested, id, train, order));
        state.Apply(Fact(OperationsEventType.MovementAuthorityGranted, id, train, order, b1));

        // The snapshot is serialized and then deserialized, so the test proves it survives JSON
        // and not just an in-memory copy.
        var snapshot = JsonSerializer.Deserialize<LayoutStateSnapshot>(JsonSerializer.Serialize(state.TakeSnapshot()))!;
        var restored = LayoutState.FromSnapshot(snapshot);
        restored.Apply(Fact(OperationsEventType.MovementAuthorityBlockAllocated, id, train, order, b2));

        MovementAuthority authority = restored.MovementAuthorities[id];
        Assert.Equal(MovementAuthorityStatus.Active, authority.Status);
        // The restored authority keeps b1 from the snapshot and adds b2 from the event applied
        // after the restore.
        Assert.Equal([b1, b2], authority.AllocatedBlocks);
    }
}
