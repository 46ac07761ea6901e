/*
 * Reads a binary switchboard layout and turns it into a summary of grid elements, panels and
 * counts. Extract scans the raw bytes for 11-byte coordinate records and splits them into on-grid
 * edges and non-visual links. It builds a per-panel cell adjacency map, joins neighbouring cells
 * in the same row, and classifies each cell from its neighbour count and directions. Elements from
 * explicit class blocks and from class-map entries are then merged in, in that order, since the
 * second step skips any overlay the first already emitted. The sorted (name, pos) panel boundaries
 * are shared by every step through GetPanelIndex, and panels are finally renumbered by element
 * count.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;
using NorraTia.Infrastructure.Services.TrainController.Pipeline;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors
{
    /// <summary>
    /// Extracts switchboard (panel) element topology from .tc files.
    /// 
    /// Binary format:
    ///   Element records start with the header bytes E7 15 00, followed by
    ///     Offset +3..+4: from col (uint16 LE)
    ///     Offset +5..+6: from row (uint16 LE)
    ///     Offset +7..+8: to col (uint16 LE)
    ///     Offset +9..+10: to row (uint16 LE)
    /// 
    /// Real track grid coordinates are < 500; anything above is a binary artifact.
    /// Rows at or above 400 belong to virtual contacts.
    /// 
    /// Element names and DCC addresses are encoded in tag/value pairs
    /// preceding each element record. A tag type 26 or 42 with 1-byte
    /// length prefix carries the element name string; type 40 carries
    /// the DCC address.
    /// </summary>
    public class SwitchboardExtractor
    {
        /// <summary>
        /// Class-name prefix used to pick element classes from the class map and blocks;
        /// MapMfcClassName strips exactly this many characters to get the type suffix.
        /// </summary>
        private const string SwitchboardPrefix = "CSwitchboardElement";
        private const string ConnectionPrefix = "CSwitchboardConnection";
        /// <summary>
        /// Exclusive upper bound for every column and row, both in the raw record scan and in
        /// TryReadBlockCoordinate; a record with any coordinate of 500 or more is dropped whole.
        /// </summary>
        private const int MaxReasonableGridCoord = 500;
        /// <summary>
        /// Rows at or above this value are treated as off-grid. Such records never become visual
        /// edges, are left out of same-row joining, and are excluded from grid sizing and panel
        /// building.
        /// </summary>
        private const int VirtualContactRowThreshold = 400;
        /// <summary>
        /// A record whose columns differ at all and whose rows differ by more than 20 is classed as
        /// non-visual and typed OffPageConnector.
        /// </summary>
        private const int CrossPageRowDeltaThreshold = 20;
        /// <summary>
        /// Largest byte distance between a class-map entry and a geometry element's BinaryOffset
        /// for AddMfcOverlayFallbacks to anchor the entry to that element.
        /// </summary>
        private const int MfcOverlayMaxOffsetDistance = 4096;

        /// <summary>
        /// Reads BinaryData, ClassMap and Blocks from the context and fills one summary. Elements
        /// holds every produced element, connectors included, while the bounds, grid size and
        /// panels use only the on-grid subset.
        /// </summary>
        public TrainControllerSwitchboardSummary Extract(MfcParseContext context)
        {
            var summary = new TrainControllerSwitchboardSummary();
            // Every offset used below, from records, classes and blocks alike, indexes into this
            // one buffer.
            var data = context.BinaryData;
            
            // Sorted by offset because AddMfcOverlayFallbacks walks these entries in order and the
            // first one to claim a (panel, cell, type) slot wins.
            var primaryClasses = context.ClassMap
                .Where(c =>
                    c.ClassName.StartsWith(SwitchboardPrefix, StringComparison.Ordinal) ||
                    c.ClassName.StartsWith(ConnectionPrefix, StringComparison.Ordinal) ||
                    c.ClassName == "CSwitchboardItem" ||
                    c.ClassName == "CSwitchboardUserItem" ||
                    c.ClassName == "CSwitchboardTurntableConnection")
                .OrderBy(c => c.Offset)
                .ToList();

            // Only names starting with the element prefix are listed here, each once, in ordinal
            // order; item and connection classes are left out.
            summary.ElementTypes = primaryClasses
                .Where(c => c.ClassName.StartsWith(SwitchboardPrefix, StringComparison.Ordinal))
                .Select(c => c.ClassName)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();

            // Binary-first extraction: find all element records by scanning
            // for the header pattern [0xE7][0x15][0x00] followed by four
            // uint16 values: from col, from row, to col, to row.
            var rawElements = new List<(int offset, int nodeC0, int nodeR0, int nodeC1, int nodeR1)>();
            // The bound keeps i + 10, the high byte of the last coordinate, inside the buffer.
            // With an 11-byte buffer only i = 0 is tried. The scan steps one byte at a time, so
            // matches may overlap.
            for (int i = 0; i <= data.Length - 11; i++)
            {
                // Record header E7 15 00; the four little-endian uint16 values follow at +3, +5,
                // +7 and +9.
                if (data[i] == 0xE7 && data[i + 1] == 0x15 && data[i + 2] == 0x00)
                {
                    int col0 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 3));
                    int row0 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 5));
                    int col1 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 7));
                    int row1 = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 9));

                    // Each value is 0 to 65535 after the read; all four must be below 500 or the
                    // record is ignored.
                    if (col0 < MaxReasonableGridCoord && row0 < MaxReasonableGridCoord &&
                        col1 < MaxReasonableGridCoord && row1 < MaxReasonableGridCoord)
                    {
                        rawElements.Add((i, col0, row0, col1, row1));
                    }
                }
            }

            // Detect panel boundaries from raw binary
            var panelBoundaries = DetectPanelBoundariesFromBinary(data, context.ClassMap);

            // Explicit class blocks already carry exact control types
            // such as CSwitchboardPushButton/CSwitchboardSignalFour and their
            // binary coordinates. They are merged into the geometry below.
            var explicitElements = ExtractExplicitElementsFromBlocks(context.Blocks, data, panelBoundaries);

            // Classify elements by grid adjacency relative to neighbors per cell
            var gridAdj = new Dictionary<(int panel, int col, int row), HashSet<(int panel, int col, int row)>>();
            // The lowest record offset that touched each cell. It becomes the element's
            // BinaryOffset and the end of the window scanned for its name and DCC tags.
            var gridFirstOffset = new Dictionary<(int panel, int col, int row), int>();
            var connectedCells = new HashSet<(int panel, int col, int row)>();
            var nonVisualConns = new List<TrainControllerSwitchboardElement>();
            // Identical coordinates on the same panel are processed once; because rawElements is
            // in ascending offset order, the lowest-offset copy is the one kept.
            var seenRecords = new HashSet<(int panel, int c0, int r0, int c1, int r1)>();
            // Distinct on-grid edges per panel, stored in the direction the record or the row join
            // produced them.
            var visualConns = new HashSet<(int panel, int fromCol, int fromRow, int toCol, int toRow)>();

            foreach (var rec in rawElements)
            {
                var offset = rec.offset;
                var c0 = rec.nodeC0;
                var r0 = rec.nodeR0;
                var c1 = rec.nodeC1;
                var r1 = rec.nodeR1;
                // The panel is fixed by where the record lies in the file, not by its coordinates.
                var panelIdx = GetPanelIndex(offset, panelBoundaries);
                var record = (panelIdx, c0, r0, c1, r1);
                if (!seenRecords.Add(record))
                {
                    continue;
                }

                // Decide visual layout-edge vs non-visual by the endpoint rows
                // and distances, then classify by adjacency.
                var dc = Math.Abs(c1 - c0);
                var dr = Math.Abs(r1 - r0);
                // Example: (10,5)→(11,5) gives dc 1 and dr 0, a visual edge. (10,5)→(10,30) gives
                // dc 0 and dr 25, which is non-visual and becomes a Link. (10,5)→(13,5) gives dc
                // 3, also a Link.
                bool isVisual = IsVisualConnection(r0, r1, dc, dr);

                if (!isVisual)
                {
                    // A non-visual connection (link or virtual-contact trajectory).
                    var connType = ClassifyNonVisualConnection(r0, r1, dc, dr);
                    // Non-visual records keep both endpoints as read and are appended to the
                    // element list only after merging, so explicit data is never applied to them.
                    nonVisualConns.Add(new TrainControllerSwitchboardElement
                    {
                        ClassName = connType.ToString(),
                        ElementType = connType,
                        FromCol = c0,
                        FromRow = r0,
                        ToCol = c1,
                        ToRow = r1,
                        BinaryOffset = offset,
                        SwitchboardIndex = panelIdx
                    });
                    // When only one endpoint lies on the grid, register that
                    // endpoint as a cell so it is still drawn.
                    bool leftIsVirtual = r0 < VirtualContactRowThreshold;
                    // Both flags are true for rows below 400. The first branch therefore fires
                    // when only the start row is on the grid, the second when only the end row is,
                    // and each registers just that on-grid endpoint. Records with both rows on or
                    // both rows off the grid register no cell.
                    bool rightIsVirtual = r1 < VirtualContactRowThreshold;
                    if (leftIsVirtual && !rightIsVirtual)
                    {
                        var cell = (panelIdx, c0, r0);
                        // An empty neighbour set makes the cell a degree-0 element later, unless
                        // other records or the same-row join give it neighbours.
                        if (!gridAdj.ContainsKey(cell)) gridAdj[cell] = new HashSet<(int, int, int)>();
                        connectedCells.Add(cell);
                        // Keeps the smallest offset seen for the cell, the same rule the visual
                        // branch applies.
                        if (!gridFirstOffset.ContainsKey(cell) || offset < gridFirstOffset[cell])
                            gridFirstOffset[cell] = offset;
                    }
                    else if (rightIsVirtual && !leftIsVirtual)
                    {
                        var cell = (panelIdx, c1, r1);
                        if (!gridAdj.ContainsKey(cell)) gridAdj[cell] = new HashSet<(int, int, int)>();
                        if (!gridFirstOffset.ContainsKey(cell) || offset < gridFirstOffset[cell])
                            gridFirstOffset[cell] = offset;
                    }
                    continue;
                }

                // Real grid cells (panel, col, row).
                var cell0 = (panelIdx, c0, r0);
                var cell1 = (panelIdx, c1, r1);

                connectedCells.Add(cell0);

                // Both endpoints are registered even for a zero-length record, so such a cell
                // still becomes an element.
                if (!gridAdj.ContainsKey(cell0)) gridAdj[cell0] = new HashSet<(int, int, int)>();
                if (!gridAdj.ContainsKey(cell1)) gridAdj[cell1] = new HashSet<(int, int, int)>();
                // Adjacency is symmetric: an edge between two real cells must be
                // visible from BOTH sides.
                if (cell0 != cell1)
                {
                    gridAdj[cell0].Add(cell1);
                    gridAdj[cell1].Add(cell0);
                    visualConns.Add((panelIdx, c0, r0, c1, r1));
                }
                // First-offset bookkeeping: a cell's anchor is the lowest-offset
                // record that touches it.
                foreach (var cc in new[] { cell0, cell1 })
                {
                    // Skips the second pass when both endpoints are one cell, so its offset is
                    // checked only once.
                    if (cc == cell1 && cell1 == cell0) continue;
                    if (!gridFirstOffset.ContainsKey(cc) || offset < gridFirstOffset[cc])
                        gridFirstOffset[cc] = offset;
                }
            }

            // Snapshot of the adjacency as recorded in the file, before
            // same-row cells are joined below.
            var finalAdj = new Dictionary<(int panel, int col, int row), HashSet<(int panel, int col, int row)>>();
            // The sets are copied, not shared, so the row joins below do not show up in this
            // recorded view; diagonal neighbours are read from this copy.
            foreach (var kvp in gridAdj)
            {
                finalAdj[kvp.Key] = new HashSet<(int panel, int col, int row)>(kvp.Value);
            }

            // Join horizontally adjacent on-grid cells of the same row so that
            // straight runs split across separate records stay connected.
            var colsByRow = new Dictionary<(int panel, int row), List<int>>();
            foreach (var key in gridAdj.Keys)
            {
                var rowKey = (key.panel, key.row);
                if (!colsByRow.ContainsKey(rowKey)) colsByRow[rowKey] = new List<int>();
                colsByRow[rowKey].Add(key.col);
            }

            foreach (var kvp in colsByRow)
            {
                var (panel, row) = kvp.Key;
                var cols = kvp.Value;
                // Rows of 400 and above are never joined.
                if (row >= VirtualContactRowThreshold) continue;

                cols.Sort();
                // Example: columns [3, 4, 6] sorted. 3 and 4 differ by one and are joined; 4 and 6
                // differ by two and are not.
                for (int c = 0; c < cols.Count - 1; c++)
                {
                    if (cols[c + 1] - cols[c] != 1) continue;

                    var left = (panel: panel, col: cols[c], row: row);
                    var right = (panel: panel, col: cols[c + 1], row: row);
                    // Edges are always added to both sets, so checking one side tells whether the
                    // pair is already linked.
                    if (!gridAdj[left].Contains(right))
                    {
                        gridAdj[left].Add(right);
                        gridAdj[right].Add(left);
                        // Joined pairs are recorded left to right, lower column first.
                        visualConns.Add((panel, left.col, left.row, right.col, right.row));
                    }
                }
            }

            // Assemble elements — strict per-cell topology by adjacency degree.
            // Diagonal neighbors come from the adjacency recorded in the file.
            var elements = new List<TrainControllerSwitchboardElement>();
            foreach (var kvp in gridAdj)
            {
                var cell = kvp.Key;
                var neighbors = kvp.Value;
                // The degree counts recorded edges plus same-row joins.
                var degree = neighbors.Count;
                // A missing entry gives 0, and an offset of 0 also skips the tag scan below.
                int firstOffset = gridFirstOffset.GetValueOrDefault(cell, 0);

                // Panel is dropped from neighbours because edges and joins only link cells of the
                // same panel.
                var neighborCells = neighbors.Select(n => (n.col, n.row)).ToHashSet();
                var recorded = finalAdj.TryGetValue(cell, out var recordedNeighbors)
                    ? recordedNeighbors
                    : new HashSet<(int panel, int col, int row)>();
                // Diagonal neighbours differ from the cell in both column and row and come only
                // from the recorded adjacency.
                var diagonals = recorded
                    .Where(n => n.col != cell.col && n.row != cell.row)
                    .Select(n => (n.col, n.row))
                    .ToList();
                var cellPos = (cell.col, cell.row);

                // Example: cell (5,5) with neighbours (4,5) and (6,5) has opposite directions and
                // is Straight; with (4,5) and (6,6) it is a Curve. Degree 3 needs at least one
                // recorded diagonal to become a turnout. At degree 4 or more, no diagonal gives
                // Straight, one diagonal goes to ClassifyTurnoutFromDiagonal, and two or more give
                // Cross.
                var type = degree switch
                {
                    0 => TcSwitchboardElementType.Straight,
                    1 => TcSwitchboardElementType.Straight,
                    2 => AreNeighborsCollinear(cellPos, neighborCells)
                            ? TcSwitchboardElementType.Straight
                            : TcSwitchboardElementType.Curve,
                    3 => diagonals.Count > 0
                            ? ClassifyTurnout(cellPos, neighborCells)
                            : TcSwitchboardElementType.Straight,
                    _ => diagonals.Count switch
                    {
                        0 => TcSwitchboardElementType.Straight,
                        1 => ClassifyTurnoutFromDiagonal(cellPos, diagonals[0], neighborCells),
                        _ => TcSwitchboardElementType.Cross
                    }
                };

                // Picks the cell the element points to. With no diagonal, FirstOrDefault yields
                // (0,0), which GetPrimaryNeighbor treats as no value.
                var primary = GetPrimaryNeighbor(type, cellPos, neighborCells,
                    diagonalE7: diagonals.FirstOrDefault());

                // Join name/DCC from per-cell tag scan.
                string? name = null;
                int? dcc = null;
                // Searches the 256 bytes before the cell's first record for E7 tag 00 headers.
                // Example: firstOffset 1000 scans i = 744 to 997. A later match overwrites an
                // earlier one, so the tag closest to the record wins.
                if (firstOffset > 0)
                {
                    int scanStart = Math.Max(0, firstOffset - 256);
                    // Stopping at firstOffset - 2 keeps the header's third byte, i + 2, before the
                    // record.
                    for (int i = scanStart; i < firstOffset - 2; i++)
                    {
                        if (data[i] != 0xE7 || data[i + 2] != 0x00) continue;
                        byte tag = data[i + 1];
                        if (tag == 26 || tag == 42)
                        {
                            // Name form: header, a 01 byte, a length byte of 1 to 119, then ASCII
                            // text. The length byte must lie before the record, while the text
                            // itself is bounded only by the buffer length.
                            if (i + 4 < firstOffset && data[i + 3] == 0x01)
                            {
                                int len = data[i + 4];
                                if (len > 0 && len < 120 && i + 5 + len <= data.Length)
                                    name = Encoding.ASCII.GetString(data, i + 5, len);
                            }
                        }
                        if (tag == 40)
                        {
                            // Decoding is left to DccAddressDecoder; a null result leaves any
                            // earlier address in place.
                            var addr = DccAddressDecoder.TryDecodeAt(data, i);
                            if (addr.HasValue) dcc = addr;
                        }
                    }
                }

                // Exactly one element per registered cell. IsBlockSegment starts false, and
                // merging can set it later.
                elements.Add(new TrainControllerSwitchboardElement
                {
                    ClassName = type.ToString(),
                    ElementType = type,
                    FromCol = cell.col,
                    FromRow = cell.row,
                    ToCol = primary.col,
                    ToRow = primary.row,
                    BinaryOffset = firstOffset,
                    Name = name,
                    DccAddress = dcc,
                    SwitchboardIndex = cell.panel,
                    IsBlockSegment = false
                });
            }

            // Merge explicit class blocks. If a geometry cell is already known, the
            // explicit data is applied to that cell. Overlay types are
            // appended as extra elements.
            MergeExplicitElements(elements, explicitElements);

            // MFC overlay is fallback-only: emit class instances
            // (control widgets, signals, markers) next to the nearest geometry cell.
            AddMfcOverlayFallbacks(elements, primaryClasses, panelBoundaries);

            // Appended last, so neither the explicit merge nor the overlay anchor search sees
            // these records.
            elements.AddRange(nonVisualConns);

            // Connectors, links and virtual-contact rows stay in the element list
            // but are left out of grid sizing and panel building.
            var finalElements = elements
                .Where(e => e.ElementType != TcSwitchboardElementType.OffPageConnector &&
                            e.ElementType != TcSwitchboardElementType.Link &&
                            e.FromRow < VirtualContactRowThreshold)
                .ToList();

            summary.Elements = elements;
            summary.TotalElements = elements.Count;
            summary.VisualConnections = visualConns;

            // With no on-grid elements the bounds and grid size are not set here.
            if (finalElements.Count > 0)
            {
                summary.MinCol = finalElements.Min(e => e.FromCol);
                summary.MinRow = finalElements.Min(e => e.FromRow);
                // Width and height are inclusive spans. Example: columns 3 to 12 give width 10.
                summary.GridWidth = finalElements.Max(e => e.FromCol) - summary.MinCol + 1;
                summary.GridHeight = finalElements.Max(e => e.FromRow) - summary.MinRow + 1;
            }

            // Build one panel per boundary that holds elements, largest first,
            // and remap element and connection panel indices accordingly.
            if (panelBoundaries.Count >= 2)
            {
                var panels = new List<TcSwitchboardPanel>();
                for (int p = 0; p < panelBoundaries.Count; p++)
                {
                    // Here p is still the position in the boundary list; renumbering happens after
                    // sorting.
                    var elemsOnPanel = finalElements.Where(e => e.SwitchboardIndex == p).ToList();
                    if (elemsOnPanel.Count == 0) continue;

                    var panelElements = elemsOnPanel.ToList();
                    panels.Add(new TcSwitchboardPanel
                    {
                        Index = p,
                        Name = panelBoundaries[p].name,
                        MinRow = elemsOnPanel.Min(e => e.FromRow),
                        MaxRow = elemsOnPanel.Max(e => e.FromRow),
                        MinCol = elemsOnPanel.Min(e => e.FromCol),
                        MaxCol = elemsOnPanel.Max(e => e.FromCol),
                        ElementCount = panelElements.Count,
                        GridWidth = panelElements.Max(e => e.FromCol) - panelElements.Min(e => e.FromCol) + 1,
                        GridHeight = panelElements.Max(e => e.FromRow) - panelElements.Min(e => e.FromRow) + 1
                    });
                }

                // OrderByDescending is stable, so panels with equal counts keep boundary order.
                panels = panels.OrderByDescending(p => p.ElementCount).ToList();

                // Keyed by the raw boundary name. Names are unique because boundary detection
                // drops repeated names.
                var panelRemap = new Dictionary<string, int>();
                for (int i = 0; i < panels.Count; i++)
                {
                    // The raw name is stored before Name is rewritten into its display form, so
                    // the key still matches boundary names.
                    panelRemap[panels[i].Name] = i;
                    panels[i].Index = i;
                    panels[i].Name = string.Format(
                        "{0} ({1} elements, {2}×{3})",
                        panels[i].Name, panels[i].ElementCount,
                        panels[i].GridWidth, panels[i].GridHeight);
                }

                // Each element is reassigned from its BinaryOffset to the last boundary at or
                // before it, not from its current index. Elements before the first boundary, or on
                // a panel with no on-grid elements, keep their old index.
                foreach (var el in elements)
                {
                    string? origName = null;
                    for (int p = 0; p < panelBoundaries.Count; p++)
                    {
                        if (el.BinaryOffset >= panelBoundaries[p].pos)
                            origName = panelBoundaries[p].name;
                    }
                    if (origName != null && panelRemap.TryGetValue(origName, out int newIdx))
                        el.SwitchboardIndex = newIdx;
                }

                // Visual connections are remapped by panel index, looked up through the boundary
                // name. Connections on panels that were not built keep their index.
                var remappedVC = new HashSet<(int panel, int fromCol, int fromRow, int toCol, int toRow)>();
                foreach (var vc in visualConns)
                {
                    var (panel, fromCol, fromRow, toCol, toRow) = vc;
                    string? panelName = null;
                    for (int p = 0; p < panelBoundaries.Count; p++)
                    {
                        if (panel == p)
                            panelName = panelBoundaries[p].name;
                    }
                    if (panelName != null && panelRemap.TryGetValue(panelName, out int remappedIdx))
                    {
                        remappedVC.Add((remappedIdx, fromCol, fromRow, toCol, toRow));
                    }
                    else
                    {
                        remappedVC.Add((panel, fromCol, fromRow, toCol, toRow));
                    }
                }
                summary.VisualConnections = remappedVC;

                summary.Panels = panels;
            }
            else
            {
                // Zero or one boundary: a single panel spanning the summary bounds, named after
                // the boundary when one exists. Max values are inclusive: MinRow + GridHeight - 1.
                var singlePanel = new TcSwitchboardPanel
                {
                    Index = 0,
                    Name = panelBoundaries.Count == 1
                        ? string.Format("{0} ({1} elements, {2}×{3})",
                            panelBoundaries[0].name, finalElements.Count,
                            summary.GridWidth, summary.GridHeight)
                        : string.Format("Panel 1 ({0} elements, {1}×{2})",
                            finalElements.Count, summary.GridWidth, summary.GridHeight),
                    MinRow = summary.MinRow,
                    MaxRow = summary.MinRow + summary.GridHeight - 1,
                    MinCol = summary.MinCol,
                    MaxCol = summary.MinCol + summary.GridWidth - 1,
                    ElementCount = finalElements.Count,
                    GridWidth = summary.GridWidth,
                    GridHeight = summary.GridHeight
                };
                summary.Panels = new List<TcSwitchboardPanel> { singlePanel };
                // With a single panel, every element, connectors included, is put on panel 0.
                foreach (var el in elements)
                    el.SwitchboardIndex = 0;
            }

            // Counts types inside two inclusive enum ranges, Left through Switch and Cross through
            // YSwitch; which members these cover depends on the enum's declaration order.
            summary.Turnouts = elements.Count(e =>
                (e.ElementType >= TcSwitchboardElementType.Left && e.ElementType <= TcSwitchboardElementType.Switch) ||
                (e.ElementType >= TcSwitchboardElementType.Cross && e.ElementType <= TcSwitchboardElementType.YSwitch));

            // Each element falls into exactly one of TrackElements or ControlElements. Feedback,
            // block marker, signal and gate types also bump their own counter, and gates count as
            // feedback contacts. Unlisted types, such as buttons and text, count as controls.
            foreach (var el in elements)
            {
                switch (el.ElementType)
                {
                    case TcSwitchboardElementType.Straight:
                    case TcSwitchboardElementType.Curve:
                    case TcSwitchboardElementType.Stub:
                    case TcSwitchboardElementType.Left:
                    case TcSwitchboardElementType.Right:
                    case TcSwitchboardElementType.DoubleSlip:
                    case TcSwitchboardElementType.SwitchCrossover:
                    case TcSwitchboardElementType.ContactSwitch:
                    case TcSwitchboardElementType.SpecialSwitch:
                    case TcSwitchboardElementType.Switch:
                    case TcSwitchboardElementType.BridgeDiagonal:
                    case TcSwitchboardElementType.BridgeVertical:
                    case TcSwitchboardElementType.Bridge:
                    case TcSwitchboardElementType.Cross:
                    case TcSwitchboardElementType.Junction:
                    case TcSwitchboardElementType.JunctionSingle:
                    case TcSwitchboardElementType.JunctionDouble2:
                    case TcSwitchboardElementType.JunctionDouble4:
                    case TcSwitchboardElementType.JunctionLeft2:
                    case TcSwitchboardElementType.JunctionRight2:
                    case TcSwitchboardElementType.JunctionPolarized:
                    case TcSwitchboardElementType.JunctionSwitch:
                    case TcSwitchboardElementType.JunctionSymmetric2:
                    case TcSwitchboardElementType.Triple:
                    case TcSwitchboardElementType.YSwitch:
                    case TcSwitchboardElementType.Track:
                    case TcSwitchboardElementType.TrackSignal:
                    case TcSwitchboardElementType.Stub2:
                    case TcSwitchboardElementType.Pair2:
                    case TcSwitchboardElementType.Compound:
                    case TcSwitchboardElementType.Special:
                    case TcSwitchboardElementType.TurntableCtrl:
                    case TcSwitchboardElementType.TurnTable:
                    case TcSwitchboardElementType.MultiObjectTemplate:
                    case TcSwitchboardElementType.MultiObject:
                    case TcSwitchboardElementType.StreetStraight:
                    case TcSwitchboardElementType.StreetCurve:
                    case TcSwitchboardElementType.StreetLeft:
                    case TcSwitchboardElementType.StreetRight:
                    case TcSwitchboardElementType.StreetY:
                    case TcSwitchboardElementType.StreetTriple:
                    case TcSwitchboardElementType.StreetSwitch:
                    case TcSwitchboardElementType.StreetJunction:
                    case TcSwitchboardElementType.StreetJunctionDouble:
                    case TcSwitchboardElementType.StreetJunctionLeft:
                    case TcSwitchboardElementType.StreetJunctionRight:
                    case TcSwitchboardElementType.StreetJunctionSingle:
                    case TcSwitchboardElementType.StreetJunctionT:
                    case TcSwitchboardElementType.StreetPair2:
                    case TcSwitchboardElementType.StreetBridgeRailroad:
                    case TcSwitchboardElementType.StreetBridgeVertical:
                    case TcSwitchboardElementType.StreetRailroadCrossing:
                        summary.TrackElements++;
                        break;
                    case TcSwitchboardElementType.OffPageConnector:
                    case TcSwitchboardElementType.Link:
                    case TcSwitchboardElementType.Link2:
                    case TcSwitchboardElementType.VirtualContact:
                        summary.ControlElements++;
                        break;
                    case TcSwitchboardElementType.FeedbackContact:
                    case TcSwitchboardElementType.FeedbackBlock:
                        summary.FeedbackContacts++;
                        summary.ControlElements++;
                        break;
                    case TcSwitchboardElementType.BlockMarker:
                        summary.BlockMarkers++;
                        summary.ControlElements++;
                        break;
                    case TcSwitchboardElementType.SignalFour:
                    case TcSwitchboardElementType.SignalTwo:
                    case TcSwitchboardElementType.SignalThree:
                    case TcSwitchboardElementType.SignalHp0Hp1:
                    case TcSwitchboardElementType.SignalHp0Hp1Hp2:
                        summary.Signals++;
                        summary.ControlElements++;
                        break;
                    case TcSwitchboardElementType.Gate:
                    case TcSwitchboardElementType.CrossingGate:
                        summary.FeedbackContacts++;
                        summary.ControlElements++;
                        break;
                    default:
                        summary.ControlElements++;
                        break;
                }
            }

            // These are per-instance substring counts over the class entries, so any name
            // containing the word counts, such as a TrackSignal class for Signal.
            int signalCount = primaryClasses.Count(c => c.ClassName.Contains("Signal"));
            int blockMarkerCount = primaryClasses.Count(c => c.ClassName.Contains("BlockMarker"));
            int feedbackCount = primaryClasses.Count(c => c.ClassName.Contains("FeedbackContact"));

            // The larger of the element tally and the class-map count is kept, so each counter is
            // at least the number of matching class instances.
            if (signalCount > summary.Signals) summary.Signals = signalCount;
            if (blockMarkerCount > summary.BlockMarkers) summary.BlockMarkers = blockMarkerCount;
            if (feedbackCount > summary.FeedbackContacts) summary.FeedbackContacts = feedbackCount;

            return summary;
        }

        /// <summary>
        /// Visual vs non-visual link discriminator.
        /// Real edges run between near rows on the same switchboard;
        /// virtual contact rows (row &gt;= 400) and long jumps across rows are non-visual.
        /// </summary>
        private static bool IsVisualConnection(int row1, int row2, int dc, int dr)
        {
            // Rows at or above 400 are never visual, whatever the distance.
            if (row1 >= VirtualContactRowThreshold || row2 >= VirtualContactRowThreshold) return false;
            // Example: dc 1 and dr 25 stop here. The final test would also reject it; this rule
            // mirrors the OffPageConnector rule in ClassifyNonVisualConnection.
            if (dc >= 1 && dr > CrossPageRowDeltaThreshold) return false;

            // Visual means at most one column apart and at most five rows apart. Example: dc 0 and
            // dr 5 is visual, dr 6 is not.
            return dc <= 1 && dr <= 5;
        }

        /// <summary>
        /// Called only for records IsVisualConnection rejected, using the same thresholds in the
        /// same order.
        /// </summary>
        private static TcSwitchboardElementType ClassifyNonVisualConnection(int row1, int row2, int dc, int dr)
        {
            if (row1 >= VirtualContactRowThreshold || row2 >= VirtualContactRowThreshold)
                return TcSwitchboardElementType.OffPageConnector;
            if (dc >= 1 && dr > CrossPageRowDeltaThreshold)
                return TcSwitchboardElementType.OffPageConnector;
            // Any other rejected record, such as dc 2 and dr 0, or dc 0 and dr 25, becomes a Link.
            return TcSwitchboardElementType.Link;
        }

        /// <summary>
        /// Classify a cell based on its grid adjacency degree and geometry.
        /// Called AFTER all adjacency pairs have been collected.
        /// </summary>
        private static TcSwitchboardElementType ClassifyCell(
            (int col, int row) cell,
            HashSet<(int col, int row)> neighbors,
            int degree)
        {
            // Unlike the inline switch in Extract, degree 0 here gives FeedbackContact, and degree
            // 3 goes to ClassifyTurnout without checking for a diagonal.
            switch (degree)
            {
                case 0:
                    // No connections reference this cell
                    return TcSwitchboardElementType.FeedbackContact;
                case 1:
                    // Endpoint of a single connection
                    return TcSwitchboardElementType.Straight;
                case 2:
                    // Collinear (180°) = straight, otherwise curve
                    return AreNeighborsCollinear(cell, neighbors)
                        ? TcSwitchboardElementType.Straight
                        : TcSwitchboardElementType.Curve;
                case 3:
                    return ClassifyTurnout(cell, neighbors);
                default:
                    // 4+ connections: crossing
                    return TcSwitchboardElementType.Cross;
            }
        }

        /// <summary>
        /// Parse explicit class-block records already present in the decoded IR.
        /// Each switchboard element block yields one element per panel, cell and
        /// type; later blocks only fill in a missing name, DCC address or GUID
        /// and the lowest offset.
        /// </summary>
        private static List<TrainControllerSwitchboardElement> ExtractExplicitElementsFromBlocks(
            IEnumerable<TlvBlock> blocks,
            byte[] data,
            List<(string name, int pos)> panelBoundaries)
        {
            // The key includes the type, so two different types on one cell stay separate
            // elements, while repeats of one type on one cell collapse into one.
            var merged = new Dictionary<(int panelIndex, int col, int row, TcSwitchboardElementType type), TrainControllerSwitchboardElement>();

            foreach (var block in blocks)
            {
                // Blocks with no nearest class, or whose class is not an element class, are
                // skipped.
                var className = block.NearestClass?.ClassName;
                if (string.IsNullOrWhiteSpace(className) || !className.StartsWith(SwitchboardPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var elementType = MapMfcClassName(className);
                // Unknown types, templates and connector or link types are skipped, as are blocks
                // whose first 0x15 tag is missing or out of range.
                if (!ShouldUseExplicitBlockElement(elementType) || !TryReadBlockCoordinate(block, data, out int col, out int row))
                {
                    continue;
                }

                // The panel comes from the block's start offset, on the same boundaries the raw
                // scan used.
                int panelIndex = GetPanelIndex(block.StartOffset, panelBoundaries);
                var key = (panelIndex, col, row, elementType);
                if (!merged.TryGetValue(key, out var explicitEl))
                {
                    // Start and end are the same cell until MergeExplicitElements copies the end
                    // from matching geometry. Feedback and block-marker types are flagged as block
                    // segments.
                    merged[key] = new TrainControllerSwitchboardElement
                    {
                        ClassName = className,
                        ElementType = elementType,
                        FromCol = col,
                        FromRow = row,
                        ToCol = col,
                        ToRow = row,
                        BinaryOffset = block.StartOffset,
                        Name = block.DecodedName,
                        DccAddress = block.DccTag?.DecodedInt16LE,
                        TcGuid = block.GuidValue,
                        SwitchboardIndex = panelIndex,
                        IsBlockSegment = elementType is TcSwitchboardElementType.FeedbackContact or
                                    TcSwitchboardElementType.FeedbackBlock or
                                    TcSwitchboardElementType.BlockMarker
                    };
                    continue;
                }

                // Later blocks for the same key only fill gaps: a value the first block set is
                // never replaced.
                if (string.IsNullOrWhiteSpace(explicitEl.Name) && !string.IsNullOrWhiteSpace(block.DecodedName))
                {
                    explicitEl.Name = block.DecodedName;
                }

                if (!explicitEl.DccAddress.HasValue)
                {
                    explicitEl.DccAddress = block.DccTag?.DecodedInt16LE;
                }

                if (string.IsNullOrWhiteSpace(explicitEl.TcGuid) && !string.IsNullOrWhiteSpace(block.GuidValue))
                {
                    explicitEl.TcGuid = block.GuidValue;
                }

                // An offset of 0 counts as unset; otherwise the smallest block start offset is
                // kept.
                if (explicitEl.BinaryOffset == 0 || block.StartOffset < explicitEl.BinaryOffset)
                {
                    explicitEl.BinaryOffset = block.StartOffset;
                }
            }

            return merged.Values.ToList();
        }

        /// <summary>
        /// Merge explicit class-block results into the binary-scanned geometry.
        /// If a geometry cell already exists, the explicit data is applied to that
        /// cell for qualifying types. Overlay types are appended as extra
        /// elements, once per panel, cell and type.
        /// </summary>
        private static void MergeExplicitElements(
            List<TrainControllerSwitchboardElement> geometryElements,
            List<TrainControllerSwitchboardElement> explicitElements)
        {
            // Nothing is merged or appended when no explicit elements were found.
            if (explicitElements.Count == 0) return;

            // Built once, before anything is appended, so elements added here are never matched by
            // later explicit elements. At this point each cell holds exactly one geometry element.
            var byCell = geometryElements
                .GroupBy(e => (sb: e.SwitchboardIndex, col: e.FromCol, row: e.FromRow))
                .ToDictionary(g => g.Key, g => g.ToList());

            var additions = new List<TrainControllerSwitchboardElement>();
            var emitted = new HashSet<(int panel, int col, int row, TcSwitchboardElementType type)>();

            foreach (var explicitEl in explicitElements)
            {
                var cellKey = (explicitEl.SwitchboardIndex, explicitEl.FromCol, explicitEl.FromRow);
                byCell.TryGetValue(cellKey, out var geomGroup);
                var geomEl = geomGroup?.FirstOrDefault();

                // Take destination endpoints from the geometry cell.
                if (geomEl != null)
                {
                    // The end point is copied even when the type does not qualify for merging, so
                    // an appended overlay points where its cell points.
                    explicitEl.ToCol = geomEl.ToCol;
                    explicitEl.ToRow = geomEl.ToRow;
                }

                // Merge into existing geometry for qualifying types only.
                if (geomEl != null && ShouldApplyExplicitElementToGeometry(explicitEl.ElementType))
                {
                    // Feedback and block-marker types keep the cell's classified type. Other
                    // qualifying types replace it, for example a degree-classified Straight
                    // becomes Left.
                    if (ShouldOverrideGeometryType(explicitEl.ElementType))
                    {
                        geomEl.ElementType = explicitEl.ElementType;
                        geomEl.ClassName = explicitEl.ClassName;
                    }
                    // Non-empty explicit values overwrite the geometry's, including a name found
                    // by the tag scan.
                    if (!string.IsNullOrWhiteSpace(explicitEl.Name))
                        geomEl.Name = explicitEl.Name;
                    if (explicitEl.DccAddress.HasValue)
                        geomEl.DccAddress = explicitEl.DccAddress;
                    if (!string.IsNullOrWhiteSpace(explicitEl.TcGuid))
                        geomEl.TcGuid = explicitEl.TcGuid;
                    if (explicitEl.ElementType is TcSwitchboardElementType.FeedbackContact or TcSwitchboardElementType.FeedbackBlock or TcSwitchboardElementType.BlockMarker)
                        geomEl.IsBlockSegment = true;
                }

                // Overlay emission is decided separately from merging, so a feedback or
                // block-marker element both marks its cell and is appended as its own element.
                if (ShouldEmitExplicitOverlay(explicitEl.ElementType))
                {
                    var overlayKey = (explicitEl.SwitchboardIndex, explicitEl.FromCol, explicitEl.FromRow, explicitEl.ElementType);
                    // At most one appended element per panel, cell and type.
                    if (emitted.Add(overlayKey))
                        additions.Add(explicitEl);
                }
            }

            geometryElements.AddRange(additions);
        }

        /// <summary>
        /// Emit MFC class instances for overlay types (control widgets, signals,
        /// block markers) at the nearest geometry cell on the same panel.
        /// Turnouts/straights/curves must come from cell classification;
        /// the overlay never synthesises those.
        /// </summary>
        private static void AddMfcOverlayFallbacks(
            List<TrainControllerSwitchboardElement> elements,
            IEnumerable<MfcClassDefinition> classDefinitions,
            List<(string name, int pos)> panelBoundaries)
        {
            // Anchors are on-grid, non-connector elements in offset order, including overlays the
            // explicit merge just appended.
            var geometryElements = elements
                .Where(e => e.FromRow < VirtualContactRowThreshold &&
                            !IsConnectorLikeElement(e.ElementType))
                .OrderBy(e => e.BinaryOffset)
                .ToList();
            // Without anchors no class entry can be placed, so none are added.
            if (geometryElements.Count == 0) return;

            // Seeds the de-duplication with overlays already in the list, so a class instance
            // never adds a second element of the same type on the same cell.
            var existing = elements
                .Where(e => ShouldEmitExplicitOverlay(e.ElementType))
                .Select(e => (sb: e.SwitchboardIndex, col: e.FromCol, row: e.FromRow, type: e.ElementType))
                .ToHashSet();

            foreach (var cls in classDefinitions)
            {
                if (!cls.ClassName.StartsWith(SwitchboardPrefix, StringComparison.Ordinal))
                    continue;

                // Only overlay types are produced here; track and turnout types come only from
                // cell classification.
                var type = MapMfcClassName(cls.ClassName);
                if (!ShouldEmitExplicitOverlay(type))
                    continue;
                int panelIdx = GetPanelIndex(cls.Offset, panelBoundaries);

                var nearest = FindNearestGeometryElement(geometryElements, panelIdx, cls.Offset);
                if (nearest == null) continue;

                var key = (nearest.SwitchboardIndex, nearest.FromCol, nearest.FromRow, type);
                // Add returns false for an occupied slot, which both skips this entry and blocks
                // later ones with the same key.
                if (!existing.Add(key)) continue;

                // The new element copies the anchor's cell, end point and panel, but keeps the
                // class entry's own offset.
                elements.Add(new TrainControllerSwitchboardElement
                {
                    ClassName = cls.ClassName,
                    ElementType = type,
                    FromCol = nearest.FromCol,
                    FromRow = nearest.FromRow,
                    ToCol = nearest.ToCol,
                    ToRow = nearest.ToRow,
                    BinaryOffset = cls.Offset,
                    SwitchboardIndex = nearest.SwitchboardIndex,
                    IsBlockSegment = type is TcSwitchboardElementType.FeedbackContact or
                                    TcSwitchboardElementType.FeedbackBlock or
                                    TcSwitchboardElementType.BlockMarker
                });
            }
        }

        private static TrainControllerSwitchboardElement? FindNearestGeometryElement(
            List<TrainControllerSwitchboardElement> geometryElements,
            int panelIndex,
            int classOffset)
        {
            // Linear search over anchors on the same panel.
            TrainControllerSwitchboardElement? nearest = null;
            int bestDistance = int.MaxValue;

            foreach (var geometry in geometryElements)
            {
                if (geometry.SwitchboardIndex != panelIndex) continue;

                int distance = Math.Abs(geometry.BinaryOffset - classOffset);
                // The strict comparison keeps the earlier anchor on a tie; since the list is
                // sorted by offset, that is the lower one. Example: a class at 5000 with anchors
                // at 4000 and 6000 takes 4000. With every anchor more than 4096 bytes away, null
                // is returned.
                if (distance > MfcOverlayMaxOffsetDistance || distance >= bestDistance) continue;

                nearest = geometry;
                bestDistance = distance;
            }

            return nearest;
        }

        private static bool TryReadBlockCoordinate(TlvBlock block, byte[] data, out int col, out int row)
        {
            // The out values are zeroed first so every false return leaves them defined, except
            // the range check at the end.
            col = 0;
            row = 0;

            // Only the block's first tag of type 0x15 is used.
            var headerTag = block.Tags.FirstOrDefault(t => t.Type == 0x15);
            if (headerTag == null) return false;
            // Needs offset + 6 to be inside the buffer, so the two uint16 reads at +3 and +5 stay
            // in range.
            if (headerTag.Offset + 6 >= data.Length) return false;

            // The same +3 and +5 positions the raw scan reads as from column and from row.
            col = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(headerTag.Offset + 3, 2));
            row = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(headerTag.Offset + 5, 2));

            // On an out-of-range result, false is returned, but col and row still hold the values
            // read.
            return col < MaxReasonableGridCoord && row < MaxReasonableGridCoord;
        }

        /// <summary>
        /// Connector, link, template and unknown types never become explicit elements; every other
        /// type, VirtualContact included, does.
        /// </summary>
        private static bool ShouldUseExplicitBlockElement(TcSwitchboardElementType elementType) => elementType switch
        {
            TcSwitchboardElementType.Unknown => false,
            TcSwitchboardElementType.MultiObjectTemplate => false,
            TcSwitchboardElementType.OffPageConnector => false,
            TcSwitchboardElementType.Link => false,
            TcSwitchboardElementType.Link2 => false,
            TcSwitchboardElementType.Connection => false,
            TcSwitchboardElementType.ConnectionStraight => false,
            TcSwitchboardElementType.ConnectionCurve => false,
            TcSwitchboardElementType.ConnectionLeft => false,
            TcSwitchboardElementType.ConnectionRight => false,
            TcSwitchboardElementType.ConnectionCross => false,
            TcSwitchboardElementType.ConnectionJunction => false,
            TcSwitchboardElementType.ConnectionLink => false,
            TcSwitchboardElementType.ConnectionOffPage => false,
            TcSwitchboardElementType.ConnectionVirtual => false,
            TcSwitchboardElementType.TurntableConnection => false,
            _ => true
        };

        /// <summary>
        /// Decide whether an explicit MFC block element should be merged into an
        /// existing geometry cell. Track, turnout, bridge, turntable and
        /// feedback/block types qualify; connectors, controls and street
        /// elements do not.
        /// </summary>
        private static bool ShouldApplyExplicitElementToGeometry(TcSwitchboardElementType elementType) => elementType switch
        {
            // Feedback/block context.
            TcSwitchboardElementType.BlockMarker => true,
            TcSwitchboardElementType.FeedbackBlock => true,
            TcSwitchboardElementType.FeedbackContact => true,
            // Grid track.
            TcSwitchboardElementType.Straight => true,
            TcSwitchboardElementType.Curve => true,
            TcSwitchboardElementType.Stub => true,
            TcSwitchboardElementType.Stub2 => true,
            TcSwitchboardElementType.Track => true,
            TcSwitchboardElementType.TrackSignal => true,
            TcSwitchboardElementType.Left => true,
            TcSwitchboardElementType.Right => true,
            TcSwitchboardElementType.DoubleSlip => true,
            TcSwitchboardElementType.SwitchCrossover => true,
            TcSwitchboardElementType.ContactSwitch => true,
            TcSwitchboardElementType.SpecialSwitch => true,
            TcSwitchboardElementType.Switch => true,
            TcSwitchboardElementType.Cross => true,
            TcSwitchboardElementType.Junction => true,
            TcSwitchboardElementType.JunctionSingle => true,
            TcSwitchboardElementType.JunctionDouble2 => true,
            TcSwitchboardElementType.JunctionDouble4 => true,
            TcSwitchboardElementType.JunctionLeft2 => true,
            TcSwitchboardElementType.JunctionRight2 => true,
            TcSwitchboardElementType.JunctionPolarized => true,
            TcSwitchboardElementType.JunctionSwitch => true,
            TcSwitchboardElementType.JunctionSymmetric2 => true,
            TcSwitchboardElementType.Triple => true,
            TcSwitchboardElementType.YSwitch => true,
            TcSwitchboardElementType.Pair2 => true,
            TcSwitchboardElementType.Compound => true,
            TcSwitchboardElementType.Special => true,
            TcSwitchboardElementType.Bridge => true,
            TcSwitchboardElementType.BridgeDiagonal => true,
            TcSwitchboardElementType.BridgeVertical => true,
            TcSwitchboardElementType.TurnTable => true,
            TcSwitchboardElementType.TurntableCtrl => true,
            _ => false
        };

        /// <summary>
        /// Called only for types that passed ShouldApplyExplicitElementToGeometry, so in practice
        /// it lets explicit track and turnout types replace the degree-based type.
        /// </summary>
        private static bool ShouldOverrideGeometryType(TcSwitchboardElementType elementType) => elementType switch
        {
            // Feedback and block markers keep the geometry cell's
            // track classification; all other types replace it.
            TcSwitchboardElementType.BlockMarker => false,
            TcSwitchboardElementType.FeedbackBlock => false,
            TcSwitchboardElementType.FeedbackContact => false,
            _ => true
        };

        /// <summary>
        /// Decide whether an explicit MFC element should be emitted as a class-backed
        /// overlay element (signals, feedback, block markers, controls, text,
        /// images). Track/turnout/street structural elements must come from geometry.
        /// </summary>
        private static bool ShouldEmitExplicitOverlay(TcSwitchboardElementType elementType) => elementType switch
        {
            TcSwitchboardElementType.SignalTwo => true,
            TcSwitchboardElementType.SignalThree => true,
            TcSwitchboardElementType.SignalFour => true,
            TcSwitchboardElementType.SignalHp0Hp1 => true,
            TcSwitchboardElementType.SignalHp0Hp1Hp2 => true,
            TcSwitchboardElementType.FeedbackContact => true,
            TcSwitchboardElementType.FeedbackBlock => true,
            TcSwitchboardElementType.BlockMarker => true,
            TcSwitchboardElementType.Flagman => true,
            TcSwitchboardElementType.Gate => true,
            TcSwitchboardElementType.CrossingGate => true,
            TcSwitchboardElementType.PushButton => true,
            TcSwitchboardElementType.ToggleSwitch => true,
            TcSwitchboardElementType.OnOffSwitch => true,
            TcSwitchboardElementType.Route => true,
            TcSwitchboardElementType.Text => true,
            TcSwitchboardElementType.TrafficBox => true,
            TcSwitchboardElementType.Counter => true,
            TcSwitchboardElementType.Image => true,
            TcSwitchboardElementType.Symbol => true,
            TcSwitchboardElementType.MultiObject => true,
            TcSwitchboardElementType.VirtualContact => true,
            _ => false
        };

        /// <summary>
        /// Used to keep connector and link elements from serving as anchors for class-map overlays.
        /// </summary>
        private static bool IsConnectorLikeElement(TcSwitchboardElementType elementType) => elementType switch
        {
            TcSwitchboardElementType.OffPageConnector => true,
            TcSwitchboardElementType.Link => true,
            TcSwitchboardElementType.Link2 => true,
            TcSwitchboardElementType.VirtualContact => true,
            TcSwitchboardElementType.Connection => true,
            TcSwitchboardElementType.ConnectionStraight => true,
            TcSwitchboardElementType.ConnectionCurve => true,
            TcSwitchboardElementType.ConnectionLeft => true,
            TcSwitchboardElementType.ConnectionRight => true,
            TcSwitchboardElementType.ConnectionCross => true,
            TcSwitchboardElementType.ConnectionJunction => true,
            TcSwitchboardElementType.ConnectionLink => true,
            TcSwitchboardElementType.ConnectionOffPage => true,
            TcSwitchboardElementType.ConnectionVirtual => true,
            TcSwitchboardElementType.TurntableConnection => true,
            _ => false
        };

        /// <summary>
        /// Determines the "primary" neighbor for a given turnout type.
        /// For turnouts with a collinear through pair, this is the second
        /// neighbor of that pair.
        /// </summary>
        private static (int col, int row) GetPrimaryNeighbor(
            TcSwitchboardElementType type,
            (int col, int row) cell,
            HashSet<(int col, int row)> neighbors,
            (int col, int row) diagonalE7)
        {
            // The array follows HashSet enumeration order, which is not specified, so with a
            // collinear pair the element returned is whichever of the two comes later in that
            // order.
            var list = neighbors.ToArray();

            // For turnout types, find the collinear pair
            if (type == TcSwitchboardElementType.Left ||
                type == TcSwitchboardElementType.Right ||
                type == TcSwitchboardElementType.YSwitch)
            {
                for (int i = 0; i < list.Length; i++)
                {
                    for (int j = i + 1; j < list.Length; j++)
                    {
                        var d1 = (col: Math.Sign(list[i].col - cell.col),
                                  row: Math.Sign(list[i].row - cell.row));
                        var d2 = (col: Math.Sign(list[j].col - cell.col),
                                  row: Math.Sign(list[j].row - cell.row));
                        if (d1.col == -d2.col && d1.row == -d2.row)
                        {
                            // The third point is the supplied diagonal if non-zero, else any
                            // neighbour outside the pair; with neither, the default (0,0) results.
                            var fallback = diagonalE7.col != 0 || diagonalE7.row != 0 ? diagonalE7 : list.FirstOrDefault(n => n != list[i] && n != list[j]);
                            // (0,0) counts as no third point, and the search then moves on to the
                            // next pair.
                            if (fallback.col != 0 || fallback.row != 0)
                                return list[j]; // Secondary neighbor (for ToCol/ToRow)
                        }
                    }
                }
            }

            // Otherwise pick a neighbor. If isolated, return self.
            if (neighbors.Count > 0)
                return PickPrimaryNeighbor(cell, neighbors);

            return cell; // self-referencing only for isolated cells (no neighbors)
        }

        /// <summary>
        /// Check if two neighbors are collinear through the cell (opposite directions).
        /// </summary>
        private static bool AreNeighborsCollinear(
            (int col, int row) cell,
            HashSet<(int col, int row)> neighbors)
        {
            // Only exactly two neighbours can be collinear.
            var list = neighbors.ToArray();
            if (list.Length != 2) return false;
            // Signs ignore distance, so (3,5) and (7,5) around (5,5) still count as opposite.
            var d1 = (col: Math.Sign(list[0].col - cell.col), row: Math.Sign(list[0].row - cell.row));
            var d2 = (col: Math.Sign(list[1].col - cell.col), row: Math.Sign(list[1].row - cell.row));
            // Opposite directions = 180° straight
            return d1.col == -d2.col && d1.row == -d2.row;
        }

        /// <summary>
        /// Classify a 3-way junction cell (Left or Right with exactly 3 connections).
        /// Strict adjacency-only classification — no diagonal fallback.
        /// </summary>
        private static TcSwitchboardElementType ClassifyTurnout(
            (int col, int row) cell,
            HashSet<(int col, int row)> neighbors)
        {
            // Meant for exactly three neighbours: the index arithmetic below assumes indices 0, 1
            // and 2.
            var list = neighbors.ToArray();

            // Find two neighbors that are perfectly opposite (collinear)
            for (int i = 0; i < list.Length; i++)
            {
                for (int j = i + 1; j < list.Length; j++)
                {
                    var d1 = (col: Math.Sign(list[i].col - cell.col), row: Math.Sign(list[i].row - cell.row));
                    var d2 = (col: Math.Sign(list[j].col - cell.col), row: Math.Sign(list[j].row - cell.row));
                    if (d1.col == -d2.col && d1.row == -d2.row)
                    {
                        // The remaining neighbor is the turning neighbor. The sign
                        // of the 2D cross product of the through direction and the
                        // turning offset selects Left (negative) or Right.
                        int turningIdx = 3 - i - j;
                        var turning = list[turningIdx];
                        // The through direction runs from the earlier to the later array entry of
                        // the pair.
                        int sdx = Math.Sign(list[j].col - list[i].col);
                        int sdy = Math.Sign(list[j].row - list[i].row);
                        int pdx = turning.col - cell.col;
                        int pdy = turning.row - cell.row;
                        // Example: cell (5,5), pair (4,5) then (6,5) gives sdx 1 and sdy 0.
                        // Turning neighbour (6,6) gives 1·1 − 0·1 = 1, so Right; (6,4) gives −1,
                        // so Left.
                        int cross = sdx * pdy - sdy * pdx;

                        if (cross < 0)
                            return TcSwitchboardElementType.Left;
                        else
                            return TcSwitchboardElementType.Right;
                    }
                }
            }

            // No opposite pair. Example: (4,5), (6,6) and (6,4) around (5,5) have directions
            // (−1,0), (1,1) and (1,−1), so the result is YSwitch.
            return TcSwitchboardElementType.YSwitch;
        }

        /// <summary>
        /// Classify a turnout when the diagonal branch neighbor is known.
        /// Considers ALL neighbors in a collinear-pair search, so a loop
        /// turnout (neighbors W, SE, E) is recognised with W and E as the
        /// through pair and SE as the diagonal branch.
        /// </summary>
        private static TcSwitchboardElementType ClassifyTurnoutFromDiagonal(
            (int col, int row) cell,
            (int col, int row) diagonal,
            HashSet<(int col, int row)> allNeighbors)
        {
            // Try to find any collinear opposite pair among ALL registered
            // neighbors.
            var list = allNeighbors.ToArray();
            // Stops at the first opposite pair found, so with several pairs the one found first in
            // array order decides.
            for (int i = 0; i < list.Length; i++)
            {
                for (int j = i + 1; j < list.Length; j++)
                {
                    var d1 = (col: Math.Sign(list[i].col - cell.col), row: Math.Sign(list[i].row - cell.row));
                    var d2 = (col: Math.Sign(list[j].col - cell.col), row: Math.Sign(list[j].row - cell.row));
                    if (d1.col == -d2.col && d1.row == -d2.row)
                    {
                        int sdx = Math.Sign(list[j].col - list[i].col);
                        int sdy = Math.Sign(list[j].row - list[i].row);
                        int pdx = diagonal.col - cell.col;
                        int pdy = diagonal.row - cell.row;
                        // Example: cell (5,5), W (4,5) then E (6,5), diagonal SE (6,6) gives 1·1 −
                        // 0·1 = 1, so Right.
                        int cross = sdx * pdy - sdy * pdx;
                        if (cross < 0) return TcSwitchboardElementType.Left;
                        return TcSwitchboardElementType.Right;
                    }
                }
            }
            // With no opposite pair among all neighbours, YSwitch is returned.
            return TcSwitchboardElementType.YSwitch;
        }

        /// <summary>
        /// Pick the primary (continuing) neighbor — prefer the largest column offset,
        /// then the largest row offset.
        /// </summary>
        private static (int col, int row) PickPrimaryNeighbor(
            (int col, int row) cell,
            HashSet<(int col, int row)> neighbors)
        {
            // Example: cell (5,5) with (4,5), (6,5) and (6,6) has column offsets −1, 1 and 1. The
            // tie is broken by row offset, 0 against 1, so (6,6) is picked. First throws on an
            // empty set, which callers avoid.
            return neighbors
                .OrderByDescending(n => n.col - cell.col)
                .ThenByDescending(n => n.row - cell.row)
                .First();
        }

        /// <summary>
        /// Convert an MFC class name to a TcSwitchboardElementType by matching
        /// the known class name pattern: {Prefix}{ActualType}.
        /// </summary>
        private static TcSwitchboardElementType MapMfcClassName(string className)
        {
            // Names without the element prefix map to Unknown.
            if (!className.StartsWith(SwitchboardPrefix, StringComparison.Ordinal))
                return TcSwitchboardElementType.Unknown;

            // Suffixes match exactly and case-sensitively. FeedbackCore shares FeedbackBlock and
            // MultiObjectCore shares MultiObject; any other suffix gives Unknown, which both
            // explicit extraction and overlays skip.
            var suffix = className.Substring(SwitchboardPrefix.Length);

            return suffix switch
            {
                "Straight" => TcSwitchboardElementType.Straight,
                "Curve" => TcSwitchboardElementType.Curve,
                "Stub" => TcSwitchboardElementType.Stub,
                "Stub2" => TcSwitchboardElementType.Stub2,
                "Track" => TcSwitchboardElementType.Track,
                "TrackSignal" => TcSwitchboardElementType.TrackSignal,
                "Left" => TcSwitchboardElementType.Left,
                "Right" => TcSwitchboardElementType.Right,
                "DoubleSlip" => TcSwitchboardElementType.DoubleSlip,
                "SwitchCrossover" => TcSwitchboardElementType.SwitchCrossover,
                "ContactSwitch" => TcSwitchboardElementType.ContactSwitch,
                "SpecialSwitch" => TcSwitchboardElementType.SpecialSwitch,
                "Switch" => TcSwitchboardElementType.Switch,
                "Cross" => TcSwitchboardElementType.Cross,
                "Junction" => TcSwitchboardElementType.Junction,
                "JunctionSingle" => TcSwitchboardElementType.JunctionSingle,
                "JunctionDouble2" => TcSwitchboardElementType.JunctionDouble2,
                "JunctionDouble4" => TcSwitchboardElementType.JunctionDouble4,
                "JunctionLeft2" => TcSwitchboardElementType.JunctionLeft2,
                "JunctionRight2" => TcSwitchboardElementType.JunctionRight2,
                "JunctionPolarized" => TcSwitchboardElementType.JunctionPolarized,
                "JunctionSwitch" => TcSwitchboardElementType.JunctionSwitch,
                "JunctionSymmetric2" => TcSwitchboardElementType.JunctionSymmetric2,
                "Triple" => TcSwitchboardElementType.Triple,
                "YSwitch" => TcSwitchboardElementType.YSwitch,
                "Pair2" => TcSwitchboardElementType.Pair2,
                "Compound" => TcSwitchboardElementType.Compound,
                "Special" => TcSwitchboardElementType.Special,
                "Bridge" => TcSwitchboardElementType.Bridge,
                "BridgeDiagonal" => TcSwitchboardElementType.BridgeDiagonal,
                "BridgeVertical" => TcSwitchboardElementType.BridgeVertical,
                "SignalFour" => TcSwitchboardElementType.SignalFour,
                "SignalTwo" => TcSwitchboardElementType.SignalTwo,
                "SignalThree" => TcSwitchboardElementType.SignalThree,
                "SignalHp0Hp1" => TcSwitchboardElementType.SignalHp0Hp1,
                "SignalHp0Hp1Hp2" => TcSwitchboardElementType.SignalHp0Hp1Hp2,
                "FeedbackContact" => TcSwitchboardElementType.FeedbackContact,
                "FeedbackBlock" => TcSwitchboardElementType.FeedbackBlock,
                "FeedbackCore" => TcSwitchboardElementType.FeedbackBlock,
                "BlockMarker" => TcSwitchboardElementType.BlockMarker,
                "Flagman" => TcSwitchboardElementType.Flagman,
                "Gate" => TcSwitchboardElementType.Gate,
                "CrossingGate" => TcSwitchboardElementType.CrossingGate,
                "PushButton" => TcSwitchboardElementType.PushButton,
                "ToggleSwitch" => TcSwitchboardElementType.ToggleSwitch,
                "OnOffSwitch" => TcSwitchboardElementType.OnOffSwitch,
                "Route" => TcSwitchboardElementType.Route,
                "Text" => TcSwitchboardElementType.Text,
                "TrafficBox" => TcSwitchboardElementType.TrafficBox,
                "Counter" => TcSwitchboardElementType.Counter,
                "Image" => TcSwitchboardElementType.Image,
                "Symbol" => TcSwitchboardElementType.Symbol,
                "Link" => TcSwitchboardElementType.Link,
                "Link2" => TcSwitchboardElementType.Link2,
                "OffPageConnector" => TcSwitchboardElementType.OffPageConnector,
                "VirtualContact" => TcSwitchboardElementType.VirtualContact,
                "TurntableCtrl" => TcSwitchboardElementType.TurntableCtrl,
                "TurnTable" => TcSwitchboardElementType.TurnTable,
                "MultiObjectTemplate" => TcSwitchboardElementType.MultiObjectTemplate,
                "MultiObject" => TcSwitchboardElementType.MultiObject,
                "MultiObjectCore" => TcSwitchboardElementType.MultiObject,
                "StreetStraight" => TcSwitchboardElementType.StreetStraight,
                "StreetCurve" => TcSwitchboardElementType.StreetCurve,
                "StreetLeft" => TcSwitchboardElementType.StreetLeft,
                "StreetRight" => TcSwitchboardElementType.StreetRight,
                "StreetY" => TcSwitchboardElementType.StreetY,
                "StreetTriple" => TcSwitchboardElementType.StreetTriple,
                "StreetSwitch" => TcSwitchboardElementType.StreetSwitch,
                "StreetJunction" => TcSwitchboardElementType.StreetJunction,
                "StreetJunctionDouble" => TcSwitchboardElementType.StreetJunctionDouble,
                "StreetJunctionLeft" => TcSwitchboardElementType.StreetJunctionLeft,
                "StreetJunctionRight" => TcSwitchboardElementType.StreetJunctionRight,
                "StreetJunctionSingle" => TcSwitchboardElementType.StreetJunctionSingle,
                "StreetJunctionT" => TcSwitchboardElementType.StreetJunctionT,
                "StreetPair2" => TcSwitchboardElementType.StreetPair2,
                "StreetBridgeRailroad" => TcSwitchboardElementType.StreetBridgeRailroad,
                "StreetBridgeVertical" => TcSwitchboardElementType.StreetBridgeVertical,
                "StreetRailroadCrossing" => TcSwitchboardElementType.StreetRailroadCrossing,
                _ => TcSwitchboardElementType.Unknown,
            };
        }

        /// <summary>
        /// Detect panel boundaries from raw binary scanning.
        /// The first panel name follows the first CSwitchboardItem class entry.
        /// Further named panels follow a record header E7 0F 00 whose name
        /// block (AA 01 length name) starts 5 bytes later.
        /// </summary>
        private static List<(string name, int pos)> DetectPanelBoundariesFromBinary(byte[] data, List<MfcClassDefinition> classMap)
        {
            // Returns an empty list when no CSwitchboardItem class exists, so all offsets fall on
            // panel 0.
            var boundaries = new List<(string name, int pos)>();

            // Scan for CSwitchboardItem instances — named panels
            var itemClasses = classMap.Where(c => c.ClassName == "CSwitchboardItem").ToList();
            if (itemClasses.Count == 0) return boundaries;

            var firstItem = itemClasses[0];
            // Example: Offset 100 and NameLength 16 give 122, where the AA 01 name block must
            // begin.
            int firstStringOffset = firstItem.Offset + 6 + firstItem.NameLength; // Skip 6-byte header + class name
            var firstBoundary = TryReadPanelName(data, firstStringOffset);
            // An unreadable first name adds no boundary, but the scan below still runs.
            if (firstBoundary != null)
                boundaries.Add(firstBoundary.Value);

            // Scan the rest of the file for further named panels.
            int scanStart = firstStringOffset + 10; // past first panel name
            // Pattern: E7 0F 00, two bytes, then AA 01 at +5 and +6. TryReadPanelName applies the
            // remaining checks at +5.
            for (int i = scanStart; i < data.Length - 8; i++)
            {
                if (data[i] == 0xE7 && data[i + 1] == 0x0F && data[i + 2] == 0x00 &&
                    i + 7 < data.Length && data[i + 5] == 0xAA && data[i + 6] == 0x01)
                {
                    var panelName = TryReadPanelName(data, i + 5);
                    // A name already present is not added again, so the earliest position of each
                    // name wins, which keeps names usable as keys later.
                    if (panelName != null && !boundaries.Any(b => b.name == panelName.Value.name))
                        boundaries.Add(panelName.Value);
                }
            }

            // Sorted ascending by position, which GetPanelIndex and the remapping in Extract rely
            // on.
            return boundaries.OrderBy(b => b.pos).ToList();
        }

        private static (string name, int pos)? TryReadPanelName(byte[] data, int offset)
        {
            // At least the marker bytes and the length byte must lie inside the buffer.
            if (offset + 3 >= data.Length) return null;
            if (data[offset] != 0xAA || data[offset + 1] != 0x01) return null;
            int strLen = data[offset + 2];
            // Names are 1 to 10 bytes long and must fit in the buffer.
            if (strLen < 1 || strLen > 10 || offset + 3 + strLen > data.Length) return null;

            // Only uppercase letters, digits, hyphen and space are accepted, and at least one
            // letter is required.
            bool hasLetter = false;
            for (int k = 0; k < strLen; k++)
            {
                byte ch = data[offset + 3 + k];
                if (ch >= 0x41 && ch <= 0x5A) { hasLetter = true; continue; } // A-Z
                if (ch >= 0x30 && ch <= 0x39) continue; // 0-9
                if (ch == 0x2D || ch == 0x20) continue; // - space
                return null;
            }
            if (!hasLetter) return null;

            // The stored position is the length byte, offset + 2. Example: AA 01 03 at offset 200
            // gives position 202.
            return (Encoding.ASCII.GetString(data, offset + 3, strLen), offset + 2);
        }

        private static int GetPanelIndex(int byteOffset, List<(string name, int pos)> boundaries)
        {
            // Result is the index of the last boundary at or before the offset. Example:
            // boundaries at 500 and 9000 map 100 and 600 to 0, and 9000 to 1. Offsets before the
            // first boundary, and an empty list, give 0.
            int idx = 0;
            for (int i = 0; i < boundaries.Count; i++)
            {
                if (byteOffset >= boundaries[i].pos)
                    idx = i;
            }
            return idx;
        }
    }
}
