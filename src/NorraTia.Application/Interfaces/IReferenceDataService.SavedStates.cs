/*
 * Extends the reference data service with listing, saving and restoring snapshots of a layout's
 * simulation state; a save request carries the full state, and the id a save reports is what
 * restore takes to bring that state back.
 */
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

public partial interface IReferenceDataService
{
    Task<List<SavedStateInfo>> GetSavedStatesAsync(Guid layoutId);
    Task<SaveStateResult> SaveStateAsync(SaveStateRequest request);
    Task<RestoreStateResult> RestoreStateAsync(Guid stateId);
}

public class SaveStateRequest
{
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public LayoutSimulationState State { get; set; } = new();
    /// <summary>
    /// Asks for this snapshot to be marked canonical; listings report the mark back through
    /// IsCanonical.
    /// </summary>
    public bool SetAsCanonical { get; set; }
}

public class SaveStateResult
{
    public bool Success { get; set; }
    public Guid? SavedStateId { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Same shape as SaveStateResult, with the restored state as the payload and ErrorMessage as the
/// place for a reason.
/// </summary>
public class RestoreStateResult
{
    public bool Success { get; set; }
    public LayoutSimulationState? State { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SavedStateInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsCanonical { get; set; }
    public DateTime FastClockTime { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? ThumbnailUrl { get; set; }
}
