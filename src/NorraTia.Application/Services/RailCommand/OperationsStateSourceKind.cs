using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Describes which source produced an <see cref="OperationsStateSnapshot"/>.
/// </summary>
public enum OperationsStateSourceKind
{
    /// <summary>Live operational data projected from the UE5 adapter.</summary>
    LiveUe5,

    /// <summary>
    /// The live source is unavailable. Callers should treat this as
    /// operationally degraded.
    /// </summary>
    PhysicalUnavailable
}
