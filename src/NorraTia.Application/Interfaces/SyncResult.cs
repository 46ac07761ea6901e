namespace NorraTia.Application.Interfaces;

/// <summary>
/// Summary of a data synchronization operation.
/// </summary>
public record SyncResult
{
    /// <summary>Number of items that were updated this run.</summary>
    public int ItemsUpdated { get; init; }

    /// <summary>Number of items already up-to-date.</summary>
    public int ItemsAlreadyInSync { get; init; }

    /// <summary>Number of items skipped (deleted or not applicable).</summary>
    public int ItemsSkipped { get; init; }
}
