using System.Linq;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Maps the layout wire DTO (<see cref="SwitchboardEditorDto"/>, from the embedded sidecar) to
/// the Track Editor's in-process draft model. The two cell/panel shapes are parallel
/// (<c>Row/Col/ElementTypeCode/Orientation</c>, etc.) but live in different projects.
/// </summary>
internal static class SwitchboardEditorMapper
{
    /// <param name="fallbackLayoutId">Used when the DTO's <c>LayoutId</c> is empty.</param>
    public static EditorDocumentModel? ToDocument(SwitchboardEditorDto? result, Guid fallbackLayoutId)
    {
        var panelDtos = result?.Panels;
        // Null DTO, null panel list and empty panel list all mean no document.
        if (panelDtos is null || panelDtos.Count == 0)
        {
            return null;
        }

        // Panels are ordered by Index so the editor sees them in panel order regardless of wire
        // order.
        var editorPanels = panelDtos
            .OrderBy(p => p.Index)
            .Select(MapPanel)
            .ToList();

        // The DTO is known non-null here because Panels was non-null.
        return new EditorDocumentModel(
            result!.LayoutId == Guid.Empty ? fallbackLayoutId : result.LayoutId,
            editorPanels);
    }

    private static EditorPanelModel MapPanel(SwitchboardPanelDto panel) => new(
        panel.PanelId,
        panel.Name,
        panel.Index,
        panel.GridHeight,
        panel.GridWidth,
        panel.CellSize,
        panel.Cells.Select(MapCell).ToList());

    /// <summary>
    /// A missing ElementTypeCode becomes an empty string; other optional fields pass through
    /// unchanged.
    /// </summary>
    private static EditorCellModel MapCell(SwitchboardCellDto c) => new(
        c.CellId,
        c.Row,
        c.Col,
        c.Band,
        c.ElementTypeCode ?? string.Empty,
        c.Orientation)
    {
        ElementTypeId = c.ElementTypeId,
        Elevation = c.Elevation,
        ZIndex = c.ZIndex,
        SpanWidth = c.SpanWidth,
        SpanHeight = c.SpanHeight,
        IsBlockSegment = c.IsBlockSegment,
        Name = c.Name,
        DccAddress = c.DccAddress,
        TrackClass = c.TrackClass,
        GraphNodeId = c.GraphNodeId,
        GraphEdgeId = c.GraphEdgeId,
        ConfigJson = c.ConfigJson,
        IsLocked = c.IsLocked
    };
}
