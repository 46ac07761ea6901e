using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.DTOs.TrainController;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Derives a <see cref="CellCanvas"/> from a parsed MER, then reconciles it against the
/// persisted canvas + orphaned-measurement triage. CELL-1 §"Shared contract."
/// </summary>
public interface ICellCanvasBuilder
{
    /// <summary>Build the canvas for a parse result on the given layout and organization.</summary>
    CellCanvasBuildResult Build(
        TrainControllerParseResult parseResult,
        Guid layoutId,
        Guid organizationId);
}
