namespace NorraTia.Domain.RailCommand.Movement;

/// <summary>
/// Pure domain decision engine turning block-occupancy and route-loss outcomes into
/// authority actions. Carries no state and performs no I/O: callers own allocation
/// persistence, routing retries and publishing.
/// </summary>
public sealed class AuthorityOrchestrationEngine
{
    public const int DefaultMaxRouteLossRetries = 3;
    private readonly int _maxRouteLossRetries;

    public AuthorityOrchestrationEngine(int maxRouteLossRetries = DefaultMaxRouteLossRetries)
    {
        // Zero is allowed and means the first route loss revokes at once.
        if (maxRouteLossRetries < 0)
            throw new ArgumentOutOfRangeException(nameof(maxRouteLossRetries));

        _maxRouteLossRetries = maxRouteLossRetries;
    }

    /// <summary>
    /// Called when the controlled train advances into a block. Allocation is always
    /// next-blocks-only: at most one unallocated block ahead, in authority order.
    /// </summary>
    public AuthorityOrchestrationDecision OnOccupancyAdvanced(MovementAuthority authority, Guid enteredBlockId)
    {
        ArgumentNullException.ThrowIfNull(authority);

        if (authority.IsTerminal)
            return AuthorityOrchestrationDecision.None("Authority is terminal.");

        // Entering a block outside this authority's order causes no allocation, even if blocks
        // remain ahead.
        if (!authority.BlockOrder.Contains(enteredBlockId))
            return AuthorityOrchestrationDecision.None("Entered block is outside this authority's order.");

        var next = authority.UnallocatedAhead.FirstOrDefault();
        // Guid.Empty is the FirstOrDefault result for an empty sequence, so a nothing-ahead state
        // is read as no next block.
        if (next == Guid.Empty)
            return AuthorityOrchestrationDecision.None("No further blocks to allocate.");

        // Only the first unallocated block is returned; each advance allocates at most one block.
        return AuthorityOrchestrationDecision.AllocateNext(next);
    }

    /// <summary>
    /// Called when a block this authority holds clears. Releases the cleared block (the
    /// block the train just left).
    /// </summary>
    public AuthorityOrchestrationDecision OnBlockCleared(MovementAuthority authority, Guid clearedBlockId)
    {
        ArgumentNullException.ThrowIfNull(authority);

        if (authority.IsTerminal)
            return AuthorityOrchestrationDecision.None("Authority is terminal.");

        // Only blocks the authority holds can be released, so a clear from another train's block
        // is ignored.
        if (!authority.AllocatedBlocks.Contains(clearedBlockId))
            return AuthorityOrchestrationDecision.None("Cleared block is not held by this authority.");

        return AuthorityOrchestrationDecision.ReleaseBehind(clearedBlockId);
    }

    /// <summary>
    /// Routing-loss handling. loss 1..maxRetries yields <c>Retry</c>; the
    /// (maxRetries + 1)-th consecutive loss yields <c>Revoke</c>, so an unroutable
    /// destination fails fast instead of hanging.
    /// </summary>
    public AuthorityOrchestrationDecision OnRouteLoss(MovementAuthority authority, int consecutiveLossCount)
    {
        ArgumentNullException.ThrowIfNull(authority);

        if (consecutiveLossCount < 1)
            throw new ArgumentOutOfRangeException(
                nameof(consecutiveLossCount), "Loss count starts at 1.");

        // A terminal authority returns None even past the budget, so it is never revoked twice.
        if (authority.IsTerminal)
            return AuthorityOrchestrationDecision.None("Authority is terminal.");

        // With the default of 3, losses 1 to 3 retry and loss 4 revokes.
        if (consecutiveLossCount <= _maxRouteLossRetries)
            return AuthorityOrchestrationDecision.Retry(
                $"Route loss {consecutiveLossCount}/{_maxRouteLossRetries} — retry with backoff.");

        return AuthorityOrchestrationDecision.Revoke(
            $"Route loss exceeded retry budget ({_maxRouteLossRetries}); revoking authority.");
    }
}

/// <summary>
/// A domain decision emitted by <see cref="AuthorityOrchestrationEngine"/>.
/// </summary>
public sealed record AuthorityOrchestrationDecision
{
    public required AuthorityOrchestrationActionKind Kind { get; init; }
    public Guid? BlockId { get; init; }
    public string? Rationale { get; init; }

    public static AuthorityOrchestrationDecision None(string? rationale = null) =>
        new() { Kind = AuthorityOrchestrationActionKind.None, Rationale = rationale };

    public static AuthorityOrchestrationDecision AllocateNext(Guid blockId) =>
        new() { Kind = AuthorityOrchestrationActionKind.AllocateNext, BlockId = blockId };

    public static AuthorityOrchestrationDecision ReleaseBehind(Guid blockId) =>
        new() { Kind = AuthorityOrchestrationActionKind.ReleaseBehind, BlockId = blockId };

    public static AuthorityOrchestrationDecision Complete(string? rationale = null) =>
        new() { Kind = AuthorityOrchestrationActionKind.Complete, Rationale = rationale };

    public static AuthorityOrchestrationDecision Retry(string? rationale = null) =>
        new() { Kind = AuthorityOrchestrationActionKind.Retry, Rationale = rationale };

    public static AuthorityOrchestrationDecision Revoke(string? rationale = null) =>
        new() { Kind = AuthorityOrchestrationActionKind.Revoke, Rationale = rationale };
}
