/*
 * Saves, lists, restores and deletes simulation states of a layout, marks one saved state as
 * canonical, and resets the current state to the physical or canonical baseline.
 */
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing layout simulation state - saving, restoring, and canonical state.
/// </summary>
public interface ILayoutStateService
{
    Task<SaveStateResult> SaveStateAsync(SaveStateRequest request, CancellationToken cancellationToken = default);
    Task<RestoreStateResult> RestoreStateAsync(Guid savedStateId, CancellationToken cancellationToken = default);
    Task<List<SavedStateInfo>> GetSavedStatesAsync(Guid layoutId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable: a layout may have no canonical state.
    /// </summary>
    Task<SavedStateInfo?> GetCanonicalStateAsync(Guid layoutId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a saved state id, not a layout id.
    /// </summary>
    Task SetCanonicalAsync(Guid savedStateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The boolean reports whether a delete happened.
    /// </summary>
    Task<bool> DeleteStateAsync(Guid savedStateId, CancellationToken cancellationToken = default);
    Task ResetToPhysicalAsync(Guid layoutId, CancellationToken cancellationToken = default);
    Task ResetToCanonicalAsync(Guid layoutId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable: a layout may have no current simulation state.
    /// </summary>
    Task<LayoutSimulationState?> GetCurrentStateAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
