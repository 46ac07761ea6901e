using System.Collections.Generic;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// A plain, persistence-ready snapshot of the editor grid — the app-side
/// document handed across the App ⇄ editor seam. Opaque to any persistence
/// contract; the App maps it to/from its persisted model.
/// </summary>
/// <param name="Rows">Grid row count.</param>
/// <param name="Cols">Grid column count.</param>
/// <param name="CellSize">Square cell edge in pixels.</param>
/// <param name="Cells">The cells lit on the grid.</param>
public sealed record EditorSceneModel(
    int Rows,
    int Cols,
    int CellSize,
    IReadOnlyList<EditorCellModel> Cells);
