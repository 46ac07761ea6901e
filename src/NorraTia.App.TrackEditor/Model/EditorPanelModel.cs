using System;
using System.Collections.Generic;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// One persistable panel: a named grid card holding a scene of cells. One panel
/// maps 1:1 to a <c>Panel</c> table row.
/// </summary>
/// <param name="PanelId">The <c>Panel</c> row identity.</param>
/// <param name="Name">The user-facing panel title.</param>
/// <param name="Index">Tab order on the layout (0-based).</param>
/// <param name="Rows">Grid row count.</param>
/// <param name="Cols">Grid column count.</param>
/// <param name="CellSize">Square cell edge in pixels.</param>
/// <param name="Cells">The cells lit on this panel.</param>
public sealed record EditorPanelModel(
    Guid PanelId,
    string Name,
    int Index,
    int Rows,
    int Cols,
    int CellSize,
    IReadOnlyList<EditorCellModel> Cells)
{
    /// <summary>Recomposes the renderer scene for this panel.</summary>
    public EditorSceneModel ToScene() => new(Rows, Cols, CellSize, Cells);
}
