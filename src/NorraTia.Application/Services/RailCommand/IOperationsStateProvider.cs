namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Resolves the playable simulation state for a layout.
/// </summary>
public interface IOperationsStateProvider
{
    /// <summary>
    /// The snapshot may come from a local simulation or from physical hardware, or report that the
    /// hardware is unavailable, as listed in OperationsStateSourceKind.
    /// </summary>
    Task<OperationsStateSnapshot> GetSnapshotAsync(Guid layoutId, Guid organizationId, CancellationToken cancellationToken = default);
}
