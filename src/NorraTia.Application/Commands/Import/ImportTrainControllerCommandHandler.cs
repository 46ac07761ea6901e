/*
 * Imports a TrainController file for one organization. The parser turns the stream into roster
 * items, panel and connector data, boosters, variables and other configuration. The handler then
 * writes them as rolling stock plus a layout with its switchboard canvas, graph, power districts,
 * variables, macros and metadata entries. Parse failure, quota denial or a missing re-import
 * layout return early with Success false, and a preview request stops after parsing and returns
 * unsaved DTOs. All database writes run inside one ExecuteInTransactionAsync callback and are
 * saved in several steps, because later rows take ids or foreign keys from earlier ones. Any
 * exception escaping these steps is caught and turned into a failed result rather than rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.Import;

/// <summary>
/// The result object is built up across HandleAsync and returned on every path, including failures,
/// so callers read outcome and counts from it instead of catching exceptions.
/// </summary>
public class ImportTrainControllerCommandHandler : ICommandHandler<ImportTrainControllerCommand, ImportTrainControllerResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITrainControllerParserService _parserService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ICellCanvasBuilder _cellCanvasBuilder;
    private readonly IGraphDerivationService _graphDerivationService;
    private readonly ILogger<ImportTrainControllerCommandHandler> _logger;

    /// <summary>
    /// The constructor only stores the injected dependencies and does no validation.
    /// </summary>
    public ImportTrainControllerCommandHandler(
        IApplicationDbContext context,
        ITrainControllerParserService parserService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ICellCanvasBuilder cellCanvasBuilder,
        IGraphDerivationService graphDerivationService,
        ILogger<ImportTrainControllerCommandHandler> logger)
    {
        _context = context;
        _parserService = parserService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _cellCanvasBuilder = cellCanvasBuilder;
        _graphDerivationService = graphDerivationService;
        _logger = logger;
    }

    /// <summary>
    /// Success is set true in only two places: after a preview, or after the whole transactional
    /// import finishes. Every early exit and the outer catch set Success false and fill
    /// ErrorMessage.
    /// </summary>
    public async Task<ImportTrainControllerResult> HandleAsync(
        ImportTrainControllerCommand command,
        CancellationToken cancellationToken = default)
    {
        // WasPreviewOnly is set before any work, so it is reported even when parsing fails.
        var result = new ImportTrainControllerResult
        {
            WasPreviewOnly = command.PreviewOnly
        };

        try
        {
            _logger.LogInformation(
                "Starting TrainController import for organization {OrganizationId}, file: {FileName}, preview: {Preview}",
                command.OrganizationId, command.FileName, command.PreviewOnly);

            // 1. Parse the TrainController file
            var parseResult = await _parserService.ParseYrrgFileAsync(
                command.FileStream,
                command.FileName,
                cancellationToken);

            // A parse failure ends the import before quota, layout or database work, and neither
            // FileInfo nor parser warnings are copied onto the result.
            if (!parseResult.Success)
            {
                result.Success = false;
                result.ErrorMessage = parseResult.ErrorMessage;
                _logger.LogWarning("Failed to parse {FileName}: {Error}",
                    command.FileName, parseResult.ErrorMessage);
                return result;
            }

            // FileInfo is attached once parsing succeeds, so both preview and full imports report
            // it.
            result.FileInfo = parseResult.FileInfo;

            // Surface every parser-emitted warning both on the result and in the structured log.
            if (parseResult.Warnings.Count > 0)
            {
                // Parser warnings land on the result first, ahead of any duplicate-skip warnings
                // added later during the roster loop.
                result.Warnings.AddRange(parseResult.Warnings);
                _logger.LogWarning(
                    "TC parse of {FileName} produced {WarningCount} parser warning(s): {ParserWarnings}",
                    command.FileName,
                    parseResult.Warnings.Count,
                    string.Join(" | ", parseResult.Warnings));
            }

            _logger.LogInformation("Successfully parsed {Count} items from {FileName}",
                parseResult.TotalItemsFound, command.FileName);

            // If preview only, return the parsed items without importing
            if (command.PreviewOnly)
            {
                // Preview maps roster items only and writes nothing. MapToDto gets no id or
                // organization here, so each DTO carries a fresh random Guid and Guid.Empty as its
                // organization. Layout, graph, variable and metadata counts stay unset.
                result.ImportedItems = parseResult.RosterItems.Select(item => MapToDto(item)).ToList();
                result.SuccessCount = result.ImportedItems.Count;
                result.Success = true;
                return result;
            }

            // 2. Check subscription quota limits
            var quotaCheck = await _subscriptionEnforcement.CanAddInventoryItemAsync(
                command.OrganizationId, cancellationToken);

            // Quota is checked once, before any roster item is added, not once per item. A denial
            // sets QuotaExceeded, passes on the suggested tier, and uses a fallback message when
            // DenialReason is null.
            if (!quotaCheck.IsAllowed)
            {
                _logger.LogWarning(
                    "Inventory quota limit reached for organization {OrganizationId}: {DenialReason}",
                    command.OrganizationId, quotaCheck.DenialReason);

                result.Success = false;
                result.ErrorMessage = quotaCheck.DenialReason
                    ?? "You have reached your plan's inventory item limit";
                result.QuotaExceeded = true;
                result.SuggestedUpgradeTier = quotaCheck.SuggestedUpgradeTier;
                return result;
            }

            // If re-importing into an existing layout, make sure it exists before starting.
            if (command.TargetLayoutId.HasValue)
            {
                // A deleted layout, or one belonging to another organization, counts as not found.
                // This check ends the import before the transaction begins.
                var layoutExists = await _context.Layouts.AnyAsync(
                    l => l.Id == command.TargetLayoutId.Value
                      && l.OrganizationId == command.OrganizationId
                      && l.DeletedAt == null, cancellationToken);

                if (!layoutExists)
                {
                    result.Success = false;
                    result.ErrorMessage = "The layout selected for re-import was not found.";
                    _logger.LogWarning(
                        "Re-import target layout {LayoutId} not found for organization {OrganizationId}",
                        command.TargetLayoutId, command.OrganizationId);
                    return result;
                }
            }

            // 3. Import into database.
            await _context.ExecuteInTransactionAsync(async ct =>
            {
                // 3.1 Add roster items as rolling stock, skipping duplicates.
                foreach (var item in parseResult.RosterItems)
                {
                    // Each roster item has its own try/catch, so a failing item is counted in
                    // FailureCount and described in Errors while the loop goes on with the rest.
                    try
                    {
                        // An item is a duplicate when a non-deleted rolling stock of the same
                        // organization already has the same reporting mark and road number. A
                        // duplicate is skipped with a warning and counts as neither success nor
                        // failure.
                        var existing = await _context.RollingStocks.FirstOrDefaultAsync(
                            r => r.OrganizationId == command.OrganizationId
                              && r.ReportingMark == item.ReportingMark
                              && r.RoadNumber == item.RoadNumber
                              && r.DeletedAt == null, ct);

                        if (existing != null)
                        {
                            result.Warnings.Add($"Skipped duplicate: {item.ReportingMark} {item.RoadNumber} already exists");
                            continue;
                        }

                        // Road name falls back to FullName when the reporting mark is null or
                        // empty. MapToDto applies the same rule, so preview and import DTOs agree.
                        var roadName = string.IsNullOrEmpty(item.ReportingMark) ? item.FullName : item.ReportingMark;
                        // Scale defaults to HO, a blank or whitespace road number is stored as
                        // null, and every imported item gets RailroadEra.Modern.
                        var rollingStock = Domain.Entities.RollingStock.Create(
                            command.OrganizationId,
                            item.ReportingMark,
                            roadName,
                            item.RollingStockType,
                            item.ModelScale ?? "HO",
                            string.IsNullOrWhiteSpace(item.RoadNumber) ? null : item.RoadNumber,
                            RailroadEra.Modern,
                            null);

                        rollingStock.SetName(item.FullName);

                        // Notes are a header naming the file, then optional DCC, last-service,
                        // maintenance and function lines, then the metadata JSON on one line.
                        // Example: DCC address 3 and nothing else gives the header, a blank line,
                        // "DCC Address: 3", a blank line, then the metadata line.
                        var metadataJson = JsonSerializer.Serialize(item.Metadata, new JsonSerializerOptions { WriteIndented = false });
                        var notes = "Imported from TrainController file: " + command.FileName + "\n\n";
                        if (item.DccAddress.HasValue)
                            notes += $"DCC Address: {item.DccAddress}\n";
                        if (item.LastServiceDate.HasValue)
                            notes += $"Last Service: {item.LastServiceDate:yyyy-MM-dd}\n";
                        if (item.MaintenanceNotes.Any())
                            notes += "Maintenance: " + string.Join(", ", item.MaintenanceNotes) + "\n";
                        if (item.EngineFunctions.Any())
                            notes += "Functions: " + string.Join(", ", item.EngineFunctions) + "\n";
                        notes += "\nTrainController Metadata: " + metadataJson;

                        rollingStock.UpdateNotes(notes);
                        // Every imported item is set to Good condition with no condition note and
                        // marked as a parent item.
                        rollingStock.UpdateCondition(ItemCondition.Good, null);
                        rollingStock.MarkAsParent();

                        await _context.RollingStocks.AddAsync(rollingStock, ct);

                        result.ImportedItems.Add(MapToDto(item, rollingStock.Id, command.OrganizationId));
                        // SuccessCount counts only items actually added, so skipped duplicates and
                        // failed items leave it unchanged.
                        result.SuccessCount++;
                    }
                    catch (Exception ex)
                    {
                        result.FailureCount++;
                        result.Errors.Add($"Failed to import {item.ReportingMark} {item.RoadNumber}: {ex.Message}");
                        _logger.LogError(ex, "Error importing roster item {ReportingMark} {RoadNumber}",
                            item.ReportingMark, item.RoadNumber);
                    }
                }

                // 3.5 If re-importing into an existing layout, resolve it and clear its
                //     switchboard content up front (self-cleaning re-import — no manual delete needed).
                Layout layout;
                // On re-import the layout is loaded again inside the transaction. FirstAsync
                // throws if it no longer matches, and the outer catch reports that as a failed
                // import.
                if (command.TargetLayoutId.HasValue)
                {
                    layout = await _context.Layouts.FirstAsync(
                        l => l.Id == command.TargetLayoutId.Value
                          && l.OrganizationId == command.OrganizationId
                          && l.DeletedAt == null, ct);

                    // Prior content is soft-deleted before any new rows are built, so the layout
                    // ends up holding only this file's content. The last technology flag is true
                    // only when the parser found signal configs.
                    await SoftDeleteLayoutContentAsync(layout.Id, command.OrganizationId, ct);
                    layout.UpdateOperationsTechnology(true, false, false, false, parseResult.SignalConfigs.Count > 0);
                    result.UpdatedExistingLayout = true;
                    _logger.LogInformation(
                        "Re-importing into existing layout {LayoutId}; prior switchboard/graph content cleared",
                        layout.Id);
                }
                else
                {
                    // 3.6 First-time import — stand up a fresh layout to enclose the reconstructed switchboard.
                    var layoutName = Path.GetFileNameWithoutExtension(command.FileName);
                    // A new layout is named after the file name without its extension (for example
                    // "Club.yrrg" becomes "Club"). It starts as a Draft in HO scale, enabled for
                    // operations, with the same technology flags a re-import sets.
                    layout = Layout.Create(
                        organizationId: command.OrganizationId,
                        name: layoutName,
                        scale: "HO",
                        status: LayoutStatus.Draft,
                        description: $"Imported from TrainController file: {command.FileName}");

                    layout.ConfigureForOperations(supportsOperations: true);
                    layout.UpdateOperationsTechnology(true, false, false, false, parseResult.SignalConfigs.Count > 0);
                    await _context.Layouts.AddAsync(layout, ct);
                }
                // This save writes the roster items and either the new layout or the re-import's
                // soft-delete stamps. It runs before any panel referencing layout.Id is added.
                await _context.SaveChangesAsync(ct);

                // 3.8 Reconstruct the switchboard nodal canvas from the parsed panel/connector data.
                var cellCanvasResult = _cellCanvasBuilder.Build(parseResult, layout.Id, command.OrganizationId);

                // Persist in dependency order: panels first (cells FK them), then cells, then
                // the connector graph + power districts derived from those cells.
                foreach (var panel in cellCanvasResult.Panels)
                {
                    await _context.SwitchboardPanels.AddAsync(panel, ct);
                }
                // Panels are saved before cells because cells reference them by PanelId.
                await _context.SaveChangesAsync(ct);

                foreach (var cell in cellCanvasResult.Cells)
                {
                    await _context.SwitchboardCells.AddAsync(cell, ct);
                }
                // Cells are saved before graph derivation, which receives the same in-memory panel
                // and cell objects rather than reloading them.
                await _context.SaveChangesAsync(ct);

                // 3.9 Derive the layout graph and power districts from the freshly persisted cell canvas.
                var graphResult = _graphDerivationService.DeriveGraph(
                    cellCanvasResult.Panels,
                    cellCanvasResult.Cells,
                    layout.Id,
                    command.OrganizationId);

                // The derived collections are copied into mutable lists and dictionaries so
                // AppendConnectorGraph can add connector nodes, edges, cell mappings and warnings
                // to them.
                var graphNodes = graphResult.Nodes.ToList();
                var graphEdges = graphResult.Edges.ToList();
                var derivedDistricts = graphResult.PowerDistricts.ToList();
                var derivedDistrictEdges = graphResult.PowerDistrictEdges.ToList();
                var cellToNodeMap = graphResult.CellToNodeMap.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                var cellToEdgeMap = graphResult.CellToEdgeMap.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                var graphWarnings = graphResult.Warnings.ToList();

                // Materialize connector pairs as graph nodes with a connecting edge.
                AppendConnectorGraph(
                    parseResult,
                    cellCanvasResult.Panels,
                    cellCanvasResult.Cells,
                    layout.Id,
                    command.OrganizationId,
                    graphNodes,
                    graphEdges,
                    cellToNodeMap,
                    graphWarnings);

                // Persist nodes first, then edges (FK depends on node insert order).
                foreach (var node in graphNodes)
                {
                    await _context.LayoutGraphNodes.AddAsync(node, ct);
                }
                // Nodes, including the connector nodes just appended, are saved before edges so
                // edge source and target ids point at existing rows.
                await _context.SaveChangesAsync(ct);

                foreach (var edge in graphEdges)
                {
                    await _context.LayoutGraphEdges.AddAsync(edge, ct);
                }

                // Persist the derived power districts plus one district per parsed booster.
                var districts = derivedDistricts;
                // districts is the same list object as derivedDistricts. Booster districts are
                // therefore appended after the derived ones, and PowerDistrictCount covers both.
                foreach (var booster in parseResult.BoosterConfigs)
                {
                    // Each booster becomes one district: a blank name becomes "Booster", and the
                    // device type string goes through MapPowerDistrictDeviceType.
                    var district = PowerDistrict.Create(
                        layoutId: layout.Id,
                        organizationId: command.OrganizationId,
                        name: string.IsNullOrWhiteSpace(booster.Name) ? "Booster" : booster.Name,
                        deviceType: MapPowerDistrictDeviceType(booster.DeviceType));

                    if (booster.DccAddress.HasValue)
                        district.SetHardwareAddress(booster.DccAddress.Value);

                    // SetConfig is called only when the booster has at least one auxiliary
                    // setting; otherwise the helper returns null and the call is skipped.
                    var configJson = BuildPowerDistrictConfigJson(booster);
                    if (configJson != null)
                        district.SetConfig(configJson);

                    districts.Add(district);
                }

                result.PowerDistrictCount = districts.Count;

                foreach (var district in districts)
                {
                    await _context.PowerDistricts.AddAsync(district, ct);
                }

                // Persist the derived cross-district edges.
                foreach (var edge in derivedDistrictEdges)
                {
                    await _context.PowerDistrictEdges.AddAsync(edge, ct);
                }

                // Stamp graph node and edge ids onto cell rows so the canvas can paint node-type icons.
                foreach (var cell in cellCanvasResult.Cells)
                {
                    // Cells were saved earlier and stay tracked, so graph ids set here are written
                    // by the next SaveChangesAsync. A cell with no map entry, or a null id, is
                    // left unchanged.
                    if (cellToNodeMap.TryGetValue(cell.Id, out var nodeId) && nodeId.HasValue)
                        cell.SetGraphNodeId(nodeId.Value);

                    if (cellToEdgeMap.TryGetValue(cell.Id, out var edgeId) && edgeId.HasValue)
                        cell.SetGraphEdgeId(edgeId.Value);
                }

                // Stamp provenance so the layout can be re-derived later; done on re-import too.
                layout.StampGraphDerivation();

                // This save writes graph edges, power districts, district edges, the cell graph
                // ids and the derivation stamp together.
                await _context.SaveChangesAsync(ct);

                result.LayoutId = layout.Id;
                result.GraphNodeCount = graphNodes.Count;
                result.GraphEdgeCount = graphEdges.Count;
                // GraphWarnings holds both derivation warnings and the skipped-connector warnings
                // added by AppendConnectorGraph.
                result.GraphWarnings = graphWarnings;

                _logger.LogInformation(
                    "Graph builder produced {NodeCount} nodes, {EdgeCount} edges, {Warnings} warnings for layout {LayoutId}",
                    graphNodes.Count, graphEdges.Count, graphWarnings.Count, layout.Id);

                // 3.7 Persist variables and macros
                var variableCount = 0;
                // Variables and macros come from the same parsed list, split by IsMacro. A missing
                // name becomes "Unnamed" and a missing default value becomes an empty string.
                foreach (var varConfig in parseResult.Variables.Where(v => !v.IsMacro))
                {
                    var variable = OperationsVariable.Create(
                        command.OrganizationId,
                        layout.Id,
                        varConfig.Name ?? "Unnamed",
                        MapVariableType(varConfig.VariableType),
                        varConfig.DefaultValue ?? string.Empty,
                        varConfig.GroupName);

                    await _context.OperationsVariables.AddAsync(variable, ct);
                    variableCount++;
                }
                result.VariableCount = variableCount;

                var macroCount = 0;
                // A macro without steps gets an empty JSON array. A trigger is set only when
                // TriggerType is non-empty, and the condition tree is passed as parsed.
                foreach (var macroConfig in parseResult.Variables.Where(v => v.IsMacro))
                {
                    var macro = OperationsMacro.Create(
                        layout.Id,
                        command.OrganizationId,
                        macroConfig.Name ?? "Unnamed Macro",
                        macroConfig.MacroStepsJson ?? "[]",
                        null);

                    if (!string.IsNullOrEmpty(macroConfig.TriggerType))
                    {
                        macro.SetTrigger(macroConfig.TriggerType, macroConfig.ConditionTreeJson);
                    }

                    await _context.OperationsMacros.AddAsync(macro, ct);
                    macroCount++;
                }
                result.MacroCount = macroCount;

                _logger.LogInformation(
                    "Stored {VariableCount} variables and {MacroCount} macros for layout {LayoutId}",
                    variableCount, macroCount, layout.Id);

                // 3.9 Store schedules, consists, cargo, and route paths as layout metadata
                if (parseResult.Schedules.Count > 0)
                {
                    // Each collection is stored under its own metadata key only when non-empty,
                    // and its count is copied onto the result.
                    layout.SetMetadataEntry("tc_schedules", parseResult.Schedules);
                    result.ScheduleCount = parseResult.Schedules.Count;
                    _logger.LogInformation("Stored {ScheduleCount} schedules as metadata for layout {LayoutId}",
                        parseResult.Schedules.Count, layout.Id);
                }

                if (parseResult.Consists.Count > 0)
                {
                    layout.SetMetadataEntry("tc_consists", parseResult.Consists);
                    result.ConsistCount = parseResult.Consists.Count;
                    _logger.LogInformation("Stored {ConsistCount} consists as metadata for layout {LayoutId}",
                        parseResult.Consists.Count, layout.Id);
                }

                if (parseResult.CargoConfigs.Count > 0)
                {
                    layout.SetMetadataEntry("tc_cargo_configs", parseResult.CargoConfigs);
                    result.CargoConfigCount = parseResult.CargoConfigs.Count;
                    _logger.LogInformation("Stored {CargoCount} cargo configs as metadata for layout {LayoutId}",
                        parseResult.CargoConfigs.Count, layout.Id);
                }

                if (parseResult.RoutePaths.Count > 0)
                {
                    layout.SetMetadataEntry("tc_route_paths", parseResult.RoutePaths);
                    result.RoutePathCount = parseResult.RoutePaths.Count;
                    _logger.LogInformation("Stored {RouteCount} route paths as metadata for layout {LayoutId}",
                        parseResult.RoutePaths.Count, layout.Id);
                }

                // The final save writes the variables, macros and layout metadata entries.
                await _context.SaveChangesAsync(ct);
            }, cancellationToken);

            // Reaching here means the transaction callback returned without throwing. Item-level
            // failures counted in FailureCount still leave Success true.
            result.Success = true;
            _logger.LogInformation(
                "Successfully imported {SuccessCount} items, {FailureCount} failures, {WarningCount} warnings, {GraphNodes} graph nodes, {Variables} variables, {Macros} macros, {Schedules} schedules, {Consists} consists, {Cargo} cargo configs, {Routes} route paths",
                result.SuccessCount, result.FailureCount, result.Warnings.Count, result.GraphNodeCount,
                result.VariableCount, result.MacroCount,
                result.ScheduleCount, result.ConsistCount, result.CargoConfigCount, result.RoutePathCount);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception from parsing, quota, layout lookup or the transaction lands here. The
            // message wraps the exception text, and the full exception goes to the log.
            result.Success = false;
            result.ErrorMessage = $"Error importing TrainController file: {ex.Message}";
            _logger.LogError(ex, "Error importing TrainController file {FileName}", command.FileName);
            return result;
        }
    }

    /// <summary>
    /// Soft-deletes every child content entity for a layout so it can be wholesale re-imported:
    /// switchboard panels + their cells, power districts + their edges, graph nodes + graph edges,
    /// operations variables, and operations macros. The <see cref="Layout"/> row itself is kept.
    /// </summary>
    private async Task SoftDeleteLayoutContentAsync(Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // One timestamp is shared by every row cleared in this call, so all content removed by one
        // re-import has the same DeletedAt.
        var now = DateTime.UtcNow;

        // Switchboard: panels + cells.
        var panels = await _context.SwitchboardPanels
            .Where(p => p.LayoutId == layoutId && p.OrganizationId == organizationId && p.DeletedAt == null)
            .ToListAsync(ct);
        var panelIds = panels.Select(p => p.Id).ToList();

        // Cells are found through the ids of the panels loaded above rather than by layout id.
        var cells = await _context.SwitchboardCells
            .Where(c => panelIds.Contains(c.PanelId) && c.OrganizationId == organizationId && c.DeletedAt == null)
            .ToListAsync(ct);

        // Power districts + their edges.
        var districts = await _context.PowerDistricts
            .Where(d => d.LayoutId == layoutId && d.OrganizationId == organizationId && d.DeletedAt == null)
            .ToListAsync(ct);
        var districtIds = districts.Select(d => d.Id).ToList();

        // District edges are found through the district ids loaded above.
        var districtEdges = await _context.PowerDistrictEdges
            .Where(e => districtIds.Contains(e.PowerDistrictId) && e.DeletedAt == null)
            .ToListAsync(ct);

        // Layout graph: nodes + inter-node edges.
        var nodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == layoutId && n.OrganizationId == organizationId && n.DeletedAt == null)
            .ToListAsync(ct);

        var edges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == layoutId && e.OrganizationId == organizationId && e.DeletedAt == null)
            .ToListAsync(ct);

        // Controller variables and macros.
        var variables = await _context.OperationsVariables
            .Where(v => v.LayoutId == layoutId && v.OrganizationId == organizationId && v.DeletedAt == null)
            .ToListAsync(ct);

        var macros = await _context.OperationsMacros
            .Where(m => m.LayoutId == layoutId && m.OrganizationId == organizationId && m.DeletedAt == null)
            .ToListAsync(ct);

        // All queries finish before any stamp is set. The changes are only tracked here and are
        // written by the caller's next SaveChangesAsync.
        foreach (var cell in cells) cell.DeletedAt = now;
        foreach (var panel in panels) panel.DeletedAt = now;
        foreach (var edge in districtEdges) edge.DeletedAt = now;
        foreach (var district in districts) district.DeletedAt = now;
        foreach (var edge in edges) edge.DeletedAt = now;
        foreach (var node in nodes) node.DeletedAt = now;
        foreach (var variable in variables) variable.DeletedAt = now;
        foreach (var macro in macros) macro.DeletedAt = now;

        _logger.LogInformation(
            "Cleared prior content for layout {LayoutId}: {Cells} cells, {Panels} panels, {Nodes} nodes, {Edges} edges, {Districts} power districts, {Vars} variables, {Macros} macros",
            layoutId, cells.Count, panels.Count, nodes.Count, edges.Count, districts.Count, variables.Count, macros.Count);
    }

    /// <summary>
    /// Maps a TrainController booster device type onto our
    /// <see cref="PowerDistrictDeviceType"/> enum; unknown types fall back to AVLB loop.
    /// </summary>
    private static PowerDistrictDeviceType MapPowerDistrictDeviceType(string? deviceType) =>
        deviceType?.Replace(" ", "").ToUpperInvariant() switch
        {
            "CIRCUITBREAKER" => PowerDistrictDeviceType.CircuitBreaker,
            "AUTOREVERSER" => PowerDistrictDeviceType.AutoReverser,
            "POWERSUPPLY" => PowerDistrictDeviceType.PowerSupply,
            _ => PowerDistrictDeviceType.AvlbLoop
        };

    /// <summary>
    /// Bundles auxiliary booster settings (trip current/time, auto-reset, retry counts,
    /// device identity, track segment assignments) into a single JSON blob for the
    /// power district config. Returns null when there is nothing to store.
    /// </summary>
    private static string? BuildPowerDistrictConfigJson(TrainControllerBoosterConfig booster)
    {
        // Only present values go in: null numbers, blank strings, an empty segment list and
        // AutoReset false are left out. A booster with TripCurrentAmps 2.5 and nothing else yields
        // {"tripCurrentAmps":2.5}.
        var bag = new Dictionary<string, object?>();
        if (booster.TripCurrentAmps.HasValue) bag["tripCurrentAmps"] = booster.TripCurrentAmps.Value;
        if (booster.TripTimeMs.HasValue) bag["tripTimeMs"] = booster.TripTimeMs.Value;
        if (booster.AutoReset) bag["autoReset"] = true;
        if (booster.AutoRetryCount.HasValue) bag["autoRetryCount"] = booster.AutoRetryCount.Value;
        if (!string.IsNullOrWhiteSpace(booster.TrainControllerUniqueId)) bag["trainControllerUniqueId"] = booster.TrainControllerUniqueId;
        if (!string.IsNullOrWhiteSpace(booster.Make)) bag["make"] = booster.Make;
        if (!string.IsNullOrWhiteSpace(booster.Model)) bag["model"] = booster.Model;
        if (booster.TrackSegmentIds.Count > 0) bag["trackSegmentIds"] = booster.TrackSegmentIds;

        // An empty bag returns null, so the caller skips SetConfig instead of storing an empty
        // object.
        return bag.Count > 0
            ? JsonSerializer.Serialize(bag, new JsonSerializerOptions { WriteIndented = false })
            : null;
    }

    /// <summary>
    /// Materializes the layout graph for parsed connector pairs. Each connector end lives at a
    /// (panel, col, row); we emit one LayoutGraphNode (GraphNodeType.Connector) per end and a
    /// bidirectional edge between the two ends.
    /// </summary>
    private static void AppendConnectorGraph(
        TrainControllerParseResult parseResult,
        IReadOnlyList<SwitchboardPanel> panels,
        IReadOnlyList<SwitchboardCell> cells,
        Guid layoutId,
        Guid organizationId,
        List<LayoutGraphNode> nodes,
        List<LayoutGraphEdge> edges,
        Dictionary<Guid, Guid?> cellToNodeMap,
        List<string> warnings)
    {
        // With no connector pairs or no panels there is nothing to resolve, and the passed lists
        // and map are left as they were.
        if (parseResult.ConnectorPairs.Count == 0 || panels.Count == 0)
        {
            return;
        }

        // Panel Index values must be unique, since ToDictionary throws on a duplicate key.
        // panelByIndex is used only to check that a pair's panels exist.
        var panelIndexById = panels.ToDictionary(panel => panel.Id, panel => panel.Index);
        var panelByIndex = panels.ToDictionary(panel => panel.Index);
        // Connector-band cells are keyed by (panel index, col, row), the same key
        // GetOrCreateConnectorNode builds, so a pair end can find its cell. Two connector cells at
        // one position would make ToDictionary throw.
        var connectorCells = cells
            .Where(cell => cell.Band == SwitchboardBand.Connectors && panelIndexById.ContainsKey(cell.PanelId))
            .ToDictionary(cell => (panelIndexById[cell.PanelId], cell.Col, cell.Row));
        // connectorNodes lets ends that share a position reuse one node across pairs. emittedPairs
        // holds node-id pairs in sorted order so the same link is not added twice.
        var connectorNodes = new Dictionary<(int PanelIndex, int Col, int Row), LayoutGraphNode>();
        var emittedPairs = new HashSet<(Guid, Guid)>();

        foreach (var pair in parseResult.ConnectorPairs)
        {
            // A pair naming a panel index missing from the canvas is skipped with a warning before
            // any node is created for it.
            if (!panelByIndex.ContainsKey(pair.FromSwitchboardIndex) || !panelByIndex.ContainsKey(pair.ToSwitchboardIndex))
            {
                warnings.Add($"Skipped connector '{pair.ConnectorName}': referenced panel not present in canvas");
                continue;
            }

            var fromNode = GetOrCreateConnectorNode(
                pair.FromSwitchboardIndex, pair.FromGridCol, pair.FromGridRow,
                pair.ConnectorName, "From", layoutId, organizationId,
                connectorCells, connectorNodes, nodes, cellToNodeMap);

            var toNode = GetOrCreateConnectorNode(
                pair.ToSwitchboardIndex, pair.ToGridCol, pair.ToGridRow,
                pair.ConnectorName, "To", layoutId, organizationId,
                connectorCells, connectorNodes, nodes, cellToNodeMap);

            // Both ends at the same position resolve to the same node, so no self-loop edge is
            // added.
            if (fromNode.Id == toNode.Id)
            {
                continue;
            }

            // Ordering the two ids makes A-B and B-A one key. If one pair links A to B and a later
            // pair links B to A, the later one is skipped.
            var canonicalPair = fromNode.Id.CompareTo(toNode.Id) < 0
                ? (fromNode.Id, toNode.Id)
                : (toNode.Id, fromNode.Id);
            if (!emittedPairs.Add(canonicalPair))
            {
                continue;
            }

            // Connector edges are straight main-track links.
            var edge = LayoutGraphEdge.Create(
                layoutId: layoutId,
                organizationId: organizationId,
                sourceNodeId: fromNode.Id,
                targetNodeId: toNode.Id,
                geometryType: "Straight",
                trackClass: "Main",
                lengthMm: null,
                maxSpeedMph: null);
            // A single bidirectional edge stands for travel both ways, which is why the reversed
            // pair is not emitted.
            edge.SetBidirectional(true);
            edges.Add(edge);
        }
    }

    /// <summary>
    /// Returns the node already created for a (panel index, col, row) position, or creates one,
    /// records it in connectorNodes and the shared node list, and maps any connector cell at that
    /// position to it. Names use the connector name when present: "North" with suffix "From" gives
    /// Connector_North_From, while a blank name at panel 1, col 4, row 7 gives
    /// Connector_1_4_7_From. A reused node keeps the name from the pair that first created it.
    /// </summary>
    private static LayoutGraphNode GetOrCreateConnectorNode(
        int panelIndex, int col, int row,
        string? connectorName, string suffix,
        Guid layoutId, Guid organizationId,
        IReadOnlyDictionary<(int PanelIndex, int Col, int Row), SwitchboardCell> connectorCells,
        IDictionary<(int PanelIndex, int Col, int Row), LayoutGraphNode> connectorNodes,
        ICollection<LayoutGraphNode> nodes,
        IDictionary<Guid, Guid?> cellToNodeMap)
    {
        var key = (panelIndex, col, row);
        if (connectorNodes.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var nodeName = string.IsNullOrWhiteSpace(connectorName)
            ? $"Connector_{panelIndex}_{col}_{row}_{suffix}"
            : $"Connector_{connectorName}_{suffix}";

        var node = LayoutGraphNode.Create(
            layoutId: layoutId,
            organizationId: organizationId,
            name: nodeName,
            nodeType: GraphNodeType.Connector,
            gridX: col,
            gridY: row);

        connectorNodes[key] = node;
        nodes.Add(node);

        if (connectorCells.TryGetValue(key, out var cell))
        {
            // The indexer assignment replaces any node id that graph derivation gave the same
            // cell, so the cell is stamped with the connector node.
            cellToNodeMap[cell.Id] = node.Id;
        }

        return node;
    }

    /// <summary>
    /// Builds the roster DTO for both paths. During import the id and organization come from the
    /// new entity and the command; in preview they fall back to a random Guid and Guid.Empty. Scale
    /// and road name use the same defaults as the entity creation, and HasDcc follows whether a DCC
    /// address was parsed.
    /// </summary>
    private RollingStockDto MapToDto(TrainControllerRosterItem item, Guid? id = null, Guid? organizationId = null)
    {
        return new RollingStockDto
        {
            Id = id ?? Guid.NewGuid(),
            OrganizationId = organizationId ?? Guid.Empty,
            Name = item.FullName,
            ReportingMark = item.ReportingMark,
            RoadNumber = item.RoadNumber,
            RoadName = string.IsNullOrEmpty(item.ReportingMark) ? item.FullName : item.ReportingMark,
            Type = item.RollingStockType,
            IdentificationSystem = IdentificationSystem.TrainController,
            Scale = item.ModelScale ?? "HO",
            DccAddress = item.DccAddress?.ToString(),
            HasDcc = item.DccAddress.HasValue,
            Condition = ItemCondition.Good
        };
    }

    /// <summary>
    /// Maps TrainController variable types to Railroad Operations variable types
    /// </summary>
    private static VariableType MapVariableType(string? variableType) => variableType?.ToUpperInvariant() switch
    {
        "NUMBER" => VariableType.Number,
        "TEXT" => VariableType.Text,
        "TIME" => VariableType.Time,
        "OBJECT" => VariableType.Object,
        _ => VariableType.Text
    };
}
