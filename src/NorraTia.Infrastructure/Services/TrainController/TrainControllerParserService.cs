/*
 * Turns a TrainController layout file stream into a TrainControllerParseResult through a fixed
 * sequence of binary pipeline stages and then a series of section extractors. Only a failed
 * container read stops the parse. Stages 2–6 each fall back to an empty list and record a warning,
 * so later stages still run, possibly on empty input. The stage outputs are bundled into one
 * MfcParseContext that every extractor reads from. Each extractor writes its own result property
 * inside RunExtractor, so one failing section does not block the rest. The parse ends by adding
 * signal configs from switchboard elements and filling in the summary counts.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services.TrainController.Extractors;
using NorraTia.Infrastructure.Services.TrainController.Models;
using NorraTia.Infrastructure.Services.TrainController.Pipeline;

namespace NorraTia.Infrastructure.Services.TrainController;

/// <summary>
/// Creates one instance of each pipeline stage and extractor when the service is constructed and
/// reuses them on every ParseYrrgFileAsync call made on this service instance.
/// </summary>
public class TrainControllerParserService : ITrainControllerParserService
{
    private readonly ILogger<TrainControllerParserService> _logger;

    // Pipeline stage instances
    private readonly YrrgContainerReader _containerReader = new();
    private readonly MfcClassScanner _classScanner = new();
    private readonly TlvBlockExtractor _blockExtractor = new();
    private readonly GuidInventoryScanner _guidScanner = new();
    private readonly ObjectAssembler _objectAssembler = new();
    private readonly RollingStockClassifier _classifier = new();

    // Extractor instances
    private readonly RollingStockExtractor _rollingStockExtractor = new();
    private readonly ScheduleExtractor _scheduleExtractor = new();
    private readonly BlockExtractor _blockDomainExtractor = new();
    private readonly FacilityExtractor _facilityExtractor = new();
    private readonly SwitchboardExtractor _switchboardExtractor = new();
    private readonly ConsistExtractor _consistExtractor = new();
    private readonly VariableExtractor _variableExtractor = new();
    private readonly TrainGroupExtractor _trainGroupExtractor = new();
    private readonly TurnoutConfigExtractor _turnoutConfigExtractor = new();
    private readonly SignalConfigExtractor _signalConfigExtractor = new();
    private readonly FeedbackWiringExtractor _feedbackWiringExtractor = new();
    /// <summary>
    /// Unlike most extractors, this reader takes the raw binary data and the warnings list
    /// directly, not the parse context.
    /// </summary>
    private readonly YrrgConnectionReader _rleConnectionReader = new();
    private readonly RoutePathExtractor _routePathExtractor = new();
    private readonly ConnectorExtractor _connectorExtractor = new();
    private readonly TurntableExtractor _turntableExtractor = new();
    private readonly HiddenYardConfigExtractor _hiddenYardConfigExtractor = new();
    private readonly SpeedLimitExtractor _speedLimitExtractor = new();
    private readonly CargoExtractor _cargoExtractor = new();
    private readonly BoosterConfigExtractor _boosterConfigExtractor = new();
    private readonly CabinetExtractor _cabinetExtractor = new();
    private readonly CrossingGateExtractor _crossingGateExtractor = new();
    private readonly VirtualContactExtractor _virtualContactExtractor = new();
    private readonly BlockAssignmentExtractor _blockAssignmentExtractor = new();
    private readonly CounterExtractor _counterExtractor = new();

    public TrainControllerParserService(ILogger<TrainControllerParserService> logger)
    {
        _logger = logger;
    }

    public async Task<TrainControllerParseResult> ParseYrrgFileAsync(
        Stream fileStream,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        // Timing starts before the container read, so the elapsed time in the final log covers the
        // whole parse.
        var sw = Stopwatch.StartNew();
        var result = new TrainControllerParseResult();

        // === Stage 1: Container Read ===
        ContainerResult containerResult;
        try
        {
            // The BinaryData produced here is the input to every later stage. FileSizeBytes
            // records the uncompressed size reported by the reader, not the length of the incoming
            // stream.
            containerResult = await _containerReader.ReadAsync(fileStream, cancellationToken);
            result.FileInfo = new TrainControllerFileInfo
            {
                FileName = fileName,
                FileSizeBytes = containerResult.UncompressedSizeBytes,
                ParsedAt = DateTime.UtcNow,
                ContainerFormat = containerResult.Format.ToString()
            };

            _logger.LogInformation(
                "TC Parser: {FileName} - {Format}, {Size:N0} bytes uncompressed",
                fileName, containerResult.Format, containerResult.UncompressedSizeBytes);
        }
        catch (Exception ex)
        {
            // This is the only stage whose failure ends the parse. The result goes back with
            // Success false, an error message, and no FileInfo or extracted sections filled in.
            _logger.LogError(ex, "TC Parser: Stage 1 (container read) failed for {FileName}", fileName);
            result.Success = false;
            result.ErrorMessage = $"Failed to read container: {ex.Message}";
            return result;
        }

        // === Stage 2: MFC Class Scanner ===
        var classMap = new List<MfcClassDefinition>();
        try
        {
            // If the scan throws, classMap stays empty. Version detection is then skipped, and the
            // stages below receive an empty class map instead of stopping.
            classMap = _classScanner.Scan(containerResult.BinaryData);
            _logger.LogInformation("TC Parser: Found {Count} MFC class definitions", classMap.Count);
        }
        catch (Exception ex)
        {
            var msg = $"Stage 2 (MFC class scan) failed: {ex.Message}";
            result.Warnings.Add(msg);
            _logger.LogWarning(ex, "TC Parser: {Warning}", msg);
        }

        // === Version / Architecture Detection ===
        // Derived from the binary's class definitions.
        if (classMap.Count > 0)
        {
            // FileInfo is set at this point because Stage 1 must have succeeded to get here. The
            // detector writes its findings straight into that object.
            DetectTcVersionAndArchitecture(classMap, containerResult.BinaryData.Length, result.FileInfo);
        }

        // === Stage 3: TLV Block Extractor ===
        var blocks = new List<TlvBlock>();
        try
        {
            // Block extraction depends on the class map. After a Stage 2 failure it runs with an
            // empty list, and what it finds then depends on the extractor.
            blocks = _blockExtractor.Extract(containerResult.BinaryData, classMap);
            _logger.LogInformation("TC Parser: Extracted {Count} TLV blocks", blocks.Count);
        }
        catch (Exception ex)
        {
            var msg = $"Stage 3 (TLV block extraction) failed: {ex.Message}";
            result.Warnings.Add(msg);
            _logger.LogWarning(ex, "TC Parser: {Warning}", msg);
        }

        // === Stage 4: Rolling Stock Classifier ===
        var classified = new List<ClassifiedItem>();
        try
        {
            classified = _classifier.Classify(blocks, classMap);
            // Only items flagged IsRollingStock are counted for the log. The total includes every
            // classified block.
            var rsCount = classified.Count(i => i.IsRollingStock);
            _logger.LogInformation(
                "TC Parser: Classified {RS} rolling stock out of {Total} blocks",
                rsCount, classified.Count);
        }
        catch (Exception ex)
        {
            var msg = $"Stage 4 (classification) failed: {ex.Message}";
            result.Warnings.Add(msg);
            _logger.LogWarning(ex, "TC Parser: {Warning}", msg);
        }

        // === Stage 5: GUID Inventory Scanner ===
        var guidInventory = new List<(int Offset, string Guid)>();
        try
        {
            // The GUID scan reads the raw binary data only, so it does not depend on whether
            // Stages 2–4 succeeded.
            guidInventory = _guidScanner.Scan(containerResult.BinaryData);
            // Unique GUIDs are counted by distinct string value. The same GUID found at two
            // offsets counts twice in Total but once in Unique.
            var unique = guidInventory.Select(g => g.Guid).Distinct().Count();
            _logger.LogInformation(
                "TC Parser: Found {Total} GUID references ({Unique} unique)",
                guidInventory.Count, unique);
        }
        catch (Exception ex)
        {
            var msg = $"Stage 5 (GUID inventory) failed: {ex.Message}";
            result.Warnings.Add(msg);
            _logger.LogWarning(ex, "TC Parser: {Warning}", msg);
        }

        // === Stage 6: MFC Object Assembler ===
        var assembledObjects = new List<MfcAssembledObject>();
        try
        {
            // Assembly uses both the class map and the GUID inventory, so Stage 5 has to run
            // before this stage. The counts logged below are only diagnostics and do not affect
            // the result.
            assembledObjects = _objectAssembler.Assemble(containerResult.BinaryData, classMap, guidInventory);
            var named = assembledObjects.Count(o => o.Name != null);
            var withGuid = assembledObjects.Count(o => o.Guid != null);
            var withDcc = assembledObjects.Count(o => o.DccAddress != null);
            _logger.LogInformation(
                "TC Parser: Assembled {Total} objects ({Names} named, {Guids} with GUID, {Dcc} with DCC)",
                assembledObjects.Count, named, withGuid, withDcc);
        }
        catch (Exception ex)
        {
            var msg = $"Stage 6 (object assembly) failed: {ex.Message}";
            result.Warnings.Add(msg);
            _logger.LogWarning(ex, "TC Parser: {Warning}", msg);
        }

        // === Build Parse Context ===
        var context = new MfcParseContext
        {
            BinaryData = containerResult.BinaryData,
            ClassMap = classMap,
            Blocks = blocks,
            ClassifiedItems = classified,
            ContainerInfo = containerResult,
            AssembledObjects = assembledObjects,
            GuidInventory = guidInventory
        };

        // === Extract rolling stock (must run first) ===
        RunExtractor("RollingStock", () =>
        {
            // TotalItemsFound is set inside the same action, so if the roster extraction throws,
            // it keeps its default value.
            result.RosterItems = _rollingStockExtractor.Extract(context);
            result.TotalItemsFound = result.RosterItems.Count;
        }, result);

        // === Extract all configuration sections ===
        RunExtractor("Schedule", () => { result.Schedules = _scheduleExtractor.Extract(context); }, result);
        // Each of these calls assigns exactly one result property. When an extractor throws, that
        // property keeps whatever the TrainControllerParseResult constructor gave it, and a
        // warning is added.
        RunExtractor("Block", () => { result.Blocks = _blockDomainExtractor.Extract(context); }, result);
        RunExtractor("Facility", () => { result.Facilities = _facilityExtractor.Extract(context); }, result);
        RunExtractor("Switchboard", () => { result.SwitchboardSummary = _switchboardExtractor.Extract(context); }, result);
        RunExtractor("Consist", () => { result.Consists = _consistExtractor.Extract(context); }, result);
        RunExtractor("Variable", () => { result.Variables = _variableExtractor.Extract(context); }, result);
        RunExtractor("TrainGroup", () => { result.TrainGroups = _trainGroupExtractor.Extract(context); }, result);
        RunExtractor("TurnoutConfig", () => { result.TurnoutConfigs = _turnoutConfigExtractor.Extract(context); }, result);
        RunExtractor("SignalConfig", () => { result.SignalConfigs = _signalConfigExtractor.Extract(context); }, result);
        RunExtractor("FeedbackWiring", () => { result.FeedbackWirings = _feedbackWiringExtractor.Extract(context); }, result);

        // RLE accessory addresses: read from the connection records and mapped into
        // lightweight turnout configs and feedback wirings.
        RunExtractor("RleAccessoryAddresses", () =>
        {
            // The connection reader appends its own non-fatal problems to result.Warnings while it
            // reads, in addition to any failure RunExtractor catches.
            var rleBlockWiringResult = _rleConnectionReader.Read(context.BinaryData, result.Warnings);
            // The mapper splits the connection data into two lists. These are stored separately
            // from the TurnoutConfigs and FeedbackWirings filled in above, not merged into them.
            var (rleTurnoutConfigs, rleFeedbackWirings) = YrrgAccessoryMapper.Map(rleBlockWiringResult);
            result.RleTurnoutConfigs = rleTurnoutConfigs;
            result.RleFeedbackWirings = rleFeedbackWirings;
        }, result);

        // RoutePath also receives the shared warnings list, so its messages appear next to the
        // stage and extractor warnings.
        RunExtractor("RoutePath", () => { result.RoutePaths = _routePathExtractor.Extract(context, result.Warnings); }, result);
        RunExtractor("Connector", () => { result.ConnectorPairs = _connectorExtractor.Extract(context); }, result);
        RunExtractor("Turntable", () => { result.TurntableConfigs = _turntableExtractor.Extract(context); }, result);
        RunExtractor("HiddenYardConfig", () => { result.HiddenYardConfigs = _hiddenYardConfigExtractor.Extract(context); }, result);
        RunExtractor("SpeedLimit", () => { _speedLimitExtractor.Extract(context); }, result);
        RunExtractor("Cargo", () => { result.CargoConfigs = _cargoExtractor.Extract(context); }, result);
        RunExtractor("BoosterConfig", () => { result.BoosterConfigs = _boosterConfigExtractor.Extract(context); }, result);
        RunExtractor("Cabinet", () => { result.CabinetConfigs = _cabinetExtractor.Extract(context); }, result);
        RunExtractor("CrossingGate", () => { result.CrossingGateConfigs = _crossingGateExtractor.Extract(context); }, result);
        RunExtractor("VirtualContact", () => { result.VirtualContacts = _virtualContactExtractor.Extract(context); }, result);
        RunExtractor("BlockAssignment", () => { result.BlockAssignments = _blockAssignmentExtractor.Extract(context); }, result);
        RunExtractor("Counter", () => { result.CounterConfigs = _counterExtractor.Extract(context); }, result);

        // === Cross-source enrichment ===
        // Signal heads defined as switchboard elements are added to the signal
        // configs where no config exists yet at the same grid position.
        EnrichSignalConfigsFromSwitchboard(result);

        // === Split Variables vs Macros ===
        result.VariableCount = result.Variables.Count(v => !v.IsMacro);
        // Variables and macros are two parts of the same list, split by IsMacro. VariableCount
        // plus MacroCount therefore equals the size of Variables.
        result.MacroCount = result.Variables.Count(v => v.IsMacro);

        // === Timetable Count ===
        result.TimetableCount = result.Schedules.Count;

        // === Unclassified Count ===
        result.UnclassifiedCount = classified.Count(i => i.IsRollingStock && i.Tier == ClassificationTier.Unclassified);
        // The count comes from the Stage 4 output. If classification failed, that list is empty
        // and the count is 0, so no warning is raised here.
        if (result.UnclassifiedCount > 0)
        {
            // The same message goes to ClassificationWarnings and to the general Warnings list, so
            // callers that read either list see it.
            var msg = $"{result.UnclassifiedCount} items could not be classified (Tier=Unclassified)";
            result.ClassificationWarnings.Add(msg);
            result.Warnings.Add(msg);
            _logger.LogWarning("TC Parser: {Warning}", msg);
        }

        // Success is true whenever the container read succeeded, even if stages or extractors
        // added warnings. Callers need to check Warnings to find partial results.
        result.Success = true;

        sw.Stop();
        // Locomotives and cars are both counted from RosterItems, split by IsCar. Variables and
        // macros use the counts computed above.
        _logger.LogInformation(
            "TC Parser: Completed in {ElapsedMs}ms - {Locos} locos, {Cars} cars, {Schedules} schedules, {Blocks} blocks, {Facilities} facilities, {Consists} consists, {Variables} variables, {Macros} macros, {Groups} groups",
            sw.ElapsedMilliseconds,
            result.RosterItems.Count(r => !r.IsCar),
            result.RosterItems.Count(r => r.IsCar),
            result.Schedules.Count,
            result.Blocks.Count,
            result.Facilities.Count,
            result.Consists.Count,
            result.VariableCount,
            result.MacroCount,
            result.TrainGroups.Count);

        return result;
    }

    /// <summary>
    /// Runs a config extractor, catching exceptions and adding warnings
    /// instead of failing the entire parse.
    /// </summary>
    private void RunExtractor(string extractorName, Action extractAction, TrainControllerParseResult result)
    {
        // The action runs synchronously on the calling thread. Any exception it throws, including
        // one from the property assignment inside the lambda, becomes a warning of the form "Name
        // extractor failed: message".
        try
        {
            extractAction();
        }
        catch (Exception ex)
        {
            var msg = $"{extractorName} extractor failed: {ex.Message}";
            result.Warnings.Add(msg);
            _logger.LogWarning(ex, "TC Parser: {Warning}", msg);
        }
    }

    /// <summary>
    /// Walks the parsed switchboard elements and adds SignalConfig entries for
    /// any that aren't already represented. Combination heads (Hp0Hp1 / Hp0Hp1Hp2)
    /// are added too, tagged by their signal type.
    /// </summary>
    private void EnrichSignalConfigsFromSwitchboard(TrainControllerParseResult result)
    {
        // Key includes SwitchboardIndex because each switchboard has its own
        // grid space — (1,1) on one board is unrelated to (1,1) on another.
        var existing = new HashSet<(int Col, int Row, int Board)>(
            result.SignalConfigs.Select(s => (s.GridCol, s.GridRow, s.SwitchboardIndex)));

        // Only element types with an entry in SwitchboardSignalTypeMap qualify, which means the
        // five relay types listed there. All other switchboard elements are ignored.
        var candidates = result.SwitchboardSummary.Elements
            .Where(e => SwitchboardSignalTypeMap.ContainsKey(e.ElementType))
            .ToList();

        var added = 0;
        // Elements are handled in the order they appear in the switchboard summary. When two
        // qualifying elements share a cell, the first one wins.
        foreach (var elem in candidates)
        {
            // Matched by FromCol/FromRow.
            var key = (elem.FromCol, elem.FromRow, elem.SwitchboardIndex);
            // HashSet.Add both checks for the key and records it. With an existing config at
            // (3,5,board 0), an element there is skipped. With two new elements at (4,2,board 1),
            // the first is added and the second is skipped.
            if (!existing.Add(key)) continue; // already covered by an existing signal config

            // The lookup cannot fail, because the candidates were filtered to the keys of this
            // map.
            var (sigType, aspectCount) = SwitchboardSignalTypeMap[elem.ElementType];
            // A null element name becomes an empty string. GUID, DCC address and grid position are
            // copied from the element unchanged.
            result.SignalConfigs.Add(new TrainControllerSignalConfig
            {
                Name = elem.Name ?? string.Empty,
                TrainControllerUniqueId = elem.TcGuid,
                DccAddress = elem.DccAddress,
                SignalType = sigType,
                AspectCount = aspectCount,
                GridCol = elem.FromCol,
                GridRow = elem.FromRow,
                SwitchboardIndex = elem.SwitchboardIndex
            });
            added++;
        }

        // Nothing is logged when every candidate was already covered or no candidate existed.
        if (added > 0)
        {
            _logger.LogInformation(
                "TC Parser: Enriched {Added} signal configs from switchboard elements (total: {Total})",
                added, result.SignalConfigs.Count);
        }
    }

    /// <summary>
    /// Detects the originating TC version and file pointer architecture from the parsed
    /// MFC class map.
    ///
    /// Rules:
    ///   1. MFC schema version = most common SchemaVersion across all class definitions.
    ///   2. Arch (x86 vs x64) from the median gap between consecutive switchboard-element
    ///      class definitions: a median gap above 80 bytes implies x64, otherwise x86.
    ///      Only applied when at least 10 such definitions exist.
    ///   3. TC version from which class signatures are present: CTrainControllerApp together
    ///      with the CSwitchboardElementMultiObject family means 9.0 Gold, CTrainControllerApp
    ///      alone means 9.0, any other CSwitchboard class means pre-9.0.
    /// </summary>
    private void DetectTcVersionAndArchitecture(
        List<MfcClassDefinition> classMap,
        long binarySize,
        TrainControllerFileInfo fileInfo)
    {
        // Most common SchemaVersion across class definitions
        var versionGroups = classMap
            .GroupBy(c => c.SchemaVersion)
            .OrderByDescending(g => g.Count())
            .ToList();

        // The list is never empty when the caller's non-empty class map reaches here. On a tie,
        // the stable OrderByDescending keeps the schema version that was grouped first, meaning
        // the one seen earliest in classMap.
        if (versionGroups.Count > 0)
        {
            fileInfo.MfcSchemaVersion = versionGroups[0].Key;
        }

        // Architecture: median gap between consecutive switchboard-element class-def
        // offsets.
        var switchboardDefs = classMap
            .Where(c => c.ClassName.StartsWith("CSwitchboardElement", StringComparison.Ordinal))
            .OrderBy(c => c.Offset)
            .ToList();

        // Ten definitions give nine gaps. With fewer than ten, Architecture is left at its
        // existing value.
        if (switchboardDefs.Count >= 10)
        {
            var gaps = new List<int>();
            for (int i = 1; i < switchboardDefs.Count; i++)
            {
                // Because the definitions are sorted by offset, every gap is zero or positive. Two
                // definitions at the same offset produce a gap of 0.
                gaps.Add(switchboardDefs[i].Offset - switchboardDefs[i - 1].Offset);
            }
            gaps.Sort();
            // Index Count/2 takes the middle of an odd-length list and the upper of the two middle
            // values of an even-length list. For example, 10 definitions give 9 sorted gaps, and
            // gaps[4] is used.
            var medianGap = gaps[gaps.Count / 2];

            // The boundary is strict. A median of 96 gives x64, while a median of exactly 80 gives
            // x86.
            fileInfo.Architecture = medianGap > 80 ? "x64" : "x86";
            _logger.LogInformation(
                "TC Parser: Architecture detection — median gap {Gap} bytes across {Count} switchboard defs → {Arch}",
                medianGap, switchboardDefs.Count, fileInfo.Architecture);
        }

        // TC version: presence of 9.0-Gold-specific switchboard tier.
        var hasCTrainControllerApp = classMap.Any(c => c.ClassName == "CTrainControllerApp");
        // Either the MultiObject class or its Template class is enough to count as the
        // multi-object family.
        var hasMultiObject = classMap.Any(c =>
            c.ClassName == "CSwitchboardElementMultiObject"
            || c.ClassName == "CSwitchboardElementMultiObjectTemplate");

        // The combined check has to come first, because the plain 9.0 condition would also match a
        // 9.0 Gold file.
        if (hasCTrainControllerApp && hasMultiObject)
        {
            fileInfo.TcVersion = "9.0 Gold";
        }
        else if (hasCTrainControllerApp)
        {
            fileInfo.TcVersion = "9.0";
        }
        else if (classMap.Any(c => c.ClassName.StartsWith("CSwitchboard", StringComparison.Ordinal)))
        {
            // A file with no CTrainControllerApp and no class starting with CSwitchboard leaves
            // TcVersion unchanged.
            fileInfo.TcVersion = "Pre-9.0";
        }
    }

    /// <summary>
    /// SwitchboardElement type → (SignalConfig.SignalType, AspectCount) mapping
    /// for the enrichment step.
    /// </summary>
    private static readonly Dictionary<TcSwitchboardElementType, (string SignalType, int Aspects)>
        SwitchboardSignalTypeMap = new()
    {
        [TcSwitchboardElementType.CMRRTwoAspectRelay]       = ("Two",     2),
        [TcSwitchboardElementType.CMRRThreeAspectRelay]     = ("Three",   3),
        [TcSwitchboardElementType.CMRRFourAspectRelay]      = ("Four",    4),
        [TcSwitchboardElementType.CMRRFourAspectHp0Hp1]     = ("Hp0Hp1",  2),
        [TcSwitchboardElementType.CMRRFourAspectHp0Hp1Hp2]  = ("Hp0Hp1Hp2", 3),
    };
}
