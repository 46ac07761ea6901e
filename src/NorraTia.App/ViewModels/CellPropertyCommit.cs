using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Records a committed cell property edit, including the prior cell state.
/// </summary>
public sealed record CellPropertyCommit(
    UpdateCellRequest Request,
    EditorCell UpdatedCell,
    EditorCell PriorCell);
