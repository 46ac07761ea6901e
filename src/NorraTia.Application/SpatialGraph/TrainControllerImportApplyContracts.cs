/*
 * Records describing a request to apply an imported train-controller artifact directory to a
 * target switchboard panel, the outcome of that apply, and a summary of the target panel. The
 * outcome reports created and deleted cells and hardware bindings by count and id, with errors and
 * an optional preview. The panel summary can drop its cell list.
 */
namespace NorraTia.Application.SpatialGraph;

using NorraTia.Application.DTOs.RailCommand;

public sealed record TrainControllerImportApplyRequest
{
    public required string ArtifactDirectory { get; init; }

    public required Guid TargetPanelId { get; init; }

    public required string TargetSwitchboardName { get; init; }

    public bool Confirm { get; init; }
}

public sealed record TrainControllerImportApplyResultDto
{
    public bool Applied { get; init; }

    public int CreatedCellCount { get; init; }

    public int DeletedCellCount { get; init; }

    public int CreatedHardwareBindingCount { get; init; }

    public int DeletedHardwareBindingCount { get; init; }

    public List<Guid> CreatedCellIds { get; init; } = [];

    public List<Guid> DeletedCellIds { get; init; } = [];

    public List<Guid> CreatedHardwareBindingIds { get; init; } = [];

    public List<Guid> DeletedHardwareBindingIds { get; init; } = [];

    public List<string> Errors { get; init; } = [];

    public TrainControllerImportApplyPreviewDto? Preview { get; init; }

    /// <summary>
    /// Wraps the single message in a one-element collection and defers to the overload below, so
    /// both give the same result shape.
    /// </summary>
    public static TrainControllerImportApplyResultDto NotApplied(
        TrainControllerImportApplyPreviewDto preview,
        string error)
    {
        return NotApplied(preview, [error]);
    }

    public static TrainControllerImportApplyResultDto NotApplied(
        TrainControllerImportApplyPreviewDto preview,
        IEnumerable<string> errors)
    {
        // Counts stay zero and id lists empty; the errors are enumerated into a new list, so later
        // changes to the caller's sequence don't reach the result.
        return new TrainControllerImportApplyResultDto
        {
            Applied = false,
            Errors = errors.ToList(),
            Preview = preview
        };
    }
}

public sealed record TrainControllerImportApplyTargetPanelDto
{
    public Guid PanelId { get; init; }

    public Guid LayoutId { get; init; }

    public string Name { get; init; } = string.Empty;

    public int Index { get; init; }

    public int GridWidth { get; init; }

    public int GridHeight { get; init; }

    public int CellSize { get; init; }

    public int MinCol { get; init; }

    public int MinRow { get; init; }

    public int ExistingCellCount { get; init; }

    public List<SwitchboardCellDto> ExistingCells { get; init; } = [];

    public List<TrainControllerImportApplyHardwareConnectionDto> HardwareConnections { get; init; } = [];

    /// <summary>
    /// The with-expression makes a shallow copy: ExistingCellCount keeps its value and
    /// HardwareConnections still refers to the same list; only ExistingCells becomes empty.
    /// </summary>
    public TrainControllerImportApplyTargetPanelDto WithoutCells() => this with
    {
        ExistingCells = []
    };
}
