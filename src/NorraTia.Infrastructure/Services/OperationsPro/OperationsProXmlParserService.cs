/*
 * Turns a set of named XML streams into one OperationsProDataSet that all the parsers fill in.
 * ParseAsync indexes the streams by base file name, loads each of the six known files into a root
 * element, records which loaded, and fails only when none did. It then runs one parser per loaded
 * file. Location parsing must run its embedded schedule step after the tracks, because tracks
 * create schedule stubs that ParseSchedules later merges into. Each element is parsed inside its
 * own try/catch, so one bad element becomes a warning, while the attribute helpers treat missing
 * and empty attributes alike as absent.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.OperationsPro;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.OperationsPro;

/// <summary>
/// Reads the unzipped OperationsPro XML files (Operations.xml,
/// OperationsLocationRoster.xml, OperationsCarRoster.xml, OperationsEngineRoster.xml,
/// OperationsTrainRoster.xml, OperationsRouteRoster.xml) and projects them into
/// <see cref="OperationsProDataSet"/>.
///
/// This is an additive importer only. It parses what is present, preserves
/// every source attribute in the raw-attributes dictionaries so future
/// work can round-trip fields this slice doesn't model yet, and skips a
/// malformed element rather than refusing the whole scenario.
/// </summary>
public class OperationsProXmlParserService : IOperationsProXmlParserService
{
    /// <summary>
    /// These names are compared with the base file name of each supplied path, ignoring case.
    /// </summary>
    private const string OperationsFile = "Operations.xml";
    private const string LocationRosterFile = "OperationsLocationRoster.xml";
    private const string CarRosterFile = "OperationsCarRoster.xml";
    private const string EngineRosterFile = "OperationsEngineRoster.xml";
    private const string TrainRosterFile = "OperationsTrainRoster.xml";
    private const string RouteRosterFile = "OperationsRouteRoster.xml";

    private readonly ILogger<OperationsProXmlParserService> _logger;

    public OperationsProXmlParserService(ILogger<OperationsProXmlParserService> logger)
    {
        _logger = logger;
    }

    public async Task<OperationsProDataSet> ParseAsync(
        IReadOnlyDictionary<string, Stream> files,
        CancellationToken cancellationToken = default)
    {
        // The result collects warnings from loading and parsing alike. Success is decided only
        // after every file has been attempted.
        var result = new OperationsProDataSet();

        // Case-insensitive lookup by base file name.
        var byName = new Dictionary<string, Stream>(StringComparer.OrdinalIgnoreCase);
        // Path.GetFileName drops any directory part, so "export/Operations.xml" still matches. A
        // path ending in a separator yields an empty name and is skipped. When two paths share a
        // base name, the later one replaces the earlier.
        foreach (var (path, stream) in files)
        {
            var fileName = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(fileName))
                continue;
            byName[fileName] = stream;
        }

        // The files are loaded one after another. Each missing or unparseable file adds a warning,
        // so a partial upload can still succeed while carrying warnings for the absent files.
        var operations = await LoadAsync(byName, OperationsFile, result, cancellationToken);
        var locationRoster = await LoadAsync(byName, LocationRosterFile, result, cancellationToken);
        var carRoster = await LoadAsync(byName, CarRosterFile, result, cancellationToken);
        var engineRoster = await LoadAsync(byName, EngineRosterFile, result, cancellationToken);
        var trainRoster = await LoadAsync(byName, TrainRosterFile, result, cancellationToken);
        var routeRoster = await LoadAsync(byName, RouteRosterFile, result, cancellationToken);

        result.FilesPresent.Operations = operations != null;
        result.FilesPresent.LocationRoster = locationRoster != null;
        result.FilesPresent.CarRoster = carRoster != null;
        result.FilesPresent.EngineRoster = engineRoster != null;
        result.FilesPresent.TrainRoster = trainRoster != null;
        result.FilesPresent.RouteRoster = routeRoster != null;

        // The call fails only when all six files are absent or unreadable. The per-file warnings
        // added by LoadAsync stay in the result alongside the error message.
        if (operations == null && locationRoster == null && carRoster == null && engineRoster == null &&
            trainRoster == null && routeRoster == null)
        {
            result.Success = false;
            result.ErrorMessage = "No recognizable OperationsPro XML files were supplied.";
            return result;
        }

        // A null element (file absent or unparseable) never reaches a parser.
        if (operations != null) ParseSettings(operations, result);
        if (locationRoster != null) ParseLocations(locationRoster, result);
        if (carRoster != null) ParseCars(carRoster, result);
        if (engineRoster != null) ParseEngines(engineRoster, result);
        if (trainRoster != null) ParseTrains(trainRoster, result);
        if (routeRoster != null) ParseRoutes(routeRoster, result);

        // Success means at least one file loaded, even if every element inside it was skipped as
        // malformed.
        result.Success = true;
        return result;
    }

    private async Task<XElement?> LoadAsync(
        IReadOnlyDictionary<string, Stream> byName,
        string fileName,
        OperationsProDataSet result,
        CancellationToken cancellationToken)
    {
        // A null stream under a matching name is treated the same as a missing file.
        if (!byName.TryGetValue(fileName, out var stream) || stream == null)
        {
            result.Warnings.Add($"{fileName} not present in the supplied OperationsPro files.");
            return null;
        }

        try
        {
            // Seekable streams are rewound so that a stream already read elsewhere parses from the
            // start. A non-seekable stream is read from wherever it currently stands. The stream
            // is not disposed here.
            if (stream.CanSeek)
                stream.Position = 0;
            // An empty or non-XML stream throws here and ends up in the catch below. Because every
            // exception type is caught, cancellation also becomes a warning and a null root.
            var doc = await XDocument.LoadAsync(stream, LoadOptions.None, cancellationToken);
            return doc.Root;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse OperationsPro file {FileName}: {Error}", fileName, ex.Message);
            result.Warnings.Add($"{fileName} could not be parsed as XML and was skipped: {ex.Message}");
            return null;
        }
    }

    // ---- Operations.xml ----------------------------------------------------

    private static void ParseSettings(XElement root, OperationsProDataSet result)
    {
        // Settings is filled in place on the existing result object. Fields whose attributes are
        // missing stay null.
        var settings = result.Settings;

        // Root wrapper is typically <operations>; some exports rename it.
        var opsEl = root.Element("operations") ?? root;

        var settingsEl = opsEl.Element("settings");
        if (settingsEl != null)
        {
            // Every attribute is copied before the typed fields are read, keyed by local name. If
            // two attributes share a local name, the later one overwrites the earlier.
            foreach (var attr in settingsEl.Attributes())
                settings.RawSettingsAttributes[attr.Name.LocalName] = attr.Value;

            settings.YearModeled = Attr(settingsEl, "yearModeled");
            settings.ScaleCode = Attr(settingsEl, "scale");
            settings.LengthUnit = Attr(settingsEl, "lengthUnit");
            // AttrInt yields null for non-integer text, so "40 cars" or "4.5" both leave
            // MaxEngines null.
            settings.MaxEngines = AttrInt(settingsEl, "maxEngines");
            settings.MaxTrainLength = AttrInt(settingsEl, "trainLength");
        }

        // Attr accepts a null element, so a missing <owner> or <setup> simply leaves these fields
        // null.
        settings.Owner = Attr(opsEl.Element("owner"), "name");
        settings.Comment = Attr(opsEl.Element("setup"), "comment");
    }

    // ---- OperationsLocationRoster.xml --------------------------------------

    private void ParseLocations(XElement root, OperationsProDataSet result)
    {
        // If the root holds <locations> directly, the root is used. Otherwise the code descends
        // into an <operations> child when one exists, and falls back to the root. Schedules are
        // looked up under the same container.
        var contentEl = root.Element("locations") != null
            ? root
            : (root.Element("operations") ?? root);

        var locationsEl = contentEl.Element("locations");
        if (locationsEl == null)
        {
            result.Warnings.Add("OperationsLocationRoster.xml has no <locations> element.");
            // Schedules are still parsed when there are no locations, so a file with only
            // <schedules> still contributes them.
            ParseSchedules(contentEl, result);
            return;
        }

        foreach (var locEl in locationsEl.Elements("location"))
        {
            try
            {
                // A missing id or name becomes an empty string, not null. A blank name is repaired
                // after the tracks are read.
                var location = new OperationsProLocation
                {
                    Id = Attr(locEl, "id") ?? string.Empty,
                    Name = Attr(locEl, "name") ?? string.Empty,
                    DirectionBitmask = AttrInt(locEl, "dir"),
                    Comment = Attr(locEl, "comment"),
                    RawAttributes = RawAttributes(locEl),
                    AcceptedCarTypes = CarTypeList(locEl.Element("types")),
                };

                // Tracks are kept in document order. An exception in any track abandons the whole
                // location.
                foreach (var trackEl in locEl.Elements("track"))
                {
                    var track = new OperationsProTrack
                    {
                        Id = Attr(trackEl, "id") ?? string.Empty,
                        Name = Attr(trackEl, "name") ?? string.Empty,
                        // Accept either trackType or locType for the track type.
                        TrackType = Attr(trackEl, "trackType") ?? Attr(trackEl, "locType") ?? string.Empty,
                        Length = AttrInt(trackEl, "length"),
                        Moves = AttrInt(trackEl, "moves"),
                        DirectionBitmask = AttrInt(trackEl, "dir"),
                        ScheduleId = Attr(trackEl, "scheduleId"),
                        ScheduleName = Attr(trackEl, "schedule"),
                        ScheduleMode = AttrInt(trackEl, "scheduleMode"),
                        RawAttributes = RawAttributes(trackEl),
                        AcceptedCarTypes = CarTypeList(trackEl.Element("types")),
                        AcceptedCarLoads = CarLoadList(trackEl.Element("carLoads")),
                    };
                    location.Tracks.Add(track);

                    // A track that references a schedule creates a stub with only Id and Name,
                    // unless a schedule with that Id already exists. For example, two tracks both
                    // using scheduleId "7" produce one stub. The search is linear over all
                    // schedules found so far.
                    if (!string.IsNullOrWhiteSpace(track.ScheduleId) &&
                        !result.Schedules.Any(s => s.Id == track.ScheduleId))
                    {
                        result.Schedules.Add(new OperationsProSchedule
                        {
                            Id = track.ScheduleId!,
                            Name = track.ScheduleName ?? string.Empty,
                        });
                    }
                }

                // The fallback name uses the id when there is one. For example, id "12" with no
                // name becomes "Location 12", and a location with neither becomes "Unnamed
                // Location".
                if (string.IsNullOrWhiteSpace(location.Name))
                {
                    var fallbackName = string.IsNullOrWhiteSpace(location.Id)
                        ? "Unnamed Location"
                        : $"Location {location.Id}";
                    result.Warnings.Add(
                        $"Location id='{location.Id}' has no name; imported as '{fallbackName}' " +
                        $"with {location.Tracks.Count} track(s).");
                    location.Name = fallbackName;
                }

                // The location is added only after all of its tracks parsed, so a failure drops it
                // entirely.
                result.Locations.Add(location);
            }
            catch (Exception ex)
            {
                // Schedule stubs already added by this location's tracks remain in the result even
                // though the location itself is skipped.
                result.Warnings.Add("Skipped a malformed <location> element: " + ex.Message);
                _logger.LogWarning(ex, "Skipped malformed OperationsPro location element");
            }
        }

        ParseSchedules(contentEl, result);
    }

    private void ParseSchedules(XElement contentEl, OperationsProDataSet result)
    {
        var schedulesEl = contentEl.Element("schedules");
        if (schedulesEl == null)
            return;

        foreach (var schedEl in schedulesEl.Elements("schedule"))
        {
            try
            {
                var id = Attr(schedEl, "id") ?? string.Empty;
                var name = Attr(schedEl, "name") ?? string.Empty;

                // A <schedule> merges into an existing entry with the same Id, such as a track
                // stub, instead of adding a duplicate. Schedules with no id all share the empty Id
                // and merge with one another.
                var schedule = result.Schedules.FirstOrDefault(s => s.Id == id);
                if (schedule == null)
                {
                    schedule = new OperationsProSchedule { Id = id };
                    result.Schedules.Add(schedule);
                }
                // A blank name does not overwrite the name a stub got from its track.
                if (!string.IsNullOrWhiteSpace(name))
                    schedule.Name = name;
                // Comment and the raw attributes are replaced on every match, so a later duplicate
                // <schedule> wins for these fields.
                schedule.Comment = Attr(schedEl, "comment");
                schedule.RawAttributes = RawAttributes(schedEl);

                // Clearing the items makes a repeated schedule id replace the earlier item list
                // rather than append to it.
                schedule.Items.Clear();
                foreach (var itemEl in schedEl.Elements("item"))
                {
                    // Sequence prefers sequenceId and falls back to order when sequenceId is
                    // missing or not an integer. A sequenceId of "3" with an order of "5" gives 3.
                    schedule.Items.Add(new OperationsProScheduleItem
                    {
                        Id = Attr(itemEl, "id") ?? string.Empty,
                        Sequence = AttrInt(itemEl, "sequenceId") ?? AttrInt(itemEl, "order"),
                        CarType = Attr(itemEl, "type"),
                        ReceiveLoad = Attr(itemEl, "load"),
                        ShipLoad = Attr(itemEl, "ship"),
                        Road = Attr(itemEl, "road"),
                        Count = AttrInt(itemEl, "count"),
                        WaitCycles = AttrInt(itemEl, "wait"),
                        DestinationLocationId = Attr(itemEl, "destinationId"),
                        RawAttributes = RawAttributes(itemEl),
                    });
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Skipped a malformed <schedule> element: " + ex.Message);
                _logger.LogWarning(ex, "Skipped malformed OperationsPro schedule element");
            }
        }
    }

    // ---- OperationsCarRoster.xml -------------------------------------------

    private void ParseCars(XElement root, OperationsProDataSet result)
    {
        // This accepts either a root that wraps <cars> or a root whose own children are <car>
        // elements.
        var carsEl = root.Element("cars") ?? root;
        foreach (var carEl in carsEl.Elements("car"))
        {
            try
            {
                // TrackId is read from the secLocationId attribute. The flags are true only for
                // text that bool.TryParse accepts as true, so "yes" or "1" give false.
                var car = new OperationsProCar
                {
                    Id = Attr(carEl, "id") ?? string.Empty,
                    RoadName = Attr(carEl, "roadName") ?? string.Empty,
                    RoadNumber = Attr(carEl, "roadNumber") ?? string.Empty,
                    Type = Attr(carEl, "type") ?? string.Empty,
                    Length = AttrInt(carEl, "length"),
                    Color = Attr(carEl, "color"),
                    Weight = Attr(carEl, "weight"),
                    WeightTons = Attr(carEl, "weightTons"),
                    Load = Attr(carEl, "load"),
                    Owner = Attr(carEl, "owner"),
                    Built = Attr(carEl, "built"),
                    Kernel = Attr(carEl, "kernel"),
                    IsCaboose = AttrBool(carEl, "caboose"),
                    HasFred = AttrBool(carEl, "fred"),
                    IsPassenger = AttrBool(carEl, "passenger"),
                    LocationId = Attr(carEl, "locationId"),
                    TrackId = Attr(carEl, "secLocationId"),
                    RawAttributes = RawAttributes(carEl),
                };
                // A car is added only when its whole initializer completes.
                result.Cars.Add(car);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Skipped a malformed <car> element: " + ex.Message);
                _logger.LogWarning(ex, "Skipped malformed OperationsPro car element");
            }
        }
    }

    // ---- OperationsEngineRoster.xml ----------------------------------------

    private void ParseEngines(XElement root, OperationsProDataSet result)
    {
        // Like cars, this accepts either a wrapping <engines> element or <engine> children
        // directly under the root.
        var enginesEl = root.Element("engines") ?? root;
        foreach (var engEl in enginesEl.Elements("engine"))
        {
            try
            {
                // Weight, horsepower and consist are kept as raw strings. Length and the B-unit
                // flag are the only typed values.
                var engine = new OperationsProEngine
                {
                    Id = Attr(engEl, "id") ?? string.Empty,
                    RoadName = Attr(engEl, "roadName") ?? string.Empty,
                    RoadNumber = Attr(engEl, "roadNumber") ?? string.Empty,
                    Type = Attr(engEl, "type") ?? string.Empty,
                    Model = Attr(engEl, "model"),
                    Length = AttrInt(engEl, "length"),
                    WeightTons = Attr(engEl, "weightTons"),
                    HorsePower = Attr(engEl, "hp"),
                    Owner = Attr(engEl, "owner"),
                    Built = Attr(engEl, "built"),
                    Consist = Attr(engEl, "consist"),
                    IsBUnit = AttrBool(engEl, "bUnit"),
                    LocationId = Attr(engEl, "locationId"),
                    TrackId = Attr(engEl, "secLocationId"),
                    RawAttributes = RawAttributes(engEl),
                };
                result.Engines.Add(engine);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Skipped a malformed <engine> element: " + ex.Message);
                _logger.LogWarning(ex, "Skipped malformed OperationsPro engine element");
            }
        }
    }

    // ---- OperationsTrainRoster.xml ----------------------------------------

    private void ParseTrains(XElement root, OperationsProDataSet result)
    {
        // Unlike cars and engines, <trains> must be a direct child of the root. A root that is
        // itself <trains> produces this warning and no trains.
        var trainsEl = root.Element("trains");
        if (trainsEl == null)
        {
            result.Warnings.Add("OperationsTrainRoster.xml has no <trains> element.");
            return;
        }

        foreach (var trainEl in trainsEl.Elements("train"))
        {
            try
            {
                // Without a <route> child, routeEl is null, and Attr then leaves RouteId and
                // RouteName null.
                var routeEl = trainEl.Element("route");
                var train = new OperationsProTrain
                {
                    Id = Attr(trainEl, "id") ?? string.Empty,
                    Name = Attr(trainEl, "name") ?? string.Empty,
                    Description = Attr(trainEl, "description"),
                    DepartHour = Attr(trainEl, "departHour"),
                    DepartMinute = Attr(trainEl, "departMinute"),
                    NumberEngines = Attr(trainEl, "numberEngines"),
                    EngineRoad = Attr(trainEl, "engineRoad"),
                    EngineModel = Attr(trainEl, "engineModel"),
                    CabooseRoad = Attr(trainEl, "cabooseRoad"),
                    Requires = AttrInt(trainEl, "requires"),
                    Comment = Attr(trainEl, "comment"),
                    RouteId = Attr(routeEl, "id"),
                    RouteName = Attr(routeEl, "name"),
                    AcceptedCarTypes = CarTypeList(trainEl.Element("types")),
                    RawAttributes = RawAttributes(trainEl),
                };
                result.Trains.Add(train);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Skipped a malformed <train> element: " + ex.Message);
                _logger.LogWarning(ex, "Skipped malformed OperationsPro train element");
            }
        }
    }

    // ---- OperationsRouteRoster.xml ----------------------------------------

    private void ParseRoutes(XElement root, OperationsProDataSet result)
    {
        // As with trains, <routes> must be a direct child of the root.
        var routesEl = root.Element("routes");
        if (routesEl == null)
        {
            result.Warnings.Add("OperationsRouteRoster.xml has no <routes> element.");
            return;
        }

        foreach (var routeEl in routesEl.Elements("route"))
        {
            try
            {
                var route = new OperationsProRoute
                {
                    Id = Attr(routeEl, "id") ?? string.Empty,
                    Name = Attr(routeEl, "name") ?? string.Empty,
                    Comment = Attr(routeEl, "comment"),
                    RawAttributes = RawAttributes(routeEl),
                };

                // Stops are kept in document order. The Sequence value is stored but the stops are
                // not sorted by it.
                foreach (var locEl in routeEl.Elements("location"))
                {
                    // Pickups and Drops are true only for "yes" in any case. A missing attribute
                    // or any other text gives false.
                    route.Locations.Add(new OperationsProRouteLocation
                    {
                        Id = Attr(locEl, "id") ?? string.Empty,
                        Name = Attr(locEl, "name") ?? string.Empty,
                        Sequence = AttrInt(locEl, "sequenceId") ?? AttrInt(locEl, "order"),
                        LocationId = Attr(locEl, "locationId"),
                        TrainDirection = AttrInt(locEl, "trainDirection"),
                        MaxTrainLength = AttrInt(locEl, "maxTrainLength"),
                        MaxCarMoves = AttrInt(locEl, "maxCarMoves"),
                        Grade = Attr(locEl, "grade"),
                        Pickups = AttrYesNo(locEl, "pickups"),
                        Drops = AttrYesNo(locEl, "drops"),
                        Comment = Attr(locEl, "comment"),
                        RawAttributes = RawAttributes(locEl),
                    });
                }

                result.Routes.Add(route);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Skipped a malformed <route> element: " + ex.Message);
                _logger.LogWarning(ex, "Skipped malformed OperationsPro route element");
            }
        }
    }

    // ---- Shared attribute helpers -------------------------------------------

    private static string? Attr(XElement? el, string name)
    {
        // The attribute is looked up without a namespace. Empty text is mapped to null so that
        // callers' "?? string.Empty" fallbacks apply equally to missing and empty values.
        var value = el?.Attribute(name)?.Value;
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// For example, "42" gives 42, while "4.5", "" or a missing attribute give null.
    /// </summary>
    private static int? AttrInt(XElement? el, string name) =>
        int.TryParse(Attr(el, name), out var value) ? value : null;

    /// <summary>
    /// Unparseable or missing text gives false, the same as an explicit "false".
    /// </summary>
    private static bool AttrBool(XElement? el, string name) =>
        bool.TryParse(Attr(el, name), out var value) && value;

    private static bool AttrYesNo(XElement? el, string name) =>
        string.Equals(Attr(el, name), "yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ToDictionary throws when two attributes share a local name under different namespaces. Each
    /// caller runs inside a try/catch, so such an element is skipped with a warning.
    /// </summary>
    private static Dictionary<string, string> RawAttributes(XElement el) =>
        el.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);

    /// <summary>
    /// Only direct &lt;carType&gt; children are read. Blank names are dropped, while duplicates and
    /// document order are kept, and a missing &lt;types&gt; element gives an empty list rather than
    /// null.
    /// </summary>
    private static List<string> CarTypeList(XElement? typesEl) =>
        typesEl == null
            ? new List<string>()
            : typesEl.Elements("carType")
                .Select(e => e.Attribute("name")?.Value)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .ToList();

    /// <summary>
    /// Same rules as CarTypeList, applied to the &lt;carLoad&gt; children of &lt;carLoads&gt;.
    /// </summary>
    private static List<string> CarLoadList(XElement? loadsEl) =>
        loadsEl == null
            ? new List<string>()
            : loadsEl.Elements("carLoad")
                .Select(e => e.Attribute("name")?.Value)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .ToList();
}
