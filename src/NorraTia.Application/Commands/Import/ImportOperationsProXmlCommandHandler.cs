/*
 * Imports a parsed railroad-operations dataset into a layout. HandleAsync checks the organization,
 * parses the uploaded files, and then either returns counts and mapping warnings for a preview or,
 * after a quota check and an optional target-layout check, writes everything inside one
 * transaction. Inside the transaction it creates or clears the layout, adds locations with their
 * tracks, adds cars and engines, classifies car types into load definitions, and adds routes, spur
 * schedules and trains that point back at those records. The order matters because each later
 * stage looks up entities that earlier stages put into in-memory maps keyed by source id or car
 * type. Counts, warnings and errors all build up on one result object that is passed down through
 * every helper.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.OperationsPro;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.Import;

using RollingStock = NorraTia.Domain.Entities.RollingStock;

/// <summary>
/// Handler for <see cref="ImportOperationsProXmlCommand"/>: parses the JMRI OperationsPro
/// files and imports locations, tracks, cars, engines, routes, schedules and trains into a <see cref="Layout"/>.
/// </summary>
public class ImportOperationsProXmlCommandHandler
    : ICommandHandler<ImportOperationsProXmlCommand, ImportOperationsProXmlResult>
{
    /// <summary>Millimetres per foot, used to normalize <c>maxTrainLength</c>.</summary>
    private const decimal MmPerFoot = 304.8m;

    private readonly IApplicationDbContext _context;
    private readonly IOperationsProXmlParserService _parserService;
    /// <summary>
    /// Consulted once, before any write, for the whole dataset. A denial stops the entire import,
    /// and a preview never calls it.
    /// </summary>
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    /// <summary>
    /// Called once per run with the distinct trimmed car types. For each type it returns a mapping
    /// with a source tier, an optional commodity code and a note. Both the preview path and the
    /// full import use it.
    /// </summary>
    private readonly NorraTia.Application.Services.RailCommand.Commodities.ICarTypeCommodityMapper _carTypeMapper;
    private readonly ILogger<ImportOperationsProXmlCommandHandler> _logger;
    private bool _warnedNonFeetLengthUnit;

    public ImportOperationsProXmlCommandHandler(
        IApplicationDbContext context,
        IOperationsProXmlParserService parserService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        NorraTia.Application.Services.RailCommand.Commodities.ICarTypeCommodityMapper carTypeMapper,
        ILogger<ImportOperationsProXmlCommandHandler> logger)
    {
        _context = context;
        _parserService = parserService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _carTypeMapper = carTypeMapper;
        _logger = logger;
    }

    /// <summary>
    /// Returns a result on every path instead of throwing. Validation and parse failures return
    /// early, and any exception from the write stages is caught at the bottom and turned into
    /// Success false with the exception message. WasPreviewOnly is set first, so even early
    /// failures report which mode was asked for.
    /// </summary>
    public async Task<ImportOperationsProXmlResult> HandleAsync(
        ImportOperationsProXmlCommand command,
        CancellationToken cancellationToken = default)
    {
        var result = new ImportOperationsProXmlResult { WasPreviewOnly = command.PreviewOnly };

        // Guid.Empty is the only organization check made here. It comes before parsing, so no file
        // work is done for a request that has no organization scope.
        if (command.OrganizationId == Guid.Empty)
        {
            result.Success = false;
            result.ErrorMessage = "OrganizationId is required.";
            return result;
        }

        try
        {
            _logger.LogInformation(
                "Starting OperationsPro import for organization {OrganizationId}, preview: {Preview}",
                command.OrganizationId, command.PreviewOnly);

            // Parser warnings are copied into the result even when parsing fails, so they reach
            // the caller alongside the error message. ParsedData is exposed too, so a preview can
            // show exactly what was read.
            var data = await _parserService.ParseAsync(command.Files, cancellationToken);
            result.ParsedData = data;
            result.Warnings.AddRange(data.Warnings);

            // A failed parse that has no message of its own falls back to a generic one. Nothing
            // is written in that case.
            if (!data.Success)
            {
                result.Success = false;
                result.ErrorMessage = data.ErrorMessage ?? "Failed to parse OperationsPro files.";
                _logger.LogWarning("OperationsPro parse failed: {Error}", result.ErrorMessage);
                return result;
            }

            // --- Routes / Trains / Schedules ----------------------------------
            // The parsed counts are surfaced so a preview shows what the dataset
            // declares and the persisted counts can be cross-checked against it.
            result.RoutesParsedNotPersisted = data.Routes.Count;
            // These parsed counts are set before the preview branch, so both modes report them.
            // The full run later fills separate persisted counts (RouteCount, TrainCount,
            // SpurScheduleCount), which can be lower when individual items fail.
            result.TrainsParsedNotPersisted = data.Trains.Count;
            result.SchedulesParsedNotPersisted = data.Schedules.Count;

            // Preview counts come straight from the parsed data, so they show what would be
            // attempted, not what would succeed. Cars that the full import would skip as
            // duplicates are still counted here.
            if (command.PreviewOnly)
            {
                // Preview persists nothing, so a re-import preserves the existing layout.
                result.LocationCount = data.Locations.Count;
                // The track count sums every location's track list. For example, two locations
                // with 3 and 4 tracks give 7.
                result.TrackCount = data.Locations.Sum(l => l.Tracks.Count);
                result.CarCount = data.Cars.Count;
                result.EngineCount = data.Engines.Count;
                AddUnplacedLocationWarnings(data, result);
                // In preview, the mapper is called without reading FreightType rows or creating
                // car-load definitions (see PreviewCarTypeMappingAsync).
                await PreviewCarTypeMappingAsync(data, command.OrganizationId, result, cancellationToken);
                result.Success = true;
                _logger.LogInformation(
                    "OperationsPro preview: {Locations} locations, {Tracks} tracks, {Cars} cars, {Engines} engines",
                    result.LocationCount, result.TrackCount, result.CarCount, result.EngineCount);
                return result;
            }

            // Inventory quota gate: block the WHOLE import up front rather than
            // truncating partway through, because a partial import is unrecoverable.
            var itemQuota = await _subscriptionEnforcement
                .CanAddInventoryItemAsync(command.OrganizationId, cancellationToken);
            // One allowance check covers the whole dataset, not one check per car or engine. The
            // quota fields on the result let the caller show the denial reason and a suggested
            // tier; a missing reason falls back to a fixed message.
            if (!itemQuota.IsAllowed)
            {
                result.Success = false;
                result.ErrorMessage = itemQuota.DenialReason ?? "You have reached your plan's inventory item limit";
                result.QuotaExceeded = true;
                result.SuggestedUpgradeTier = itemQuota.SuggestedUpgradeTier;
                _logger.LogWarning(
                    "Inventory quota reached for organization {OrganizationId}: {Reason}",
                    command.OrganizationId, itemQuota.DenialReason);
                return result;
            }

            // The target layout must belong to the requesting organization and must not be
            // soft-deleted. Checking here, outside the transaction, lets a missing target return a
            // specific message instead of generic exception text.
            if (command.TargetLayoutId.HasValue)
            {
                var exists = await _context.Layouts.AnyAsync(
                    l => l.Id == command.TargetLayoutId.Value
                      && l.OrganizationId == command.OrganizationId
                      && l.DeletedAt == null, cancellationToken);
                if (!exists)
                {
                    result.Success = false;
                    result.ErrorMessage = "The layout selected for re-import was not found.";
                    _logger.LogWarning(
                        "Re-import target layout {LayoutId} not found for organization {OrganizationId}",
                        command.TargetLayoutId, command.OrganizationId);
                    return result;
                }
            }

            // Everything below is all-or-nothing: if any persist call throws
            // (e.g. the SaveChanges at the end fails), nothing partial is left behind.
            await _context.ExecuteInTransactionAsync(async ct =>
            {
                Domain.Entities.Layout layout;
                if (command.TargetLayoutId.HasValue)
                {
                    // The layout is read again inside the transaction with the same filter as the
                    // existence check. If it disappeared in between, FirstAsync throws and the
                    // outer catch reports a failed import.
                    layout = await _context.Layouts
                        .FirstAsync(l => l.Id == command.TargetLayoutId.Value
                                      && l.OrganizationId == command.OrganizationId
                                      && l.DeletedAt == null, ct);

                    // Only locations and tracks are cleared here. Car-load definitions, routes,
                    // schedules and trains are cleared later by their own stages, and rolling
                    // stock is never cleared by this handler.
                    await SoftDeleteLayoutLocationsAsync(layout.Id, command.OrganizationId, ct);
                    result.UpdatedExistingLayout = true;
                    _logger.LogInformation(
                        "Re-importing OperationsPro into existing layout {LayoutId}; prior locations/tracks cleared",
                        layout.Id);
                }
                else
                {
                    // A blank or whitespace dataset name falls back to a fixed default name.
                    var name = string.IsNullOrWhiteSpace(command.DatasetName)
                        ? "OperationsPro Import"
                        : command.DatasetName!;
                    // The era is computed once and used twice: as the layout's era, and as the
                    // last argument, which is true only when the modeled year did not produce an
                    // era.
                    var era = MapYearToEra(data.Settings.YearModeled);
                    layout = Domain.Entities.Layout.Create(
                        command.OrganizationId,
                        name,
                        MapScale(data.Settings.ScaleCode),
                        LayoutStatus.Operational,
                        "Imported from JMRI OperationsPro dataset",
                        era,
                        era == null);
                    // Only a newly created layout is configured for operations here. A re-imported
                    // layout keeps its existing configuration.
                    layout.ConfigureForOperations(supportsOperations: true);
                    await _context.Layouts.AddAsync(layout, ct);
                }

                // Persist the layout row before attaching locations so the FK target exists.
                await _context.SaveChangesAsync(ct);

                // Keys are source location ids, compared without regard to case. A later location
                // with the same id replaces the earlier entry. Locations with a blank id are still
                // imported, but no route stop can reach them.
                var locationByOpsId = new Dictionary<string, OperationsLocation>(StringComparer.OrdinalIgnoreCase);
                foreach (var loc in data.Locations)
                {
                    try
                    {
                        // The location type is inferred from its tracks' types. The same value
                        // also sets the interchange flag a few lines below.
                        var locationType = InferLocationType(loc);
                        var opsLocation = OperationsLocation.Create(
                            command.OrganizationId,
                            layout.Id,
                            loc.Name,
                            locationType);
                        // Capacity is the track count plus the sum of known track lengths, with a
                        // missing length counted as 0. For example, lengths 120, null and 80 give
                        // a total of 200.
                        opsLocation.UpdateCapacity(
                            loc.Tracks.Count,
                            loc.Tracks.Sum(t => t.Length ?? 0));
                        opsLocation.SetInterchange(locationType == OperationsLocationType.Interchange, interchangeRailroad: null);
                        // The name and type are repeated so that the full source metadata,
                        // including every track's raw attributes, can be stored as JSON notes.
                        opsLocation.UpdateDetails(
                            loc.Name, locationType, division: null, subdivisionId: null, milePost: null, operatingHours: null, notes: BuildLocationNotes(loc));

                        await _context.OperationsLocations.AddAsync(opsLocation, ct);
                        result.LocationCount++;

                        if (!string.IsNullOrWhiteSpace(loc.Id))
                        {
                            locationByOpsId[loc.Id] = opsLocation;
                        }

                        // Tracks are numbered 0, 1, 2 … in parsed order within each location, and
                        // the counter restarts at 0 for the next location.
                        var sortOrder = 0;
                        foreach (var track in loc.Tracks)
                        {
                            // A blank source track type is stored as "Unknown". The capacity comes
                            // from EstimateCarCapacity applied to the source length.
                            var opsTrack = OperationsTrack.Create(
                                opsLocation.Id,
                                track.Name,
                                string.IsNullOrWhiteSpace(track.TrackType) ? "Unknown" : track.TrackType,
                                EstimateCarCapacity(track.Length),
                                sortOrder++);
                            // Length is applied only when the source gave one. The track's current
                            // name, type, capacity and sort order are passed back unchanged, so
                            // only the length differs.
                            if (track.Length.HasValue)
                            {
                                opsTrack.UpdateDetails(
                                    opsTrack.Name,
                                    opsTrack.TrackType,
                                    opsTrack.CarCapacity,
                                    track.Length,
                                    opsTrack.SortOrder);
                            }

                            // Accepted car types are stored as a JSON array string, or as null
                            // when the source list is empty.
                            opsTrack.UpdateCarTypeRestrictions(
                                acceptedCarTypes: track.AcceptedCarTypes.Count > 0
                                    ? JsonSerializer.Serialize(track.AcceptedCarTypes)
                                    : null,
                                restrictedCarTypes: null);
                            opsTrack.UpdateTrackFlags(false, false);

                            await _context.OperationsTracks.AddAsync(opsTrack, ct);
                            result.TrackCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is recorded and the loop moves on; it does not abort the
                        // transaction. A location that failed before the map entry was added is
                        // missing from locationByOpsId, so route stops that name it are later
                        // skipped as dangling references.
                        result.Errors.Add($"Failed to import location '{loc.Name}': {ex.Message}");
                        _logger.LogError(ex, "Error importing OperationsPro location {Name}", loc.Name);
                    }
                }

                // This runs after the location loop. It adds one warning for every parsed
                // location, whether or not that location imported.
                AddUnplacedLocationWarnings(data, result);

                // Rolling stock + engines. Cars/engines carry per-row
                // LocationId/TrackId; that placement is kept in the notes but is
                // not applied to a layout track here.
                var importedCarsByType = new Dictionary<string, List<ImportedCar>>(StringComparer.OrdinalIgnoreCase);
                // Each car is either imported or matched to an existing row. Only cars with a
                // non-blank Type are bucketed, keyed by trimmed Type without regard to case, and
                // each entry records whether the car's Load marks it as loaded.
                foreach (var car in data.Cars)
                {
                    var rollingStock = await ImportCarAsync(car, command.OrganizationId, layout.Scale, result, ct);
                    // A duplicate car comes back as the existing database row. It therefore also
                    // enters its type bucket and can have its current load rebound during
                    // classification.
                    if (rollingStock != null && !string.IsNullOrWhiteSpace(car.Type))
                    {
                        var key = car.Type.Trim();
                        if (!importedCarsByType.TryGetValue(key, out var bucket))
                        {
                            importedCarsByType[key] = bucket = new List<ImportedCar>();
                        }
                        bucket.Add(new ImportedCar(rollingStock, IsLoadedState(car.Load)));
                    }
                }

                // Engines return nothing because no later stage needs them. They show up only in
                // EngineCount, Warnings and Errors.
                foreach (var engine in data.Engines)
                {
                    await ImportEngineAsync(engine, command.OrganizationId, layout.Scale, result, ct);
                }

                // --- Commodity bridge + load mapping --------------------------
                // Map each distinct source car Type to an RSP commodity via the car-type
                // mapper, resolve the RSP code against the FreightType catalog, and
                // author one CarLoadDefinition per distinct Type bound to that
                // FreightType. Each imported car whose source Load state indicates
                // cargo is bound to the matching CarLoadDefinition; an empty car
                // ("E") stays unbound.
                var carLoadDefsByType = await ClassifyCarCommoditiesAsync(
                    data, importedCarsByType, layout.Id, command.OrganizationId, result, ct);

                // --- Operations objects: routes, trains, schedules ------------
                // Route LOCATION references resolve BY the source Id against the
                // locations just persisted above, never by name.
                await ImportOperationsObjectsAsync(
                    data, layout.Id, command.OrganizationId, locationByOpsId, carLoadDefsByType, result, ct);

                // A missing modeled year is stored as an empty string; the metadata entry is not
                // skipped.
                layout.SetMetadataEntry("opspro_year_modeled", data.Settings.YearModeled ?? string.Empty);

                // This save writes everything the stages added or changed, including soft-delete
                // timestamps on prior rows. LayoutId is set on the result only after the save
                // completes.
                await _context.SaveChangesAsync(ct);
                result.LayoutId = layout.Id;
            }, cancellationToken);

            // Per-item failures collected in Errors do not affect Success. Success reflects only
            // that no exception escaped the transaction.
            result.Success = true;
            _logger.LogInformation(
                "OperationsPro import complete: {Locations} locations, {Tracks} tracks, {Cars} cars, {Engines} engines, {Warnings} warnings",
                result.LocationCount, result.TrackCount, result.CarCount, result.EngineCount, result.Warnings.Count);
        }
        catch (Exception ex)
        {
            // Exceptions from parsing, the quota check, layout lookups or the transaction all end
            // up here. Counts already incremented on the result are left as they were.
            result.Success = false;
            result.ErrorMessage = $"Error importing OperationsPro dataset: {ex.Message}";
            _logger.LogError(ex, "Error importing OperationsPro dataset");
        }

        return result;
    }

    /// <summary>
    /// Returns the new or existing RollingStock, or null on failure. The duplicate key is the
    /// organization, the trimmed upper-case road name as reporting mark, and the trimmed road
    /// number with blank mapped to null. For example, road name " sp " and number " 1234 " look for
    /// mark SP and number 1234.
    /// </summary>
    private async Task<RollingStock?> ImportCarAsync(
        OperationsProCar carDto,
        Guid organizationId,
        string scale,
        ImportOperationsProXmlResult result,
        CancellationToken ct)
    {
        try
        {
            var mark = (carDto.RoadName ?? string.Empty).Trim().ToUpperInvariant();
            var number = (carDto.RoadNumber ?? string.Empty).Trim();

            // The duplicate lookup covers the whole organization, not just the layout.
            // Re-importing a dataset therefore reports cars imported earlier as duplicates instead
            // of adding them again.
            var existing = await _context.RollingStocks.FirstOrDefaultAsync(
                r => r.OrganizationId == organizationId
                     && r.ReportingMark == mark
                     && r.RoadNumber == (string.IsNullOrWhiteSpace(number) ? null : number)
                     && r.DeletedAt == null, ct);
            if (existing != null)
            {
                result.Warnings.Add($"Skipped duplicate car: {mark} {number} already exists.");
                return existing;
            }

            var type = ClassifyCarType(carDto);
            // The third argument falls back from the mark to the source id and then to "Unknown",
            // so a blank road name still produces a non-blank value.
            var stock = RollingStock.Create(
                organizationId,
                mark,
                !string.IsNullOrWhiteSpace(mark) ? mark : (carDto.Id ?? "Unknown"),
                type,
                scale,
                roadNumber: string.IsNullOrWhiteSpace(number) ? null : number);

            // The raw source Type goes into both the AAR type and the sub-type. Color is set only
            // when present.
            stock.SetAarType(carDto.Type);
            stock.SetSubType(carDto.Type);
            if (!string.IsNullOrWhiteSpace(carDto.Color))
            {
                stock.SetColor(carDto.Color);
            }

            var notes = BuildCarNotes(carDto);
            stock.SetNotes(notes);
            stock.MarkAsParent();

            await _context.RollingStocks.AddAsync(stock, ct);
            result.CarCount++;
            return stock;
        }
        catch (Exception ex)
        {
            // The failed car is reported by its source id. Returning null tells the caller to
            // leave it out of the type buckets.
            result.Errors.Add($"Failed to import car '{carDto.Id}': {ex.Message}");
            _logger.LogError(ex, "Error importing OperationsPro car {Id}", carDto.Id);
            return null;
        }
    }

    /// <summary>
    /// Uses the same duplicate key and naming fallbacks as ImportCarAsync. The model, when present,
    /// becomes the class, and the raw source type becomes the sub-type.
    /// </summary>
    private async Task ImportEngineAsync(
        OperationsProEngine engineDto,
        Guid organizationId,
        string scale,
        ImportOperationsProXmlResult result,
        CancellationToken ct)
    {
        try
        {
            var mark = (engineDto.RoadName ?? string.Empty).Trim().ToUpperInvariant();
            var number = (engineDto.RoadNumber ?? string.Empty).Trim();

            var existing = await _context.RollingStocks.FirstOrDefaultAsync(
                r => r.OrganizationId == organizationId
                     && r.ReportingMark == mark
                     && r.RoadNumber == (string.IsNullOrWhiteSpace(number) ? null : number)
                     && r.DeletedAt == null, ct);
            if (existing != null)
            {
                result.Warnings.Add($"Skipped duplicate engine: {mark} {number} already exists.");
                return;
            }

            // ClassifyEngineType decides steam or diesel from the type and model text.
            var type = ClassifyEngineType(engineDto);
            var stock = RollingStock.Create(
                organizationId,
                mark,
                !string.IsNullOrWhiteSpace(mark) ? mark : (engineDto.Id ?? "Unknown"),
                type,
                scale,
                roadNumber: string.IsNullOrWhiteSpace(number) ? null : number);

            if (!string.IsNullOrWhiteSpace(engineDto.Model))
            {
                stock.SetClass(engineDto.Model);
            }
            stock.SetSubType(engineDto.Type);
            stock.SetNotes(BuildEngineNotes(engineDto));
            stock.MarkAsParent();

            await _context.RollingStocks.AddAsync(stock, ct);
            result.EngineCount++;
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Failed to import engine '{engineDto.Id}': {ex.Message}");
            _logger.LogError(ex, "Error importing OperationsPro engine {Id}", engineDto.Id);
        }
    }

    /// <summary>
    /// Whether a JMRI OperationsPro car <c>Load</c> state means the car is loaded
    /// ("L", or any non-empty/unknown value like a custom load name) — versus
    /// explicitly empty ("E") or blank. Any defined load state other than the
    /// explicit empty marker is treated as loaded.
    /// </summary>
    private static bool IsLoadedState(string? load)
    {
        // Trimming comes first, so " e " counts as empty, while "L" or a load name such as "Coal"
        // counts as loaded. Null, empty and whitespace-only values all count as empty.
        var state = load?.Trim();
        if (string.IsNullOrEmpty(state))
        {
            return false;
        }
        return !string.Equals(state, "E", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Commodity bridge: classify each distinct source car Type via the
    /// mapper, resolve its RSP code to a <see cref="FreightType"/>,
    /// author one <see cref="CarLoadDefinition"/> per distinct Type, and bind
    /// loaded cars' <c>CurrentLoadId</c> — unbound for empty cars. Returns the
    /// freshly authored definitions keyed by source Type so schedule loads can
    /// be resolved against them.
    /// </summary>
    private async Task<Dictionary<string, CarLoadDefinition>> ClassifyCarCommoditiesAsync(
        OperationsProDataSet data,
        IReadOnlyDictionary<string, List<ImportedCar>> carsByType,
        Guid layoutId,
        Guid organizationId,
        ImportOperationsProXmlResult result,
        CancellationToken ct)
    {
        // Keyed by trimmed car type without regard to case, matching the buckets built in
        // HandleAsync so lookups line up.
        var loadDefsByCarType = new Dictionary<string, CarLoadDefinition>(StringComparer.OrdinalIgnoreCase);

        // Idempotency: clear prior car-load definitions for this layout before
        // re-authoring. The FreightType catalog itself is shared and not touched here.
        await SoftDeletePriorCarLoadDefinitionsAsync(layoutId, organizationId, ct);

        // Blank types are dropped, whitespace is trimmed, and duplicates are removed ignoring
        // case, keeping the first spelling seen. For example, "XM", " xm " and "TA" give ["XM",
        // "TA"].
        var distinctTypes = data.Cars
            .Select(c => c.Type)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // This early return happens after prior definitions were already soft-deleted. A re-import
        // with no typed cars therefore leaves the layout with none, and the tier counters on the
        // result stay unset.
        if (distinctTypes.Count == 0)
        {
            return loadDefsByCarType;
        }

        var mappings = await _carTypeMapper.MapAsync(distinctTypes, organizationId, ct);

        // Only resolved mappings contribute codes. The null-forgiving operator relies on
        // IsResolved meaning that RspCode is set.
        var wantedCodes = mappings.Values
            .Where(m => m.IsResolved)
            .Select(m => m.RspCode!)
            .Distinct()
            .ToList();

        // Catalog rows are matched by code among global rows (null organization) and this
        // organization's own rows. When both exist for a code, ordering by OrganizationId.HasValue
        // descending puts the organization's row first, so that row is chosen. No query runs when
        // no code was resolved.
        var freightTypeByCode = wantedCodes.Count == 0
            ? new Dictionary<string, FreightType>(StringComparer.Ordinal)
            : (await _context.FreightTypes
                .Where(f => f.RspCode != null
                         && wantedCodes.Contains(f.RspCode)
                         && f.DeletedAt == null
                         && (f.OrganizationId == null || f.OrganizationId == organizationId))
                .ToListAsync(ct))
                .GroupBy(f => f.RspCode!, StringComparer.Ordinal)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(f => f.OrganizationId.HasValue).First(),
                    StringComparer.Ordinal);

        // Track which tier each resolved car type came from.
        var crosswalkCount = 0;
        // These counters cover only types the mapper returned. A type missing from the mapping
        // dictionary is skipped without being counted.
        var heuristicCount = 0;
        var unmappedCount = 0;
        var missingFreightTypeTypes = new List<string>();

        foreach (var carType in distinctTypes)
        {
            if (!mappings.TryGetValue(carType, out var mapping))
            {
                continue;
            }

            // Crosswalk and heuristic mappings go on to the freight lookup. Unmapped types stop
            // here through continue. Any other source value falls through to the lookup without
            // being counted.
            switch (mapping.Source)
            {
                case NorraTia.Application.Services.RailCommand.Commodities.CarTypeMappingSource.Crosswalk:
                    crosswalkCount++;
                    break;
                case NorraTia.Application.Services.RailCommand.Commodities.CarTypeMappingSource.Heuristic:
                    heuristicCount++;
                    // Heuristic notes become warnings; crosswalk matches add no warning.
                    result.Warnings.Add(mapping.Note);
                    break;
                case NorraTia.Application.Services.RailCommand.Commodities.CarTypeMappingSource.Unmapped:
                    unmappedCount++;
                    result.Warnings.Add(mapping.Note);
                    result.UnmappedCarTypes.Add(carType);
                    continue;
            }

            // A mapping that is not unmapped but has no code gets no definition and is not listed
            // as unmapped.
            if (mapping.RspCode is null)
            {
                continue;
            }

            // A code with no catalog row is listed in UnmappedCarTypes but not counted in
            // unmappedCount. The affected types are gathered into one summary warning after the
            // loop, each formatted as "type (code)".
            if (!freightTypeByCode.TryGetValue(mapping.RspCode, out var freightType))
            {
                missingFreightTypeTypes.Add($"{carType} ({mapping.RspCode})");
                result.UnmappedCarTypes.Add(carType);
                continue;
            }

            // One default definition is created per type, named "type → freight name" and linked
            // to the freight type. It is stored in the returned map so that schedule loads can
            // resolve against it.
            var loadDef = CarLoadDefinition.Create(
                organizationId,
                layoutId,
                name: BuildCarLoadName(carType, freightType),
                loadKind: CarLoadKind.Commodity,
                carTypeCode: carType);
            loadDef.SetFreightType(freightType.Id);
            loadDef.SetDefault(true);

            await _context.CarLoadDefinitions.AddAsync(loadDef, ct);
            result.CarLoadDefinitionCount++;
            loadDefsByCarType[carType] = loadDef;

            // Only cars whose type received a definition are touched. Loaded cars point at the new
            // definition and empty cars have their current load cleared, so each such car counts
            // once, in either CarsBoundLoaded or CarsLeftEmpty. Cars of types with no definition
            // keep their current load.
            if (carsByType.TryGetValue(carType, out var carsOfType))
            {
                foreach (var importedCar in carsOfType)
                {
                    if (importedCar.IsLoaded)
                    {
                        importedCar.Car.SetCurrentLoad(loadDef.Id);
                        result.CarsBoundLoaded++;
                    }
                    else
                    {
                        importedCar.Car.SetCurrentLoad(null);
                        result.CarsLeftEmpty++;
                    }
                }
            }
        }

        // The tier totals are written after the loop. The summary warning below is added whenever
        // this point is reached, even when every count is zero.
        result.CarTypesMappedViaCrosswalk = crosswalkCount;
        result.CarTypesMappedViaHeuristic = heuristicCount;
        result.CarTypesUnmapped = unmappedCount;

        if (missingFreightTypeTypes.Count > 0)
        {
            result.Warnings.Add(
                $"{missingFreightTypeTypes.Count} car-type(s) resolved to an RSP commodity code with no seeded " +
                $"FreightType — flagged for #631 commodity curation: {string.Join(", ", missingFreightTypeTypes)}.");
        }

        result.Warnings.Add(
            $"Commodity bridge (WO4b): {crosswalkCount} car-type(s) mapped via crosswalk, {heuristicCount} via " +
            $"heuristic fallback, {unmappedCount} unmapped; {result.CarLoadDefinitionCount} car-load definition(s) " +
            $"authored; {result.CarsBoundLoaded} loaded car(s) bound, {result.CarsLeftEmpty} empty car(s) left unbound.");

        _logger.LogInformation(
            "OperationsPro commodity bridge: {Crosswalk} crosswalk, {Heuristic} heuristic, {Unmapped} unmapped car-types; " +
            "{Defs} definitions; {Loaded} loaded bound, {Empty} empty left unbound",
            crosswalkCount, heuristicCount, unmappedCount, result.CarLoadDefinitionCount,
            result.CarsBoundLoaded, result.CarsLeftEmpty);

        return loadDefsByCarType;
    }

    /// <summary>
    /// Imports OperationsPro routes, trains and schedules into the
    /// operations records. Must run only after <paramref name="locationByOpsId"/>
    /// is populated with the freshly-imported locations — route stops resolve
    /// their location BY the source id against that map, never by name.
    /// </summary>
    private async Task ImportOperationsObjectsAsync(
        OperationsProDataSet data,
        Guid layoutId,
        Guid organizationId,
        IReadOnlyDictionary<string, OperationsLocation> locationByOpsId,
        IReadOnlyDictionary<string, CarLoadDefinition> loadDefsByCarType,
        ImportOperationsProXmlResult result,
        CancellationToken ct)
    {
        // Idempotency: clear prior operations records for this layout before re-authoring.
        await SoftDeletePriorOperationsObjectsAsync(layoutId, organizationId, ct);

        // --- Routes + their ordered WorkConfigs ----------------------------
        var routeByOpsId = new Dictionary<string, OperationsRoute>(StringComparer.OrdinalIgnoreCase);
        // Each route is created and added before its stops, so its Id is available for the stop
        // rows. A route with a blank source id is imported, but no train can be wired to it.
        foreach (var routeDto in data.Routes)
        {
            try
            {
                // The name falls back to "Route {id}" and then to "Unnamed Route". Schedules and
                // trains use the same pattern.
                var routeName = string.IsNullOrWhiteSpace(routeDto.Name)
                    ? (string.IsNullOrWhiteSpace(routeDto.Id) ? "Unnamed Route" : $"Route {routeDto.Id}")
                    : routeDto.Name;

                var route = OperationsRoute.Create(organizationId, layoutId, routeName);
                if (!string.IsNullOrWhiteSpace(routeDto.Comment))
                {
                    route.SetDescription(routeDto.Comment);
                }
                await _context.OperationsRoutes.AddAsync(route, ct);
                result.RouteCount++;

                if (!string.IsNullOrWhiteSpace(routeDto.Id))
                {
                    routeByOpsId[routeDto.Id] = route;
                }

                // OrderBy(Sequence ?? int.MaxValue, ThenBy document order) — the
                // explicit Sequence wins, but an equal ordinal hint can't silently
                // drop a stop, and a sequence-less route still imports in XML order.
                var orderedStops = routeDto.Locations
                    .Select((stop, idx) => (Stop: stop, Index: idx))
                    .OrderBy(x => x.Stop.Sequence ?? int.MaxValue)
                    .ThenBy(x => x.Index)
                    .Select(x => x.Stop)
                    .ToList();

                // Stored sequences are renumbered 0, 1, 2 … over the stops actually kept, so a
                // skipped stop leaves no gap. For example, source Sequences 2, null and 1 at
                // positions 0, 1 and 2 sort as the stop with 1, then the stop with 2, then the one
                // without a sequence, stored as 0, 1 and 2.
                var seq = 0;
                foreach (var stop in orderedStops)
                {
                    // A stop resolves only if its source location id is in the map filled by
                    // HandleAsync. Stops whose location failed or had a blank id are skipped with
                    // a warning, and the route itself is kept.
                    if (string.IsNullOrWhiteSpace(stop.LocationId)
                        || !locationByOpsId.TryGetValue(stop.LocationId, out var opsLocation))
                    {
                        result.Warnings.Add(
                            $"Route '{routeName}' stop '{stop.Name}' references location id " +
                            $"'{stop.LocationId}' which was not imported; stop skipped (dangling reference).");
                        continue;
                    }

                    var routeLocation = OperationsRouteLocation.Create(
                        organizationId,
                        route.Id,
                        sequence: seq++,
                        operationsLocationId: opsLocation.Id);
                    // A missing or non-positive move limit becomes null. The train-length budget
                    // goes through ConvertMaxTrainLengthToMm using the dataset-wide length unit.
                    routeLocation.SetWorkRules(
                        allowPickup: stop.Pickups,
                        allowDrop: stop.Drops,
                        maxCars: (stop.MaxCarMoves.HasValue && stop.MaxCarMoves.Value > 0) ? stop.MaxCarMoves : null,
                        maxLengthMm: ConvertMaxTrainLengthToMm(stop.MaxTrainLength, data.Settings.LengthUnit, result));
                    await _context.OperationsRouteLocations.AddAsync(routeLocation, ct);
                    result.RouteLocationCount++;
                }
            }
            catch (Exception ex)
            {
                // A failing route is reported by its source name, and the loop moves on to the
                // next route.
                result.Errors.Add($"Failed to import route '{routeDto.Name}': {ex.Message}");
                _logger.LogError(ex, "Error importing OperationsPro route {Name}", routeDto.Name);
            }
        }

        // --- Spur schedules (currently-demanded track schedules) ------------
        var scheduleItemsWithDroppedDestination = 0;
        // Schedules are not bound to any track or location in this method. Their link to a track
        // is only used to pick the selection mode and to detect orphan schedules.
        foreach (var schedDto in data.Schedules)
        {
            try
            {
                var scheduleName = string.IsNullOrWhiteSpace(schedDto.Name)
                    ? (string.IsNullOrWhiteSpace(schedDto.Id) ? "Unnamed Schedule" : $"Schedule {schedDto.Id}")
                    : schedDto.Name;

                var schedule = SpurSchedule.Create(organizationId, layoutId, scheduleName);
                // The selection mode comes from the first parsed track that references this
                // schedule id.
                schedule.SetSelectionMode(ResolveSelectionMode(data, schedDto.Id));
                await _context.SpurSchedules.AddAsync(schedule, ct);
                result.SpurScheduleCount++;

                // The orphan check runs after the schedule is added, so an orphan schedule is
                // still imported; it is only warned about.
                WarnIfOrphanSchedule(data, schedDto.Id, scheduleName, result);

                // Same explicit-Sequence-first / document-order ThenBy fallback as route stops.
                var orderedItems = schedDto.Items
                    .Select((item, idx) => (Item: item, Index: idx))
                    .OrderBy(x => x.Item.Sequence ?? int.MaxValue)
                    .ThenBy(x => x.Index)
                    .Select(x => x.Item)
                    .ToList();

                // Items are renumbered from 0 over the kept items, as route stops are. An item
                // with a blank car type is skipped and does not use up a number.
                var seq = 0;
                foreach (var itemDto in orderedItems)
                {
                    var carType = (itemDto.CarType ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(carType))
                    {
                        result.Warnings.Add($"Schedule '{scheduleName}' has a demand item with no car type; item skipped.");
                        continue;
                    }

                    // A missing or non-positive count becomes 1. For example, Count 0 is stored as
                    // 1 and Count 3 as 3.
                    var item = SpurScheduleItem.Create(
                        organizationId,
                        schedule.Id,
                        sequence: seq++,
                        carTypeCode: carType,
                        count: (itemDto.Count.HasValue && itemDto.Count.Value > 0) ? itemDto.Count.Value : 1);

                    // The receive and ship loads resolve independently. "demand" and "ship" only
                    // label the warning text.
                    item.SetLoads(
                        ResolveScheduleLoad(itemDto.ReceiveLoad, carType, loadDefsByCarType, scheduleName, "demand", result),
                        ResolveScheduleLoad(itemDto.ShipLoad, carType, loadDefsByCarType, scheduleName, "ship", result));
                    // Wait cycles are set only when positive; otherwise the entity keeps whatever
                    // value it was created with.
                    if (itemDto.WaitCycles.HasValue && itemDto.WaitCycles.Value > 0)
                    {
                        item.SetWaitCycles(itemDto.WaitCycles.Value);
                    }

                    // destinationId is a parsed-only routing hint that is not persisted —
                    // SpurScheduleItem has no per-item destination field. Counted and
                    // noted once at the end rather than per item.
                    if (!string.IsNullOrWhiteSpace(itemDto.DestinationLocationId))
                    {
                        scheduleItemsWithDroppedDestination++;
                    }

                    await _context.SpurScheduleItems.AddAsync(item, ct);
                    result.SpurScheduleItemCount++;
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Failed to import schedule '{schedDto.Name}': {ex.Message}");
                _logger.LogError(ex, "Error importing OperationsPro schedule {Name}", schedDto.Name);
            }
        }

        // --- Trains (forwarding-only) ---------------------------------------
        // Train.DccAddress is left null (no source value); the Requires
        // cab/diesel/caboose bitmask is preserved in BuildTrainNotes.
        foreach (var trainDto in data.Trains)
        {
            // Trains are handled after routes so the RouteId lookup in routeByOpsId can succeed.
            // Schedules play no part in trains.
            try
            {
                var trainName = string.IsNullOrWhiteSpace(trainDto.Name)
                    ? (string.IsNullOrWhiteSpace(trainDto.Id) ? "Unnamed Train" : $"Train {trainDto.Id}")
                    : trainDto.Name;

                // Train.Create takes the layout id before the organization id, the reverse of the
                // other Create calls in this method.
                var train = Train.Create(layoutId, organizationId, trainName);
                // The name uses the fallback, while the symbol gets the raw source name, which can
                // be null. The era text is the enum name from the year mapping, or null.
                train.UpdateDetails(
                    name: trainName,
                    symbol: trainDto.Name,
                    dccAddress: null,
                    description: trainDto.Description,
                    trainType: null,
                    era: MapYearToEra(data.Settings.YearModeled)?.ToString(),
                    notes: BuildTrainNotes(trainDto));

                // Wiring uses only the source route id. A route name alone never wires a train; it
                // only triggers the dangling-reference warning, which shows the name in preference
                // to the id.
                if (!string.IsNullOrWhiteSpace(trainDto.RouteId)
                    && routeByOpsId.TryGetValue(trainDto.RouteId, out var matchedRoute))
                {
                    train.SetOperationsRoute(matchedRoute.Id);
                    result.TrainsWiredToRoute++;
                }
                else if (!string.IsNullOrWhiteSpace(trainDto.RouteId) || !string.IsNullOrWhiteSpace(trainDto.RouteName))
                {
                    result.Warnings.Add(
                        $"Train '{trainName}' references route '{trainDto.RouteName ?? trainDto.RouteId}' " +
                        $"which was not imported; train created without a forwarding route (dangling reference).");
                }

                await _context.Trains.AddAsync(train, ct);
                result.TrainCount++;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Failed to import train '{trainDto.Name}': {ex.Message}");
                _logger.LogError(ex, "Error importing OperationsPro train {Name}", trainDto.Name);
            }
        }

        // The two notes below are added only when their counts are non-zero. The overall summary
        // after them is added on every run that gets this far.
        if (result.SpurScheduleCount > 0)
        {
            result.Warnings.Add(
                $"{result.SpurScheduleCount} spur schedule(s) imported; the schedule<->industry-location " +
                "association (the typed node-data anchor, the spurScheduleId ConfigJson key) requires the " +
                "graph binding and is deferred to WO4d, which reconstructs it from the source track scheduleId mapping.");
        }

        if (scheduleItemsWithDroppedDestination > 0)
        {
            result.Warnings.Add(
                $"{scheduleItemsWithDroppedDestination} schedule demand item(s) carried an OperationsPro " +
                "destinationId routing hint that is parsed-only (not persisted — SpurScheduleItem has no " +
                "per-item destination field; the build pass derives the destination from the owning industry).");
        }

        result.Warnings.Add(
            $"Operations objects (WO4c): {result.RouteCount} route(s) with {result.RouteLocationCount} stop(s), " +
            $"{result.SpurScheduleCount} spur schedule(s) with {result.SpurScheduleItemCount} demand item(s), " +
            $"{result.TrainCount} train(s) ({result.TrainsWiredToRoute} wired to a route).");

        _logger.LogInformation(
            "OperationsPro WO4c: {Routes} routes / {Stops} stops, {Schedules} schedules / {Items} items, {Trains} trains ({Wired} route-wired)",
            result.RouteCount, result.RouteLocationCount, result.SpurScheduleCount,
            result.SpurScheduleItemCount, result.TrainCount, result.TrainsWiredToRoute);
    }

    /// <summary>
    /// Resolves a schedule item's JMRI load field to a <see cref="CarLoadDefinition"/>.
    /// "E"/"L"/blank are OperationsPro's empty/loaded SIDE markers, not a load
    /// identity — left unresolved (any/empty) with no warning. Any other value is a
    /// concrete requested service type, resolved by car-type; an unknown one
    /// is warned.
    /// </summary>
    private static Guid? ResolveScheduleLoad(
        string? loadField,
        string carType,
        IReadOnlyDictionary<string, CarLoadDefinition> loadDefsByCarType,
        string scheduleName,
        string role,
        ImportOperationsProXmlResult result)
    {
        // Markers are compared after trimming and ignoring case, so " l " is also a side marker.
        // Any other text, for example "Coal" on an "XM" item, resolves to the single definition
        // authored for "XM"; the load text itself appears only in the warning.
        var state = loadField?.Trim();
        if (string.IsNullOrEmpty(state)
            || string.Equals(state, "E", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, "L", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The lookup uses the trimmed car type against the case-insensitive keys from
        // ClassifyCarCommoditiesAsync. A type without a definition produces one warning per item
        // and role.
        if (loadDefsByCarType.TryGetValue(carType, out var loadDef))
        {
            return loadDef.Id;
        }

        result.Warnings.Add(
            $"Schedule '{scheduleName}' {role} load '{state}' for car-type '{carType}' has no authored " +
            $"car-load definition; left unresolved (any/empty).");
        return null;
    }

    /// <summary>
    /// Resolves the selection mode from the first track that references the
    /// schedule: a track ScheduleMode of 2 selects one at random, anything else
    /// (or no referencing track) takes the first match.
    /// </summary>
    private static SpurScheduleSelectionMode ResolveSelectionMode(OperationsProDataSet data, string? scheduleId)
    {
        // Tracks are searched across all locations in parsed order, comparing ids without regard
        // to case. A null scheduleId matches a track whose ScheduleId is also null, because
        // string.Equals treats two nulls as equal.
        var owningTrack = data.Locations
            .SelectMany(l => l.Tracks)
            .FirstOrDefault(t => string.Equals(t.ScheduleId, scheduleId, StringComparison.OrdinalIgnoreCase));

        // When no track matches, the null-conditional comparison is false, which gives FirstMatch.
        return owningTrack?.ScheduleMode == 2
            ? SpurScheduleSelectionMode.RandomOne
            : SpurScheduleSelectionMode.FirstMatch;
    }

    /// <summary>
    /// Normalizes an OperationsPro <c>maxTrainLength</c> (feet) into millimetres
    /// (1 ft = 304.8 mm). A non-"Feet" unit is left <c>null</c> (no forwarding-size
    /// budget) with ONE warning, never persisted in the wrong unit.
    /// </summary>
    private int? ConvertMaxTrainLengthToMm(int? maxTrainLength, string? lengthUnit, ImportOperationsProXmlResult result)
    {
        // Missing, zero or negative lengths return null before the unit is examined, so they never
        // trigger the unit warning.
        if (!maxTrainLength.HasValue || maxTrainLength.Value <= 0)
        {
            return null;
        }

        var normalizedUnit = lengthUnit?.Trim();
        // A blank or missing unit is treated as feet.
        if (!(string.IsNullOrEmpty(normalizedUnit)
              || string.Equals(normalizedUnit, "Feet", StringComparison.OrdinalIgnoreCase)))
        {
            // The flag lives on the handler instance, so the warning appears once for as long as
            // this instance is used, not once per route or stop.
            if (!_warnedNonFeetLengthUnit)
            {
                _warnedNonFeetLengthUnit = true;
                result.Warnings.Add(
                    $"OperationsPro length unit '{normalizedUnit}' is not Feet; per-stop max-train-length budgets are " +
                    $"left unset (null) rather than persisted in the wrong unit (no false forwarding skips).");
            }
            return null;
        }

        // Example: 500 ft × 304.8 = 152400 mm, and 3 ft gives 914.4, which rounds to 914. Results
        // above int.MaxValue are clamped instead of overflowing the cast.
        var mm = decimal.Round(maxTrainLength.Value * MmPerFoot, MidpointRounding.AwayFromZero);
        return mm > int.MaxValue ? int.MaxValue : (int)mm;
    }

    /// <summary>
    /// Warns when no imported track references the schedule (orphan schedule).
    /// </summary>
    private static void WarnIfOrphanSchedule(
        OperationsProDataSet data,
        string scheduleId,
        string scheduleName,
        ImportOperationsProXmlResult result)
    {
        // Uses the same case-insensitive match as ResolveSelectionMode, so a schedule reported
        // here as an orphan also gets FirstMatch there.
        if (!data.Locations.SelectMany(l => l.Tracks).Any(
                t => string.Equals(t.ScheduleId, scheduleId, StringComparison.OrdinalIgnoreCase)))
        {
            result.Warnings.Add(
                $"Spur schedule '{scheduleName}' is not referenced by any imported track (orphan schedule); " +
                $"its WO4d location association cannot be reconstructed.");
        }
    }

    /// <summary>
    /// Soft-deletes the operations records — routes (with their ordered
    /// location stops), spur schedules (with their demand items), and trains
    /// (with their consists) — for a layout, so a re-import is idempotent and
    /// doesn't double the authored records.
    /// </summary>
    private async Task SoftDeletePriorOperationsObjectsAsync(Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // One timestamp is shared by every row cleared in this call. Child rows (stops, items,
        // consists) are found through the ids of live parents for this layout, so children of
        // parents that were already deleted are not touched.
        var now = DateTime.UtcNow;

        var routes = await _context.OperationsRoutes.Where(
            r => r.LayoutId == layoutId && r.OrganizationId == organizationId && r.DeletedAt == null).ToListAsync(ct);
        var routeIds = routes.Select(r => r.Id).ToList();
        foreach (var stop in await _context.OperationsRouteLocations
            .Where(s => routeIds.Contains(s.OperationsRouteId) && s.DeletedAt == null).ToListAsync(ct))
        {
            stop.DeletedAt = now;
        }
        foreach (var route in routes)
        {
            route.DeletedAt = now;
        }

        var schedules = await _context.SpurSchedules.Where(
            s => s.LayoutId == layoutId && s.OrganizationId == organizationId && s.DeletedAt == null).ToListAsync(ct);
        var scheduleIds = schedules.Select(s => s.Id).ToList();
        foreach (var item in await _context.SpurScheduleItems
            .Where(i => scheduleIds.Contains(i.SpurScheduleId) && i.DeletedAt == null).ToListAsync(ct))
        {
            item.DeletedAt = now;
        }
        foreach (var schedule in schedules)
        {
            schedule.DeletedAt = now;
        }

        var trains = await _context.Trains.Where(
            t => t.LayoutId == layoutId && t.OrganizationId == organizationId && t.DeletedAt == null).ToListAsync(ct);
        var trainIds = trains.Select(t => t.Id).ToList();
        foreach (var consist in await _context.TrainConsists
            .Where(c => trainIds.Contains(c.TrainId) && c.DeletedAt == null).ToListAsync(ct))
        {
            consist.DeletedAt = now;
        }
        foreach (var train in trains)
        {
            train.DeletedAt = now;
        }

        // The log line is skipped when nothing was cleared, as on a newly created layout.
        if (routes.Count > 0 || schedules.Count > 0 || trains.Count > 0)
        {
            _logger.LogInformation(
                "Cleared prior WO4c operations objects for layout {LayoutId}: {Routes} routes, {Schedules} schedules, {Trains} trains",
                layoutId, routes.Count, schedules.Count, trains.Count);
        }
    }

    /// <summary>
    /// Trains carry no work order or schedule reference (forwarding-only). The
    /// cab/diesel/caboose <c>Requires</c> bitmask and the caboose road are
    /// preserved as queryable JSON rather than dropped; the caboose requirement
    /// is set from bit 2 of <c>Requires</c> or a caboose road being present.
    /// </summary>
    private static string BuildTrainNotes(OperationsProTrain train)
    {
        // A caboose is required when Requires has the bit with value 2 set, or when a caboose road
        // is named. For example, Requires 6 sets it, Requires 4 does not unless CabooseRoad is
        // non-blank, and a null Requires counts as 0.
        var requiresCaboose = ((train.Requires ?? 0) & 2) != 0
            || !string.IsNullOrWhiteSpace(train.CabooseRoad);

        // Serialized with System.Text.Json default options, so dictionary keys appear exactly as
        // written and null values are kept in the output.
        var metadata = new Dictionary<string, object?>
        {
            ["source"] = "JMRI OperationsPro",
            ["opsProTrainId"] = train.Id,
            ["departHour"] = train.DepartHour,
            ["departMinute"] = train.DepartMinute,
            ["numberEngines"] = train.NumberEngines,
            ["engineRoad"] = train.EngineRoad,
            ["engineModel"] = train.EngineModel,
            ["cabooseRoad"] = train.CabooseRoad,
            ["requires"] = train.Requires,
            ["requiresCaboose"] = requiresCaboose,
            ["routeId"] = train.RouteId,
            ["routeName"] = train.RouteName,
            ["acceptedCarTypes"] = train.AcceptedCarTypes,
            ["comment"] = train.Comment,
            ["rawAttributes"] = train.RawAttributes
        };
        return JsonSerializer.Serialize(metadata);
    }

    /// <summary>
    /// Soft-deletes the layout's prior <see cref="CarLoadDefinition"/> rows so a
    /// re-import reclassifies commodities instead of double-authoring.
    /// </summary>
    private async Task SoftDeletePriorCarLoadDefinitionsAsync(Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // Only this layout's live definitions are soft-deleted. Cars that still point at them are
        // not changed here, though ClassifyCarCommoditiesAsync rebinds cars of every type it
        // re-authors.
        var prior = await _context.CarLoadDefinitions
            .Where(d => d.LayoutId == layoutId && d.OrganizationId == organizationId && d.DeletedAt == null)
            .ToListAsync(ct);
        var now = DateTime.UtcNow;
        foreach (var d in prior)
        {
            d.DeletedAt = now;
        }
        if (prior.Count > 0)
        {
            _logger.LogInformation(
                "Cleared {Count} prior car-load definition(s) for layout {LayoutId} before WO4b reclassification",
                prior.Count, layoutId);
        }
    }

    /// <summary>
    /// For example, car type "XM" with a freight type named "Grain" gives "XM → Grain".
    /// </summary>
    private static string BuildCarLoadName(string carType, FreightType freightType)
    {
        return $"{carType} → {freightType.Name}";
    }

    /// <summary>
    /// Tracks are found through the live location ids, and all rows share one timestamp. The log
    /// line is written even when no rows were found.
    /// </summary>
    private async Task SoftDeleteLayoutLocationsAsync(Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var locations = await _context.OperationsLocations.Where(
            l => l.LayoutId == layoutId && l.OrganizationId == organizationId && l.DeletedAt == null).ToListAsync(ct);
        var locationIds = locations.Select(l => l.Id).ToList();

        var tracks = await _context.OperationsTracks.Where(
            t => locationIds.Contains(t.LocationId) && t.DeletedAt == null).ToListAsync(ct);

        foreach (var track in tracks)
        {
            track.DeletedAt = now;
        }
        foreach (var location in locations)
        {
            location.DeletedAt = now;
        }

        _logger.LogInformation(
            "Cleared prior OperationsPro content for layout {LayoutId}: {Locations} locations, {Tracks} tracks",
            layoutId, locations.Count, tracks.Count);
    }

    /// <summary>
    /// The warning depends only on the parsed list, so a preview and a full import of the same data
    /// produce the same set.
    /// </summary>
    private static void AddUnplacedLocationWarnings(OperationsProDataSet data, ImportOperationsProXmlResult result)
    {
        foreach (var loc in data.Locations)
        {
            result.Warnings.Add(
                $"Location '{loc.Name}' is unplaced; graph binding (SourceCellId) is deferred to WO4d.");
        }
    }

    /// <summary>
    /// Preview-only: count how many distinct car types would map via crosswalk,
    /// heuristic or not at all, WITHOUT persisting any FreightType/CarLoadDefinition,
    /// and report them as warnings.
    /// </summary>
    private async Task PreviewCarTypeMappingAsync(
        OperationsProDataSet data,
        Guid organizationId,
        ImportOperationsProXmlResult result,
        CancellationToken ct)
    {
        // Uses the same distinct-type extraction as ClassifyCarCommoditiesAsync, so preview and
        // import send the mapper identical input.
        var distinctTypes = data.Cars
            .Select(c => c.Type)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (distinctTypes.Count == 0)
        {
            return;
        }

        var mappings = await _carTypeMapper.MapAsync(distinctTypes, organizationId, ct);
        // These counts come from mapping sources alone, with no FreightType lookup. A type whose
        // code has no catalog row therefore counts as mapped here, but the full import lists it as
        // unmapped.
        result.CarTypesMappedViaCrosswalk = mappings.Values.Count(
            m => m.Source == NorraTia.Application.Services.RailCommand.Commodities.CarTypeMappingSource.Crosswalk);
        result.CarTypesMappedViaHeuristic = mappings.Values.Count(
            m => m.Source == NorraTia.Application.Services.RailCommand.Commodities.CarTypeMappingSource.Heuristic);
        result.CarTypesUnmapped = mappings.Values.Count(
            m => m.Source == NorraTia.Application.Services.RailCommand.Commodities.CarTypeMappingSource.Unmapped);

        // Every non-crosswalk mapping adds its note as a warning, and only unmapped ones are
        // listed, by the mapping's own CarType.
        foreach (var mapping in mappings.Values.Where(m => m.Source != NorraTia.Application.Services.RailCommand.Commodities.CarTypeMappingSource.Crosswalk))
        {
            result.Warnings.Add(mapping.Note);
            if (mapping.Source == NorraTia.Application.Services.RailCommand.Commodities.CarTypeMappingSource.Unmapped)
            {
                result.UnmappedCarTypes.Add(mapping.CarType);
            }
        }

        result.Warnings.Add(
            $"Commodity bridge (WO4b preview): {result.CarTypesMappedViaCrosswalk} car-type(s) via crosswalk, " +
            $"{result.CarTypesMappedViaHeuristic} via heuristic, {result.CarTypesUnmapped} unmapped.");
    }

    /// <summary>
    /// The priority is Staging, then Interchange, then Yard, then Spur (as Industrial), so a single
    /// staging track makes the whole location Staging. For example, spur plus yard tracks give
    /// Yard, and a location with no tracks or only unknown types also gives Yard.
    /// </summary>
    private static OperationsLocationType InferLocationType(OperationsProLocation loc)
    {
        var types = loc.Tracks.Select(t => ParseTrackType(t.TrackType)).ToList();
        if (types.Contains(OperationsProTrackType.Staging))
        {
            return OperationsLocationType.Staging;
        }
        if (types.Contains(OperationsProTrackType.Interchange))
        {
            return OperationsLocationType.Interchange;
        }
        if (types.Contains(OperationsProTrackType.Yard))
        {
            return OperationsLocationType.Yard;
        }
        if (types.Contains(OperationsProTrackType.Spur))
        {
            return OperationsLocationType.Industrial;
        }
        return OperationsLocationType.Yard;
    }

    /// <summary>
    /// Matching trims and ignores case. "siding" is grouped with spur and "classification" with
    /// yard, and anything else, including null, is Unknown.
    /// </summary>
    private static OperationsProTrackType ParseTrackType(string? trackType)
    {
        switch ((trackType ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "spur":
                return OperationsProTrackType.Spur;
            case "siding":
                return OperationsProTrackType.Spur;
            case "yard":
                return OperationsProTrackType.Yard;
            case "classification":
                return OperationsProTrackType.Yard;
            case "interchange":
                return OperationsProTrackType.Interchange;
            case "staging":
                return OperationsProTrackType.Staging;
            default:
                return OperationsProTrackType.Unknown;
        }
    }

    /// <summary>
    /// Caboose is checked before passenger, so a car flagged as both becomes a caboose. Every other
    /// car is freight.
    /// </summary>
    private static RollingStockType ClassifyCarType(OperationsProCar car)
    {
        if (car.IsCaboose)
        {
            return RollingStockType.Caboose;
        }
        if (car.IsPassenger)
        {
            return RollingStockType.PassengerCar;
        }
        return RollingStockType.FreightCar;
    }

    /// <summary>
    /// Steam if "steam" appears anywhere in the type plus model, ignoring case, or if the model
    /// looks like a wheel arrangement; otherwise diesel. Null parts concatenate as empty text.
    /// </summary>
    private static RollingStockType ClassifyEngineType(OperationsProEngine engine)
    {
        if ((engine.Type + " " + engine.Model).ToLowerInvariant().Contains("steam")
            || LooksLikeSteamWheelArrangement(engine.Model))
        {
            return RollingStockType.SteamLocomotive;
        }
        return RollingStockType.DieselLocomotive;
    }

    /// <summary>
    /// True when the model splits on "-" into two or more parts that all parse as integers. "4-6-2"
    /// and "2-8" qualify; "SD40-2" does not, and neither does "4-", whose empty part fails to
    /// parse.
    /// </summary>
    private static bool LooksLikeSteamWheelArrangement(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }
        var parts = model.Split('-');
        return parts.Length >= 2 && parts.All(p => int.TryParse(p, out _));
    }

    /// <summary>
    /// Each threshold is an exclusive upper bound, so a year equal to a threshold falls into the
    /// next era; for example, 1950 maps to Transition. A non-numeric or missing year gives null.
    /// </summary>
    private static RailroadEra? MapYearToEra(string? yearModeled)
    {
        if (!int.TryParse(yearModeled, out var year))
        {
            return null;
        }
        if (year < 1900)
        {
            return RailroadEra.Steam;
        }
        if (year < 1950)
        {
            return RailroadEra.Early;
        }
        if (year < 1970)
        {
            return RailroadEra.Transition;
        }
        if (year < 2025)
        {
            return RailroadEra.Modern;
        }
        return RailroadEra.Contemporary;
    }

    /// <summary>
    /// Codes are matched as exact strings. Any unlisted or null code falls back to "HO", the same
    /// value code "6" gives.
    /// </summary>
    private static string MapScale(string? scaleCode)
    {
        return scaleCode switch
        {
            "1" => "Z",
            "2" => "N",
            "3" => "TT",
            "4" => "HOn3",
            "5" => "OO",
            "6" => "HO",
            "7" => "Sn3",
            "8" => "S",
            "9" => "On3",
            "10" => "O",
            "11" => "G",
            _ => "HO"
        };
    }

    /// <summary>
    /// Integer division by 40, with a floor of 1 for any positive length: 130 gives 3 and 20 gives
    /// 1. A missing, zero or negative length gives 0.
    /// </summary>
    private static int EstimateCarCapacity(int? length)
    {
        if (!length.HasValue || length.Value <= 0)
        {
            return 0;
        }
        return Math.Max(1, length.Value / 40);
    }

    /// <summary>
    /// Track entries are projected to anonymous objects, so their JSON keys are the property names
    /// (Id, Name and so on), unlike the lower-camel keys of the outer dictionary.
    /// </summary>
    private static string BuildLocationNotes(OperationsProLocation loc)
    {
        var metadata = new Dictionary<string, object?>
        {
            ["source"] = "JMRI OperationsPro",
            ["opsProLocationId"] = loc.Id,
            ["directionBitmask"] = loc.DirectionBitmask,
            ["acceptedCarTypes"] = loc.AcceptedCarTypes,
            ["rawAttributes"] = loc.RawAttributes,
            ["tracks"] = loc.Tracks.Select(t => new
            {
                t.Id,
                t.Name,
                t.TrackType,
                t.Length,
                t.ScheduleId,
                t.ScheduleName,
                t.AcceptedCarTypes,
                t.AcceptedCarLoads,
                t.RawAttributes
            })
        };
        return JsonSerializer.Serialize(metadata);
    }

    /// <summary>
    /// Placement (location and track ids), kernel and the raw load text are kept only in these
    /// notes; nothing else in this handler reads them back.
    /// </summary>
    private static string BuildCarNotes(OperationsProCar car)
    {
        var metadata = new Dictionary<string, object?>
        {
            ["source"] = "JMRI OperationsPro",
            ["opsProCarId"] = car.Id,
            ["jmriCarType"] = car.Type,
            ["length"] = car.Length,
            ["weight"] = car.Weight,
            ["weightTons"] = car.WeightTons,
            ["load"] = car.Load,
            ["kernel"] = car.Kernel,
            ["locationId"] = car.LocationId,
            ["trackId"] = car.TrackId,
            ["rawAttributes"] = car.RawAttributes
        };
        return JsonSerializer.Serialize(metadata);
    }

    /// <summary>
    /// Mirrors BuildCarNotes for engines. Horsepower, consist and the B-unit flag are stored only
    /// here, not on the RollingStock itself.
    /// </summary>
    private static string BuildEngineNotes(OperationsProEngine engine)
    {
        var metadata = new Dictionary<string, object?>
        {
            ["source"] = "JMRI OperationsPro",
            ["opsProEngineId"] = engine.Id,
            ["jmriEngineType"] = engine.Type,
            ["model"] = engine.Model,
            ["hp"] = engine.HorsePower,
            ["length"] = engine.Length,
            ["weightTons"] = engine.WeightTons,
            ["consist"] = engine.Consist,
            ["bUnit"] = engine.IsBUnit,
            ["locationId"] = engine.LocationId,
            ["trackId"] = engine.TrackId,
            ["rawAttributes"] = engine.RawAttributes
        };
        return JsonSerializer.Serialize(metadata);
    }

    /// <summary>
    /// A freshly imported car paired with whether its source <c>Load</c> state
    /// means it has actual cargo — captured at import time so the post-classify
    /// <c>SetCurrentLoad</c> call (which needs the newly-authored
    /// <see cref="CarLoadDefinition"/>, only resolvable AFTER
    /// <see cref="ClassifyCarCommoditiesAsync"/> runs) doesn't have to re-derive
    /// "loaded vs. empty" from a second pass over the DTOs.
    /// </summary>
    private readonly record struct ImportedCar(RollingStock Car, bool IsLoaded);
}
