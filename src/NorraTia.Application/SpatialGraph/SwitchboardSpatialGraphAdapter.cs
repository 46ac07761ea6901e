/*
 * Turns switchboard panels and their cells into a spatial graph document. Each panel becomes a
 * cell-grid coordinate space, and each cell becomes an evidence record plus a symbol with the same
 * embedding, linked by the evidence id. The element type catalog supplies each cell's code, its
 * fallback display name, its orientation-specific ports and its internal routes. Symbol bindings
 * copy the cell's graph node and edge ids, and SpatialGraphValidator later uses these to flag
 * unbound topology symbols.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// Converts switchboard panel layouts into structured spatial graph artifacts.
/// This first version remains deterministic and DB-agnostic; the caller assembles panels and cells.
/// </summary>
public sealed class SwitchboardSpatialGraphAdapter
{
    /// <summary>
    /// Resolves the element type, ports and internal routes for each converted cell by element type
    /// id.
    /// </summary>
    private readonly IElementTypeCatalog _elementTypeCatalog;

    /// <summary>Initializes a new adapter.</summary>
    public SwitchboardSpatialGraphAdapter(IElementTypeCatalog elementTypeCatalog)
    {
        _elementTypeCatalog = elementTypeCatalog;
    }

    /// <summary>
    /// Builds a spatial graph document from switchboard panels and cells.
    /// </summary>
    public SpatialGraphDocument CreateDocument(
        IReadOnlyList<SwitchboardPanel> panels,
        IReadOnlyList<SwitchboardCell> cells,
        string artifactId,
        SpatialArtifactKind artifactKind = SpatialArtifactKind.LayoutAuthoring)
    {
        // This lookup is used to skip cells whose panel was not passed in. ToDictionary throws if
        // two panels share an id.
        var panelsById = panels.ToDictionary(p => p.Id);
        var document = new SpatialGraphDocument
        {
            ArtifactId = artifactId,
            ArtifactKind = artifactKind
        };

        // Sorting by Index and then Name makes the order of the spaces independent of the input
        // order.
        foreach (var panel in panels.OrderBy(p => p.Index).ThenBy(p => p.Name))
        {
            document.CoordinateSpaces.Add(new SpatialCoordinateSpace
            {
                Id = SpatialGraphIds.PanelSpace(panel.Id),
                Name = panel.Name,
                Kind = SpatialCoordinateSpaceKind.CellGrid,
                PanelId = panel.Id,
                LayoutId = panel.LayoutId,
                CellSize = panel.CellSize,
                Width = panel.GridWidth,
                Height = panel.GridHeight,
                OriginX = panel.MinCol,
                OriginY = panel.MinRow,
                Unit = "cell"
            });
        }

        // Cells are sorted by panel, row, column and band, so evidence and symbols come out in a
        // stable order. A cell whose panel is not in panels is skipped without any issue.
        foreach (var cell in cells.OrderBy(c => c.PanelId).ThenBy(c => c.Row).ThenBy(c => c.Col).ThenBy(c => c.Band))
        {
            if (!panelsById.TryGetValue(cell.PanelId, out var panel))
                continue;

            var elementType = _elementTypeCatalog.GetById(cell.ElementTypeId);
            var evidenceId = SpatialGraphIds.Evidence("switchboard-cell", cell.Id);
            // The space id comes from the same PanelSpace helper as the coordinate spaces above,
            // so each symbol points at its own panel's space.
            var embedding = new SpatialEmbedding
            {
                SpaceId = SpatialGraphIds.PanelSpace(cell.PanelId),
                Kind = SpatialCoordinateSpaceKind.CellGrid,
                Col = cell.Col,
                Row = cell.Row,
                Orientation = cell.Orientation,
                SpanWidth = cell.SpanWidth,
                SpanHeight = cell.SpanHeight,
                Elevation = cell.Elevation
            };

            // The description combines the element type code, the cell position and the panel
            // name. For example, a cell at column 4, row 2 on panel Main reads "<code> at (4,2) on
            // panel Main.".
            document.Evidence.Add(new SpatialGraphEvidence
            {
                Id = evidenceId,
                SourceKind = "switchboard-cell",
                SourceId = cell.Id.ToString(),
                Description = $"{elementType.Code} at ({cell.Col},{cell.Row}) on panel {panel.Name}.",
                Confidence = 1.0,
                Embedding = embedding
            });

            // DisplayName falls back to the element type's display name when the cell name is
            // null, empty or whitespace. Ports depend on the cell's orientation, while internal
            // routes depend only on the element type. Both are copied into new document objects,
            // and the port role is converted to text.
            document.Symbols.Add(new SpatialGraphSymbol
            {
                Id = SpatialGraphIds.SwitchboardCell(cell.Id),
                Kind = elementType.Code,
                DisplayName = string.IsNullOrWhiteSpace(cell.Name) ? elementType.DisplayName : cell.Name,
                ElementTypeId = cell.ElementTypeId,
                Band = cell.Band,
                Elevation = cell.Elevation,
                ZIndex = cell.ZIndex,
                TrackClass = cell.TrackClass,
                DccAddress = cell.DccAddress,
                Embedding = embedding,
                Binding = new SpatialGraphBinding
                {
                    LayoutId = panel.LayoutId,
                    PanelId = cell.PanelId,
                    SwitchboardCellId = cell.Id,
                    GraphNodeId = cell.GraphNodeId,
                    GraphEdgeId = cell.GraphEdgeId,
                    SourceEntityKind = nameof(SwitchboardCell)
                },
                Ports = _elementTypeCatalog.GetPorts(cell.ElementTypeId, cell.Orientation)
                    .Select(port => new SpatialGraphPort
                    {
                        Name = port.Name,
                        Direction = port.Direction,
                        TransportMode = port.TransportMode,
                        Role = port.Role.ToString()
                    })
                    .ToList(),
                InternalRoutes = _elementTypeCatalog.GetInternalRoutes(cell.ElementTypeId)
                    .Select(route => new SpatialGraphInternalRoute
                    {
                        FromPort = route.FromPort,
                        ToPort = route.ToPort,
                        RouteName = route.RouteName,
                        CostMs = route.CostMs,
                        IsBidirectional = route.IsBidirectional
                    })
                    .ToList(),
                EvidenceIds = [evidenceId]
            });
        }

        // Nothing here validates the result, so duplicate cells or unbound symbols show up only
        // through SpatialGraphValidator.
        return document;
    }
}
