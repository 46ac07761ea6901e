namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for state persistence of switchboard layouts — save/restore snapshots,
/// auto-save before open, restore after close, track current state.
/// </summary>
public interface ISwitchboardStateService
{
    /// <summary>Save a named snapshot of the current layout state.</summary>
    SwitchboardSnapshot SaveSnapshot(Guid layoutId, string snapshotName, string? description = null);

    /// <summary>Restore a layout to a previously saved snapshot.</summary>
    SwitchboardRestoreResult RestoreSnapshot(Guid layoutId, string snapshotName);

    /// <summary>Delete a named snapshot.</summary>
    void DeleteSnapshot(Guid layoutId, string snapshotName);

    /// <summary>List all named snapshots for a layout.</summary>
    IReadOnlyList<SwitchboardSnapshotInfo> GetSnapshots(Guid layoutId);

    /// <summary>Get details of a specific snapshot.</summary>
    SwitchboardSnapshot? GetSnapshot(Guid layoutId, string snapshotName);

    /// <summary>Auto-save current state before opening a new layout.</summary>
    void AutoSave(Guid layoutId);

    /// <summary>Restore the auto-saved state after closing a layout.</summary>
    SwitchboardRestoreResult RestoreAutoSave(Guid layoutId);

    /// <summary>Check if an auto-save exists for the layout.</summary>
    bool HasAutoSave(Guid layoutId);

    /// <summary>Get the current live state of a layout.</summary>
    SwitchboardStateData? CaptureCurrentState(Guid layoutId);
}
