using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Production duplicate-detection wiring per Docs/DUPLICATE_DETECTION_DESIGN.md
/// section 4. Reads the DDS_RULES and DDS_MIN_PACKET_SCORE environment-variable
/// configuration ONCE at startup, evaluates rules against an InventoryItem on
/// demand, and persists a DuplicateGroup when the combined confidence crosses
/// threshold.
///
/// Idempotent by content: for each (rule, candidate-pair), an existing
/// DuplicateCandidate with matching MatchedFields and MatchValue is reused on
/// re-run rather than creating a duplicate candidate row.
/// </summary>
public interface IDuplicateDetectionService
{
    /// <summary>
    /// Evaluate all rules in the loaded ruleset against the given inventory
    /// item and persist a DuplicateGroup when the highest single-rule
    /// confidence is at or above DDS_MIN_PACKET_SCORE (default 0.85).
    /// Returns the detection result, including the persisted group's ID
    /// when one was created.
    /// </summary>
    Task<DuplicateGroupDetectionResult> EvaluateAsync(Guid rollingStockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetch a persisted DuplicateGroup by ID with its candidates eagerly
    /// loaded. Null when the group does not exist.
    /// </summary>
    Task<DuplicateGroup?> GetGroupAsync(Guid groupId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirm a DuplicateGroup as a duplicate (status -> Confirmed).
    /// </summary>
    Task ConfirmAsync(Guid groupId, Guid userId, string? notes = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Dismiss a DuplicateGroup as a false alarm (status -> Dismissed).
    /// </summary>
    Task DismissAsync(Guid groupId, Guid userId, string? notes = null, CancellationToken cancellationToken = default);
}
