/*
 * Exercises MovementAuthorityService against an InMemoryEventStore and a LayoutState that starts
 * empty for one layout, session and organization. Requests, grants and releases change the state
 * passed in and append events to the store. AuthorityRuntimeFollower feeds occupancy and clearance
 * events through the service. Replaying the stored session events onto a fresh state has to
 * rebuild the same authority. The second test covers a conflicting grant, a blank revoke reason, a
 * repeat grant that must leave the store unchanged, and completion when the last held block is
 * released.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Movement;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Movement authorities through MovementAuthorityService: granted, then followed block by block
/// by AuthorityRuntimeFollower, each step kept in the session's event store.
/// </summary>
public class MovementAuthorityServiceTests
{
    /// <summary>
    /// Each test builds its own store and state, so these shared ids don't tie the tests together.
    /// </summary>
    private static readonly Guid Layout = Guid.NewGuid(), Session = Guid.NewGuid(), Organization = Guid.NewGuid();

    /// <summary>
    /// The optional train id goes on through SetTrain, and the clearance event below passes none.
    /// </summary>
    private static OperationsEvent Event(OperationsEventType type, Guid block, Guid? train = null)
    {
        var evt = OperationsEvent.Create(Layout, Organization, type, block);
        evt.SetTrain(train);
        return evt;
    }

    [Fact]
    public async Task The_follower_allocates_ahead_and_releases_behind_and_the_log_replays_the_same_authority()
    {
        var store = new InMemoryEventStore();
        var service = new MovementAuthorityService(store, NullLogger<MovementAuthorityService>.Instance);
        var state = LayoutState.Empty(Layout, Session, Organization);
        Guid train = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid();
        var authority = await service.RequestAuthorityAsync(new MovementAuthorityRequest { TrainId = train, BlockOrder = [a, b, c, d] }, state);

        var grant = await service.GrantAuthorityAsync(authority.Id, state);
        Assert.True(grant.Granted);
        // The grant allocates only the first two of the four requested blocks.
        Assert.Equal([a, b], grant.Authority.AllocatedBlocks);

        var follower = new AuthorityRuntimeFollower(service, new AuthorityOrchestrationEngine(), NullLogger<AuthorityRuntimeFollower>.Instance);
        // The train enters a and then a clears. That moves the window one block: a is released
        // behind and c is allocated ahead, which leaves [b, c].
        var applied = await follower.FollowAsync(
            [Event(OperationsEventType.OccupancyAdvanced, a, train), Event(OperationsEventType.BlockCleared, a)], state);

        Assert.Equal(2, applied);
        var followed = state.MovementAuthorities[authority.Id];
        Assert.Equal(MovementAuthorityStatus.Active, followed.Status);
        Assert.Equal([b, c], followed.AllocatedBlocks);
        Assert.Equal([a], followed.ReleasedBlocks);

        // This state is rebuilt only from the session's stored events, so matching allocations and
        // status show that each step was kept as an event and not only changed in memory.
        var replayed = LayoutState.Empty(Layout, Session, Organization);
        foreach (var evt in await store.GetEventsForSessionAsync(Session))
            replayed.Apply(evt);
        Assert.Equal(followed.AllocatedBlocks, replayed.MovementAuthorities[authority.Id].AllocatedBlocks);
        Assert.Equal(followed.Status, replayed.MovementAuthorities[authority.Id].Status);
    }

    [Fact]
    public async Task A_held_block_refuses_a_grant_revoking_needs_a_reason_and_releasing_the_last_block_completes()
    {
        var store = new InMemoryEventStore();
        var service = new MovementAuthorityService(store, NullLogger<MovementAuthorityService>.Instance);
        var state = LayoutState.Empty(Layout, Session, Organization);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), e = Guid.NewGuid();
        var first = await service.RequestAuthorityAsync(new MovementAuthorityRequest { TrainId = Guid.NewGuid(), BlockOrder = [a, b] }, state);
        await service.GrantAuthorityAsync(first.Id, state);
        // The second authority asks for b, which the first already holds.
        var second = await service.RequestAuthorityAsync(new MovementAuthorityRequest { TrainId = Guid.NewGuid(), BlockOrder = [b, e] }, state);

        var refused = await service.GrantAuthorityAsync(second.Id, state);

        Assert.False(refused.Granted);
        // The refusal reason names the id of the authority holding the block.
        Assert.Contains(first.Id.ToString(), refused.Reason);
        Assert.Equal(MovementAuthorityStatus.Requested, state.MovementAuthorities[second.Id].Status);
        // A reason of only whitespace is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => service.RevokeAuthorityAsync(second.Id, state, " "));
        // Counting events before the repeat grant shows that the rejected call appends nothing.
        var eventsBefore = (await store.GetEventsForSessionAsync(Session)).Count;
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GrantAuthorityAsync(first.Id, state));
        Assert.Equal(eventsBefore, (await store.GetEventsForSessionAsync(Session)).Count);

        await service.ReleaseBlockAsync(first.Id, a, state);
        // Releasing b, the last held block, completes the first authority and frees b, so the
        // refused grant now succeeds.
        var done = await service.ReleaseBlockAsync(first.Id, b, state);

        Assert.Equal(MovementAuthorityStatus.Completed, done.Status);
        Assert.True((await service.GrantAuthorityAsync(second.Id, state)).Granted);
    }
}
