using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for generating RailCommand switchlists from industry work orders.
/// Handles move optimization, train consolidation, and industry work sequencing.
/// </summary>
public interface ISwitchlistGeneratorService
{
    /// <summary>
    /// Generate a new switchlist based on pending industry moves.
    /// </summary>
    Task<SwitchlistGenerationResult> GenerateSwitchlistAsync(
        GenerateSwitchlistRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get pending work items for a layout.
    /// </summary>
    Task<List<IndustryWorkSummary>> GetPendingWorkAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Optimize the move sequence to minimize conflicts and maximize efficiency.
    /// </summary>
    Task<SwitchList> OptimizeMoveSequenceAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Add a manual move to an existing switchlist.
    /// </summary>
    Task<SwitchlistGenerationResult> AddMoveToSwitchlistAsync(
        Guid switchlistId,
        AddMoveRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a move from a switchlist.
    /// </summary>
    Task<SwitchlistGenerationResult> RemoveMoveFromSwitchlistAsync(
        Guid switchlistId,
        Guid moveId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a switchlist by ID with all moves.
    /// </summary>
    Task<SwitchList?> GetSwitchlistAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get active switchlists for a layout.
    /// </summary>
    Task<List<SwitchList>> GetActiveSwitchlistsAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark switchlist as ready for execution.
    /// </summary>
    Task<SwitchlistGenerationResult> MarkSwitchlistReadyAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Start executing a switchlist.
    /// </summary>
    Task<SwitchlistGenerationResult> StartSwitchlistAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark a move as completed.
    /// </summary>
    Task<SwitchlistGenerationResult> CompleteMoveAsync(
        Guid switchlistId,
        Guid moveId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancel a switchlist.
    /// </summary>
    Task<SwitchlistGenerationResult> CancelSwitchlistAsync(
        Guid switchlistId,
        string? reason = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Calculate the total game points earned for completing a switchlist.
    /// </summary>
    Task<int> CalculatePointsAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default);
}
