using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Pure return values from graph-to-cell rebuild computation.
/// No ORM dependency — safe to use in any layer.
/// </summary>
public record CellCanvasBuildResult(
    IReadOnlyList<SwitchboardPanel> Panels,
    IReadOnlyList<SwitchboardCell> Cells);
