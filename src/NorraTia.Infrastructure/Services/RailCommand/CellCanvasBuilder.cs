/*
 * Converts parsed TC switchboard data into panel and cell entities. Build makes one panel per
 * parsed panel, or one fallback panel, and then turns each element into a cell. For each element
 * it applies any explicit connector metadata, maps the type through the catalog, computes the
 * orientation and overlays RLE addresses. It settles grid collisions through a shared dictionary
 * keyed by panel, column, row, band and layer. EnsureRleAccessoryCells then adds or swaps in cells
 * for RLE turnout and feedback records using that same dictionary and cell list. Only after that
 * does ApplyAccessoryConfigJson write behavioral config and import keys, so they land on the final
 * cell objects.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Core algorithm that converts TrainController switchboard elements into PelvaVan Pro
/// SwitchboardPanel and SwitchboardCell entities.
///
/// Key responsibilities:
/// - Map TC element types to PelvaVan Pro band + element-type IDs via <see cref="IElementTypeCatalog"/>.
/// - Detect duplicate grid positions (multiple-object overlaps) and keep the most important element.
/// </summary>
public sealed class CellCanvasBuilder : ICellCanvasBuilder
{
    private readonly ILogger<CellCanvasBuilder> _logger;
    /// <summary>
    /// Every band and element-type ID comes from this catalog, looked up either by code or by ID;
    /// nothing in this class hard-codes the IDs.
    /// </summary>
    private readonly IElementTypeCatalog _catalog;

    public CellCanvasBuilder(ILogger<CellCanvasBuilder> logger, IElementTypeCatalog catalog)
    {
        _logger = logger;
        _catalog = catalog;
    }

    // ==========================================================
    // Public API
    // ==========================================================

    /// <summary>
    /// Builds SwitchboardPanel and SwitchboardCell entities from a TC parse result.
    /// Grid coordinates are preserved exactly — no repositioning or normalisation.
    /// </summary>
    public CellCanvasBuildResult Build(
        TrainControllerParseResult parseResult,
        Guid layoutId,
        Guid organizationId)
    {
        var swSummary = parseResult.SwitchboardSummary;
        var panels = new List<SwitchboardPanel>();
        var cells = new List<SwitchboardCell>();
        // Keyed by switchboard index, column and row for both ends of every connector pair, so an
        // element at either endpoint picks up the metadata.
        var explicitConnectors = BuildExplicitConnectorLookup(parseResult);
        // Track occupied positions to detect multiple-object overlaps.
        var occupied = new Dictionary<(Guid PanelId, int Col, int Row, SwitchboardBand Band, short Layer), (TcSwitchboardElementType ElementType, int CellIndex, int Priority)>();

        // Step 1: Create one SwitchboardPanel per TC switchboard, preserving grid offsets
        var panelLookup = new Dictionary<int, SwitchboardPanel>();
        // The parsed panel index is the lookup key. If two parsed panels share an index, both stay
        // in the panel list, but only the later one is reachable through panelLookup.
        foreach (var tcPanel in swSummary.Panels)
        {
            var panel = SwitchboardPanel.Create(
                layoutId, organizationId, tcPanel.Name, tcPanel.Index,
                tcPanel.GridWidth, tcPanel.GridHeight, tcPanel.MinCol, tcPanel.MinRow, 80, default);
            panels.Add(panel);
            panelLookup[tcPanel.Index] = panel;
        }

        // Fallback: if no panels from TC, use layout dims as single panel
        if (panels.Count == 0)
        {
            // The fallback panel is clamped to at least 1×1; a summary reporting a 0×0 grid still
            // produces a 1×1 panel. It is keyed at index 0, and elements with any other index
            // reach it through the first-panel fallback below.
            var panel = SwitchboardPanel.Create(
                layoutId, organizationId, "Panel 1", 0,
                Math.Max(swSummary.GridWidth, 1), Math.Max(swSummary.GridHeight, 1),
                swSummary.MinCol, swSummary.MinRow, 80, default);
            panels.Add(panel);
            panelLookup[0] = panel;
        }

        // Step 1.5: Load RLE accessory address metadata before any cells are created.
        var rleAddressOverlay = RleAddressOverlay.Build(parseResult, panelLookup.Count);

        // Step 2: Place cells at exact grid positions
        var droppedCount = 0;
        // These counters only feed the log messages after the loop. duplicateCount counts every
        // collision, whether the incoming cell replaced the earlier one or was discarded.
        var duplicateCount = 0;
        var appliedAddressCount = 0;
        var clearedStaleAddressCount = 0;

        // Elements are processed in list order, and that order decides collisions: the first cell
        // at a key stays unless a later one qualifies for replacement below.
        foreach (var element in swSummary.Elements)
        {
            var tcElementType = element.ElementType;
            var elementName = element.Name;
            // Non-connector types get priority 0. Connectors without explicit metadata get 2 for
            // Layer1 and 1 for the other three connector types.
            var priority = GetConnectorPriority(tcElementType, hasExplicitMetadata: false);

            // Explicit connector metadata overrides the exported connector type, name and priority.
            if (IsConnectorElementType(element.ElementType) &&
                explicitConnectors.TryGetValue((element.SwitchboardIndex, element.FromCol, element.FromRow), out var connector))
            {
                // Metadata applies only when the element itself is a connector type. The type
                // switches to Layer1 or Bidirectional and the priority becomes 4 or 3. The name is
                // filled in only when the element's own name is null; an empty name is kept.
                tcElementType = connector.ElementType;
                elementName ??= connector.Name;
                priority = connector.Priority;
            }

            // A null mapping means the type is marked as skipped in TcTypeToCode. Such elements
            // produce no cell and are only counted.
            var mapping = MapTcType(tcElementType);
            if (mapping is null)
            {
                droppedCount++;
                continue;
            }

            var (band, elementTypeId) = mapping.Value;
            // The DTO's code drives the base direction used in the orientation calculation.
            var elementTypeDto = _catalog.GetById(elementTypeId);
            // For example, a straight element running from (4,2) to (4,3) points south, index 2,
            // against a base of east, 0, which gives orientation 2.
            var orientation = ComputeOrientation(element, elementTypeDto.Code);

            // Resolve target panel by SwitchboardIndex; fall back to first panel
            if (!panelLookup.TryGetValue(element.SwitchboardIndex, out var panel))
                panel = panelLookup.Values.First();

            // The cell keeps the element's From column and row exactly and always goes on layer 0.
            var cell = SwitchboardCell.Create(
                panel.Id, organizationId, element.FromCol, element.FromRow,
                band, 0, elementTypeId, orientation);

            // Set optional fields
            if (!string.IsNullOrWhiteSpace(elementName))
                cell.SetName(elementName);

            // RLE records take precedence over the element's own address. A record flagged without
            // connection sets the address to null even when the element carried one. The element's
            // DccAddress is used only when no RLE entry matches the base panel name, position and
            // band.
            if (rleAddressOverlay.TryResolve(
                    BasePanelName(panel.Name),
                    element.FromCol,
                    element.FromRow,
                    band,
                    out var rleAddress,
                    out var rleWithoutConnection))
            {
                cell.SetDccAddress(rleWithoutConnection ? null : rleAddress);
                if (rleWithoutConnection)
                    clearedStaleAddressCount++;
                else
                    appliedAddressCount++;
            }
            else if (element.DccAddress.HasValue)
            {
                cell.SetDccAddress(element.DccAddress.Value);
            }

            cell.SetIsBlockSegment(element.IsBlockSegment);

            // Build ConfigJson with TC class name for provenance/debugging
            var configJson = BuildConfigJson(element);
            if (configJson is not null)
                cell.SetConfig(configJson);

            // Handle collision: two TC elements at the same panel, grid position and band.
            // Only a higher-priority connector on the external band replaces the earlier cell.
            var posKey = (panel.Id, element.FromCol, element.FromRow, band, (short)0);
            // The key uses the resolved panel ID and the mapped band. Two elements at the same
            // column and row on different bands therefore coexist.
            if (occupied.TryGetValue(posKey, out var existing))
            {
                // Replacement needs the External band and a strictly greater priority. A legacy
                // Layer1 connector (2) followed by an explicit-metadata connector (4) at the same
                // spot is replaced; equal priorities keep the first. The new cell takes over the
                // old list index, so the cell order stays stable.
                if (band == SwitchboardBand.External && priority > existing.Priority)
                {
                    duplicateCount++;
                    cells[existing.CellIndex] = cell;
                    occupied[posKey] = (tcElementType, existing.CellIndex, priority);
                }
                else
                {
                    // The incoming cell is discarded even though its name, address and config were
                    // already set.
                    duplicateCount++;
                    _logger.LogWarning(
                        "Collision at ({Col}, {Row}, Band {Band}): existing {ExistingType}, incoming {IncomingType} (IsBlock={IsBlock})",
                        element.FromCol, element.FromRow, band, existing.ElementType, tcElementType, element.IsBlockSegment);
                }
            }
            else
            {
                // The index is recorded before Add, so it equals the cell's position in the list.
                occupied[posKey] = (tcElementType, cells.Count, priority);
                cells.Add(cell);
            }
        }

        // This runs after every element is placed, so it sees the final occupancy and can tell
        // which RLE positions still lack a cell.
        var (createdAccessoryCells, replacedGeometryCells) = EnsureRleAccessoryCells(
            parseResult,
            panels,
            occupied,
            cells,
            organizationId);

        // Ordered after EnsureRleAccessoryCells so the config is written onto replacement
        // accessory cells rather than the geometry cells they displaced.
        var attachedConfigCount = ApplyAccessoryConfigJson(parseResult, panels, cells);
        if (attachedConfigCount > 0)
        {
            _logger.LogInformation(
                "Attached behavioral ConfigJson + import key to {Count} authoritative turnout cells",
                attachedConfigCount);
        }

        if (droppedCount > 0)
            _logger.LogDebug("Dropped {Count} non-visual connection/template elements", droppedCount);

        if (createdAccessoryCells > 0 || replacedGeometryCells > 0)
        {
            _logger.LogInformation(
                "Placed authoritative RLE accessory cells: {Created} created, {Replaced} replaced misclassified geometry cells",
                createdAccessoryCells,
                replacedGeometryCells);
        }

        if (duplicateCount > 0)
            _logger.LogWarning("Skipped {Count} duplicate cells at same grid position", duplicateCount);

        if (appliedAddressCount > 0 || clearedStaleAddressCount > 0)
        {
            _logger.LogInformation(
                "Overlaid {AddressCount} real RLE accessory addresses onto cells; cleared {WithoutConnectionCount} stale Without-Connection address(es)",
                appliedAddressCount,
                clearedStaleAddressCount);
        }

        _logger.LogInformation(
            "Built {PanelCount} panels and {CellCount} cells from {ElementCount} TC elements",
            panels.Count, cells.Count, swSummary.Elements.Count);

        // The lists are wrapped read-only, not copied.
        return new CellCanvasBuildResult(panels.AsReadOnly(), cells.AsReadOnly());
    }

    /// <summary>
    /// TrainController stores turnouts, toggles and feedback indications as RLE records,
    /// while geometry covers only some of them. Creates the missing authoritative cells and
    /// replaces geometry cells found at the same panel + grid position.
    /// </summary>
    private (int CreatedCount, int ReplacedCount) EnsureRleAccessoryCells(
        TrainControllerParseResult parseResult,
        IReadOnlyList<SwitchboardPanel> panels,
        Dictionary<(Guid PanelId, int Col, int Row, SwitchboardBand Band, short Layer), (TcSwitchboardElementType ElementType, int CellIndex, int Priority)> occupied,
        List<SwitchboardCell> cells,
        Guid organizationId)
    {
        // With no RLE records there is nothing to create or replace.
        if (parseResult.RleTurnoutConfigs.Count == 0 && parseResult.RleFeedbackWirings.Count == 0)
            return (0, 0);

        var geometryCellIndex = new Dictionary<(Guid PanelId, int Col, int Row), int>();
        // Geometry cells are those whose band ordinal is no higher than Special. If several cells
        // share a panel and position, TryAdd keeps the lowest list index.
        for (var i = 0; i < cells.Count; i++)
        {
            if ((int)cells[i].Band <= (int)SwitchboardBand.Special)
                geometryCellIndex.TryAdd((cells[i].PanelId, cells[i].Col, cells[i].Row), i);
        }

        var created = 0;
        var replaced = 0;

        // This local function shares occupied, cells, geometryCellIndex and both counters with the
        // loops below, and mutates all of them.
        void EnsureCell(string panelName, int col, int row, string code, int? address, bool withoutConnection, string? name)
        {
            // A single-panel layout takes every record regardless of its panel name. Otherwise the
            // record's name must equal a panel's base name, ignoring case, or the record is
            // dropped.
            var panel = panels.Count == 1
                ? panels[0]
                : panels.FirstOrDefault(p => string.Equals(BasePanelName(p.Name), panelName, StringComparison.OrdinalIgnoreCase));
            if (panel is null)
                return;

            var dto = _catalog.GetByCode(code);
            var key = (panel.Id, col, row, dto.Band, (short)0);
            // If a cell already sits on the accessory's own band at that position, the existing
            // cell is kept and the record adds nothing.
            if (occupied.ContainsKey(key))
                return;

            var cell = SwitchboardCell.Create(panel.Id, organizationId, col, row, dto.Band, 0, dto.Id, 0);
            if (!string.IsNullOrWhiteSpace(name))
                cell.SetName(name);
            // A record flagged without connection never gets an address, even when it carries one.
            if (!withoutConnection && address.HasValue)
                cell.SetDccAddress(address.Value);

            var geometryKey = (panel.Id, col, row);
            // A geometry cell is replaced only when the accessory's band is itself in the geometry
            // range and a geometry cell sits at the same panel and position.
            if ((int)dto.Band <= (int)SwitchboardBand.Special && geometryCellIndex.TryGetValue(geometryKey, out var index))
            {
                // Keep the geometry cell's visual heading when the accessory takes its place.
                var geometry = cells[index];
                var geometryBase = (int)GetBaseToDirection(_catalog.GetById(geometry.ElementTypeId).Code);
                var accessoryBase = (int)GetBaseToDirection(code);
                // This keeps the drawn heading: new orientation = geometry orientation + geometry
                // base − accessory base, wrapped to 0–7. A stub (base W=4) at orientation 0
                // replaced by a curve (base NE=7) gives 0+4−7 = −3; −3 % 8 is −3, plus 8 is 5, and
                // 5 % 8 is 5.
                cell.SetOrientation((byte)(((geometry.Orientation + geometryBase - accessoryBase) % 8 + 8) % 8));
                // The geometry cell's own band can differ from the accessory's band, so its
                // occupancy entry is removed under its own key.
                occupied.Remove((panel.Id, col, row, geometry.Band, 0));
                cells[index] = cell;
                // The type and priority stored here only mark the key as taken. A later record for
                // the same key returns early at the ContainsKey check.
                occupied[key] = (TcSwitchboardElementType.Straight, index, 0);
                // If a later record lands at the same spot with a different band in the geometry
                // range, it finds this accessory here and replaces it in turn.
                geometryCellIndex[geometryKey] = index;
                replaced++;
                return;
            }

            occupied[key] = (TcSwitchboardElementType.Straight, cells.Count, 0);
            // New accessory cells in the geometry range are indexed as well, so a later record at
            // the same spot can replace them.
            if ((int)dto.Band <= (int)SwitchboardBand.Special)
                geometryCellIndex[geometryKey] = cells.Count;
            cells.Add(cell);
            created++;
        }

        foreach (var turnout in parseResult.RleTurnoutConfigs)
        {
            // Right-hand turnouts and toggles have their own element types.
            var elementTypeCode = turnout.TurnoutType switch
            {
                "Right" => "turnout-right",
                "Toggle" => "on-off-switch",
                _ => "turnout-left",
            };

            EnsureCell(
                turnout.PanelName,
                turnout.GridCol,
                turnout.GridRow,
                elementTypeCode,
                turnout.DccAddress,
                turnout.IsWithoutConnection,
                string.IsNullOrWhiteSpace(turnout.Name) ? null : turnout.Name);
        }

        // Feedback records run after turnouts. If both map to the same key, the turnout's cell is
        // the one kept.
        foreach (var feedback in parseResult.RleFeedbackWirings)
        {
            EnsureCell(
                feedback.PanelName,
                feedback.GridCol,
                feedback.GridRow,
                "feedback-contact",
                feedback.FeedbackAddress,
                feedback.IsWithoutConnection,
                string.IsNullOrWhiteSpace(feedback.SensorName) ? null : feedback.SensorName);
        }

        return (created, replaced);
    }

    /// <summary>
    /// Maps a TrainController element type to PelvaVan Pro band + element type ID
    /// using the element type catalog. Returns null for element types that should
    /// be skipped (Connection lines, Templates); unlisted types resolve to "unknown".
    /// </summary>
    internal (SwitchboardBand Band, int ElementTypeId)? MapTcType(TcSwitchboardElementType tcType)
    {
        // There are three outcomes. A type missing from the map resolves to "unknown". A type
        // mapped to null returns null so the caller drops it. Any other code resolves to the
        // catalog's band and ID.
        if (!TcTypeToCode.TryGetValue(tcType, out var code))
            code = "unknown";
        if (code is null)
            return null;

        var dto = _catalog.GetByCode(code);
        return (dto.Band, dto.Id);
    }

    // ==========================================================
    // Connector metadata
    // ==========================================================

    /// <summary>
    /// Builds an endpoint-to-provider lookup from explicit TC connector metadata.
    /// Both endpoints of each off-page connector pair are keyed, not only
    /// the serialized "From" node.
    /// </summary>
    private static Dictionary<(int SwitchboardIndex, int Col, int Row), (TcSwitchboardElementType ElementType, string? Name, int Priority)> BuildExplicitConnectorLookup(
        TrainControllerParseResult parseResult)
    {
        var lookup = new Dictionary<(int SwitchboardIndex, int Col, int Row), (TcSwitchboardElementType, string?, int)>();

        foreach (var pair in parseResult.ConnectorPairs)
        {
            // Any connector type other than "Bidirectional", compared ignoring case, is treated as
            // Layer1.
            var elementType = string.Equals(pair.ConnectorType, "Bidirectional", StringComparison.OrdinalIgnoreCase)
                ? TcSwitchboardElementType.OffPageConnectorBidirectional
                : TcSwitchboardElementType.OffPageConnectorLayer1;

            var priority = GetConnectorPriority(elementType, hasExplicitMetadata: true);
            var value = (elementType, string.IsNullOrWhiteSpace(pair.ConnectorName) ? null : pair.ConnectorName, priority);
            // If pairs share an endpoint, the pair processed last overwrites the earlier entry.
            lookup[(pair.FromSwitchboardIndex, pair.FromGridCol, pair.FromGridRow)] = value;
            lookup[(pair.ToSwitchboardIndex, pair.ToGridCol, pair.ToGridRow)] = value;
        }

        return lookup;
    }

    /// <summary>
    /// Exactly these four types take part in connector metadata and priority.
    /// </summary>
    private static bool IsConnectorElementType(TcSwitchboardElementType tcType) =>
        tcType is TcSwitchboardElementType.OffPageConnectorLayer4
            or TcSwitchboardElementType.OffPageConnectorLayer3
            or TcSwitchboardElementType.OffPageConnectorBidirectional
            or TcSwitchboardElementType.OffPageConnectorLayer1;

    /// <summary>
    /// The priority scale is 0 for non-connectors, 1–2 for exports without metadata and 3–4 for
    /// explicit metadata. Explicit metadata therefore always outranks a legacy export in the
    /// collision rule, and Layer1 outranks the other kinds within each tier.
    /// </summary>
    private static int GetConnectorPriority(
        TcSwitchboardElementType tcType,
        bool hasExplicitMetadata)
    {
        if (!IsConnectorElementType(tcType))
            return 0;

        if (hasExplicitMetadata)
        {
            return tcType == TcSwitchboardElementType.OffPageConnectorLayer1
                ? 4
                : 3;
        }

        // Unknown legacy exports cannot resolve layer/bidirectional semantics.
        return tcType == TcSwitchboardElementType.OffPageConnectorLayer1 ? 2 : 1;
    }

    // ==========================================================
    // Orientation
    // ==========================================================

    /// <summary>
    /// Direction index constants (matches PelvaVan Pro's 8-direction model):
    /// 0=E, 1=SE, 2=S, 3=SW, 4=W, 5=NW, 6=N, 7=NE.
    ///
    /// Orientation = (ToDirection - FromTypeBaseDirection + 8) % 8
    /// </summary>
    internal static byte ComputeOrientation(TrainControllerSwitchboardElement element, string? elementTypeCode)
    {
        // Only the signs of the deltas matter: a step of (3, −5) becomes (1, −1), which is NE.
        var dxSign = Math.Sign(element.ToCol - element.FromCol);
        var dySign = Math.Sign(element.ToRow - element.FromRow);

        // When the To and From positions are the same, the element has no direction.
        if (dxSign == 0 && dySign == 0)
            return 0; // No direction data — default to East

        var toDirection = DirectionFromDelta(dxSign, dySign);
        var typeBaseOrientation = GetBaseToDirection(elementTypeCode);

        // Relative orientation: how the element should rotate from its natural shape
        return (byte)(((int)toDirection - (int)typeBaseOrientation + 8) % 8);
    }

    /// <summary>
    /// Returns the direction the element INITIALLY renders (before rotation).
    /// </summary>
    private static CellDirection GetBaseToDirection(string? elementTypeCode)
    {
        // Unlisted codes, including null, render east first.
        return elementTypeCode switch
        {
            "curve" => CellDirection.NorthEast,
            "street-curve" => CellDirection.NorthEast,
            "stub" => CellDirection.West,
            "turnout-wye" => CellDirection.NorthEast,
            "street-y" => CellDirection.NorthEast,
            _ => CellDirection.East,
        };
    }

    /// <summary>
    /// Converts a direction delta to a CellDirection enum value.
    /// CellDirection: 0=E, 1=SE, 2=S, 3=SW, 4=W, 5=NW, 6=N, 7=NE.
    /// </summary>
    private static CellDirection DirectionFromDelta(int dx, int dy)
        => (dx, dy) switch
        {
            (1, 0) => CellDirection.East,
            (1, -1) => CellDirection.NorthEast,
            (0, -1) => CellDirection.North,
            (-1, -1) => CellDirection.NorthWest,
            (-1, 0) => CellDirection.West,
            (-1, 1) => CellDirection.SouthWest,
            (0, 1) => CellDirection.South,
            (1, 1) => CellDirection.SouthEast,
            _ => CellDirection.East, // Unknown — default to East
        };

    // ==========================================================
    // Name normalization
    // ==========================================================

    /// <summary>
    /// Strips a trailing parenthesised suffix from a panel name,
    /// returning the base switchboard name.
    /// </summary>
    internal static string BasePanelName(string name)
    {
        // Null and empty names come back unchanged.
        if (string.IsNullOrEmpty(name))
            return name;
        // Only the first " (" counts: "Main (2)" becomes "Main", and "A (x) (y)" becomes "A". A
        // name that starts with " (" is left whole, because the match must be at index 1 or later.
        var parenIdx = name.IndexOf(" (", StringComparison.Ordinal);
        return parenIdx > 0 ? name.Substring(0, parenIdx) : name;
    }

    // ==========================================================
    // ConfigJson builder
    // ==========================================================

    /// <summary>
    /// Builds a JSON string with TC metadata for round-trip fidelity.
    /// </summary>
    private static string? BuildConfigJson(TrainControllerSwitchboardElement element)
    {
        // With neither a class name nor a TC GUID there is nothing worth recording, so the caller
        // skips SetConfig.
        if (string.IsNullOrWhiteSpace(element.ClassName) && string.IsNullOrWhiteSpace(element.TcGuid))
            return null;

        var obj = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(element.ClassName))
            obj["OriginalTcClass"] = element.ClassName;
        if (!string.IsNullOrWhiteSpace(element.TcGuid))
            obj["TcGuid"] = element.TcGuid;
        // BinaryOffset is written only when it is positive; zero is omitted.
        if (element.BinaryOffset > 0)
            obj["BinaryOffset"] = element.BinaryOffset;

        return JsonSerializer.Serialize(obj);
    }

    // ==========================================================
    // RLE authoritative accessory overlay
    // ==========================================================

    /// <summary>
    /// Attaches behavioral ConfigJson and import keys from RLE records to the cells
    /// occupying their panel + grid position.
    /// </summary>
    private int ApplyAccessoryConfigJson(
        TrainControllerParseResult parseResult,
        IReadOnlyList<SwitchboardPanel> panels,
        List<SwitchboardCell> cells)
    {
        if (parseResult.RleTurnoutConfigs.Count == 0 && parseResult.RleFeedbackWirings.Count == 0)
            return 0;

        // If several cells share a panel, position and band, the first one in list order is the
        // one found.
        var byKey = new Dictionary<(Guid PanelId, int Col, int Row, SwitchboardBand Band), SwitchboardCell>();
        foreach (var cell in cells)
            byKey.TryAdd((cell.PanelId, cell.Col, cell.Row, cell.Band), cell);

        // Uses the same panel resolution rule as EnsureCell: the only panel, or a case-insensitive
        // base-name match.
        static Guid? ResolvePanelId(string name, IReadOnlyList<SwitchboardPanel> panels)
        {
            if (panels.Count == 1) return panels[0].Id;
            return panels.FirstOrDefault(x => string.Equals(BasePanelName(x.Name), name, StringComparison.OrdinalIgnoreCase))?.Id;
        }

        // The bands are tried in order and the first cell found wins.
        static SwitchboardCell? Find(string panelName, int col, int row, SwitchboardBand[] bands,
            IReadOnlyList<SwitchboardPanel> panels, Dictionary<(Guid, int, int, SwitchboardBand), SwitchboardCell> byKey)
        {
            var panelId = ResolvePanelId(panelName, panels);
            if (panelId is null) return null;
            foreach (var band in bands)
            {
                if (byKey.TryGetValue((panelId.Value, col, row, band), out var cell))
                    return cell;
            }

            return null;
        }

        // The catalog's bands for these codes are tried before the fixed Selector and Indication
        // bands.
        var offLeverBand = _catalog.GetByCode("on-off-switch").Band;
        var indicationBand = _catalog.GetByCode("feedback-contact").Band;

        var appliedCount = 0;

        foreach (var t in parseResult.RleTurnoutConfigs)
        {
            // Here the Toggle check ignores case.
            if (string.Equals(t.TurnoutType, "Toggle", StringComparison.OrdinalIgnoreCase))
            {
                // Toggles only receive the import key.
                if (t.ConnectionUid.HasValue)
                {
                    var lever = Find(t.PanelName, t.GridCol, t.GridRow, [offLeverBand, SwitchboardBand.Selector], panels, byKey);
                    if (lever is not null)
                    {
                        lever.SetConfig(MergeImportKey(lever.ConfigJson, t.ConnectionUid.Value));
                        appliedCount++;
                    }
                }
            }
            else
            {
                // Non-toggle turnouts look only at the Selector band. SetConfig replaces the whole
                // config, so the OriginalTcClass and TcGuid keys set earlier are not kept.
                var cell = Find(t.PanelName, t.GridCol, t.GridRow, [SwitchboardBand.Selector], panels, byKey);
                if (cell is not null)
                {
                    cell.SetConfig(BuildTurnoutConfigJson(t));
                    appliedCount++;
                }
            }
        }

        // Feedback records without a connection UID have no import key to attach.
        foreach (var f in parseResult.RleFeedbackWirings)
        {
            if (f.ConnectionUid is null) continue;
            var cell = Find(f.PanelName, f.GridCol, f.GridRow, [indicationBand, SwitchboardBand.Indication], panels, byKey);
            if (cell is not null)
            {
                cell.SetConfig(MergeImportKey(cell.ConfigJson, f.ConnectionUid.Value));
                appliedCount++;
            }
        }

        // Each successful write counts once, so one cell matched by two records is counted twice.
        return appliedCount;
    }

    // Adds the TC import key to an existing ConfigJson object.
    private static string MergeImportKey(string? existingJson, uint uid)
    {
        // Existing keys are kept and only tcImportKey is set or overwritten. JSON that is not an
        // object, such as an array, is treated like invalid JSON and replaced with a new object.
        JsonObject root;
        if (!string.IsNullOrWhiteSpace(existingJson))
        {
            try
            {
                root = JsonNode.Parse(existingJson) as JsonObject ?? new JsonObject();
            }
            catch
            {
                // Unparseable config: start with a fresh object.
                root = new JsonObject();
            }
        }
        else
        {
            root = new JsonObject();
        }

        root["tcImportKey"] = (JsonNode)uid;
        return root.ToJsonString();
    }

    /// <summary>
    /// Serializes a TrainControllerTurnoutConfig as the flat ConfigJson shape that
    /// PelvaVan Pro's switchboard toggle machine reads at runtime.
    /// </summary>
    private static string BuildTurnoutConfigJson(TrainControllerTurnoutConfig t)
    {
        // For example, address 12 with a switch time of 200 serializes as
        // {"turnoutType":"Left","connection":{"address1":12,"switchTimeMs":200}}, followed by name
        // and tcImportKey when present. A record flagged without connection writes
        // "address1":null.
        var connection = new Dictionary<string, object?>
        {
            // Without-connection turnouts carry no address.
            ["address1"] = t.IsWithoutConnection ? null : t.DccAddress,
            ["switchTimeMs"] = t.SwitchTimeMs,
        };

        var obj = new Dictionary<string, object?>
        {
            ["turnoutType"] = t.TurnoutType,
            ["connection"] = connection,
        };
        if (!string.IsNullOrWhiteSpace(t.Name))
            obj["name"] = t.Name;
        if (t.ConnectionUid != null)
            obj["tcImportKey"] = t.ConnectionUid.Value;

        return JsonSerializer.Serialize(obj);
    }

    /// <summary>
    /// Map of TC element types to PelvaVan Pro element type codes.
    /// Null value = element type is explicitly skipped (Connection lines, Templates).
    /// Types missing from the map resolve to the "unknown" element type.
    /// </summary>
    private static readonly Dictionary<TcSwitchboardElementType, string?> TcTypeToCode = new()
    {
        // ---- Main elements (geometry) ----
        [TcSwitchboardElementType.Straight] = "straight",
        [TcSwitchboardElementType.Curve] = "curve",
        [TcSwitchboardElementType.Stub] = "stub",
        [TcSwitchboardElementType.TurnoutLeft] = "turnout-left",
        [TcSwitchboardElementType.TurnoutRight] = "turnout-right",
        [TcSwitchboardElementType.DoubleSlip] = "double-slip",
        [TcSwitchboardElementType.SwitchCrossover] = "switch-crossover",
        [TcSwitchboardElementType.Switch] = "switch",
        [TcSwitchboardElementType.SpecialSwitch] = "special-switch",

        // ---- Signal aspects ----
        [TcSwitchboardElementType.Signal2Aspect] = "signal-2-aspect",
        [TcSwitchboardElementType.Signal3Aspect] = "signal-3-aspect",
        [TcSwitchboardElementType.Signal4Aspect] = "signal-4-aspect",

        // ---- Panel connectors (off-page) ----
        [TcSwitchboardElementType.OffPageConnectorLayer4] = "panel-connector",
        [TcSwitchboardElementType.OffPageConnectorLayer3] = "panel-connector",
        [TcSwitchboardElementType.BridgeDiagonalAbove] = "bridge-diagonal",
        [TcSwitchboardElementType.BridgeVerticalAbove] = "bridge-vertical",
        [TcSwitchboardElementType.BridgeBothAbove] = "bridge",
        [TcSwitchboardElementType.OffPageConnectorBidirectional] = "panel-connector",
        [TcSwitchboardElementType.OffPageConnectorLayer1] = "off-page-connector",

        // ---- Junctions ----
        [TcSwitchboardElementType.JunctionPolarized] = "junction-polarized",
        [TcSwitchboardElementType.JunctionSwitch] = "junction-switch",

        // ---- Indications & flags ----
        [TcSwitchboardElementType.Indication] = "feedback-contact",
        [TcSwitchboardElementType.FeedbackContact] = "feedback-block",
        [TcSwitchboardElementType.BlockMarker] = "block-marker",
        [TcSwitchboardElementType.Flagman] = "flagman",
        [TcSwitchboardElementType.TrackSignal] = "track-signal",

        // ---- Gates ----
        [TcSwitchboardElementType.Gate] = "gate",

        // ---- Levers, buttons, routes, counters, traffic box ----
        [TcSwitchboardElementType.CrossingGate] = "crossing-gate",
        [TcSwitchboardElementType.PushButton] = "push-button",
        [TcSwitchboardElementType.ToggleSwitch] = "toggle-switch",
        [TcSwitchboardElementType.OnOffSwitch] = "on-off-switch",
        [TcSwitchboardElementType.Route] = "route",
        [TcSwitchboardElementType.TrafficBox] = "traffic-box",
        [TcSwitchboardElementType.Counter] = "counter",

        // ---- Images, symbols, turntable controllers & complex ----
        [TcSwitchboardElementType.Image] = "image",
        [TcSwitchboardElementType.Symbol] = "symbol",
        [TcSwitchboardElementType.TurntableControl] = "turntable-ctrl",
        [TcSwitchboardElementType.MultiObject] = "multi-object",
        [TcSwitchboardElementType.VirtualContact] = "virtual-contact",
        [TcSwitchboardElementType.CompoundElement] = "compound",
        [TcSwitchboardElementType.SpecialElement] = "special",

        // ---- Street track ----
        [TcSwitchboardElementType.StreetStraight] = "street-straight",
        [TcSwitchboardElementType.StreetCurve] = "street-curve",
        [TcSwitchboardElementType.StreetLeft] = "street-left",
        [TcSwitchboardElementType.StreetRight] = "street-right",
        [TcSwitchboardElementType.StreetY] = "street-y",
        [TcSwitchboardElementType.StreetTriple] = "street-triple",
        [TcSwitchboardElementType.StreetSwitch] = "street-switch",
        [TcSwitchboardElementType.StreetJunction] = "street-junction",
        [TcSwitchboardElementType.StreetJunctionDouble] = "street-junction-double",
        [TcSwitchboardElementType.StreetJunctionLeft] = "street-junction-left",
        [TcSwitchboardElementType.StreetJunctionRight] = "street-junction-right",
        [TcSwitchboardElementType.StreetJunctionSingle] = "street-junction-single",
        [TcSwitchboardElementType.StreetJunctionT] = "street-junction-t",
        [TcSwitchboardElementType.StreetPair2] = "street-pair-2",
        [TcSwitchboardElementType.StreetBridgeRailroad] = "street-bridge-railroad",
        [TcSwitchboardElementType.StreetBridgeVertical] = "street-bridge-vertical",
        [TcSwitchboardElementType.StreetRailroadCrossing] = "street-railroad-crossing",

        // ---- Track-key variants → same PelvaVan Pro types as regular track ----
        [TcSwitchboardElementType.TrackStraight] = "straight",
        [TcSwitchboardElementType.TrackStub] = "stub",

        // ---- Text labels ----
        [TcSwitchboardElementType.TextLabel] = "text-label",

        // ---- Turnouts ----
        [TcSwitchboardElementType.Wye] = "turnout-wye",
        [TcSwitchboardElementType.ThreeWay] = "turnout-three-way",
        [TcSwitchboardElementType.TurnoutCurved] = "turnout-left",

        // ---- Turntable ----
        [TcSwitchboardElementType.TurnTableController] = "turntable",

        // ---- HP signals ----
        [TcSwitchboardElementType.SignalHp0Hp1] = "signal-hp0-hp1",
        [TcSwitchboardElementType.SignalHp0Hp1Hp2] = "signal-hp0-hp1-hp2",

        // ---- Crossings and slips ----
        [TcSwitchboardElementType.DiamondCrossingAB] = "diamond-crossing",
        [TcSwitchboardElementType.DiamondCrossingAC] = "diamond-crossing",
        [TcSwitchboardElementType.DiamondCross] = "diamond-crossing",
        [TcSwitchboardElementType.VerticalSingleSlipSwitch] = "single-slip",
        [TcSwitchboardElementType.VerticalDoubleSlipLeft] = "double-slip",
        [TcSwitchboardElementType.VerticalDoubleSlipRight] = "double-slip",
        [TcSwitchboardElementType.DoubleSlipLeft] = "turnout-left",
        [TcSwitchboardElementType.DoubleSlipRight] = "turnout-right",

        // ---- Unknown ----
        [TcSwitchboardElementType.Unknown] = "unknown",

        // ---- Skipped (connection lines, templates) ----
        [TcSwitchboardElementType.BlockEntryIndicationHP1] = null,
        [TcSwitchboardElementType.BlockEntryIndicationHP0] = null,
        [TcSwitchboardElementType.BlockEntryIndicationHP2] = null,
        [TcSwitchboardElementType.BlockEntryIndicationHP1Busy] = null,
        [TcSwitchboardElementType.BlockEntryIndicationHP2Busy] = null,
        [TcSwitchboardElementType.StreetTripleStraight] = null,
        [TcSwitchboardElementType.StreetTripleLeft] = null,
        [TcSwitchboardElementType.StreetTripleRight] = null,
        [TcSwitchboardElementType.BridgePlaceholder] = null,
        [TcSwitchboardElementType.ConnectionStraight] = null,
        [TcSwitchboardElementType.ConnectionDiagonal] = null,
        [TcSwitchboardElementType.Template] = null,
    };

    /// <summary>
    /// Real accessory addresses from RLE records, keyed by panel name + grid position
    /// and, for single-panel layouts, by grid position alone.
    /// </summary>
    internal sealed class RleAddressOverlay
    {
        /// <summary>
        /// Set when the layout has at most one panel. Only then may a lookup fall back to
        /// coordinates alone.
        /// </summary>
        private readonly bool _layoutSinglePanel;
        /// <summary>
        /// Keys use the record's panel name as given and are compared with the default string
        /// equality, so case must match the base panel name exactly.
        /// </summary>
        private readonly Dictionary<(string Panel, int Col, int Row), List<Entry>> _byName = new();
        /// <summary>
        /// Every entry is also listed here by position, including entries whose panel name is
        /// empty.
        /// </summary>
        private readonly Dictionary<(int Col, int Row), List<Entry>> _byCoord = new();

        public bool HasAny { get; private set; }

        private RleAddressOverlay(bool layoutSinglePanel)
        {
            _layoutSinglePanel = layoutSinglePanel;
        }

        public static RleAddressOverlay Build(TrainControllerParseResult parseResult, int layoutPanelCount)
        {
            // The panel count passed in is the number of distinct panel indices in the lookup.
            var overlay = new RleAddressOverlay(layoutPanelCount <= 1);

            foreach (var turnout in parseResult.RleTurnoutConfigs)
            {
                // Toggle records match the Selector or Lever band, other turnouts only Selector,
                // and feedback records only Indication.
                var bands = string.Equals(turnout.TurnoutType, "Toggle", StringComparison.OrdinalIgnoreCase)
                    ? new[] { SwitchboardBand.Selector, SwitchboardBand.Lever }
                    : new[] { SwitchboardBand.Selector };
                overlay.Add(turnout.PanelName, turnout.GridCol, turnout.GridRow,
                    new Entry(turnout.DccAddress, turnout.IsWithoutConnection, bands));
            }

            foreach (var feedback in parseResult.RleFeedbackWirings)
            {
                overlay.Add(feedback.PanelName, feedback.GridCol, feedback.GridRow,
                    new Entry(feedback.FeedbackAddress, feedback.IsWithoutConnection, new[] { SwitchboardBand.Indication }));
            }

            return overlay;
        }

        /// <summary>
        /// Entries at the same key are kept in insertion order, with turnouts ahead of feedback.
        /// TryResolve returns the first entry whose bands match.
        /// </summary>
        private void Add(string panel, int col, int row, Entry entry)
        {
            HasAny = true;

            if (!string.IsNullOrEmpty(panel))
            {
                var nameKey = (panel, col, row);
                if (!_byName.TryGetValue(nameKey, out var named))
                    _byName[nameKey] = named = new List<Entry>();
                named.Add(entry);
            }

            var coordKey = (col, row);
            if (!_byCoord.TryGetValue(coordKey, out var byCoord))
                _byCoord[coordKey] = byCoord = new List<Entry>();
            byCoord.Add(entry);
        }

        /// <summary>
        /// The named lookup takes precedence. If a named key exists but none of its entries match
        /// the band, the coordinate index is not consulted, and the method returns false.
        /// </summary>
        public bool TryResolve(string basePanelName, int col, int row, SwitchboardBand band, out int? address, out bool withoutConnection)
        {
            address = null;
            withoutConnection = false;
            if (!HasAny)
                return false;

            List<Entry>? entries = null;
            if (!string.IsNullOrEmpty(basePanelName) && _byName.TryGetValue((basePanelName, col, row), out var named))
                entries = named;
            else if (_layoutSinglePanel && _byCoord.TryGetValue((col, row), out var byCoord))
                entries = byCoord;

            if (entries is null)
                return false;

            foreach (var entry in entries)
            {
                if (Array.IndexOf(entry.Bands, band) >= 0)
                {
                    address = entry.Address;
                    withoutConnection = entry.WithoutConnection;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Address may be null. WithoutConnection tells the caller to clear any address rather than
        /// set it.
        /// </summary>
        private readonly record struct Entry(int? Address, bool WithoutConnection, SwitchboardBand[] Bands);
    }
}
