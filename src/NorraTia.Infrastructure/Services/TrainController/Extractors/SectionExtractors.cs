/*
 * Turns the assembled objects in an MfcParseContext into typed lists: schedules, blocks, block
 * grid assignments, facilities, consists, train groups, turnouts, routes, connectors, crossing
 * gates, virtual contacts and counters. Each extractor selects its objects through
 * AssembledObjects.OfClass, which matches class-name fragments as case-sensitive substrings and
 * returns the matches in StartOffset order. The extractors share no state, and only
 * RoutePathExtractor writes to a collection that the caller supplies. Missing names usually become
 * empty strings and missing grid cells become -1, but block assignments and connectors drop
 * objects that lack cells. Consists and train groups also resolve their GUID lists against the
 * rolling-stock roster or against other assembled objects.
 */
using System.Text.Json;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

/// <summary>
/// Picks the assembled MFC objects (name, GUID, DCC address and grid cells from the object
/// assembler) whose class name contains one of the given fragments, in file order.
/// </summary>
internal static class AssembledObjects
{
    /// <summary>
    /// An object is yielded once even if several fragments match it, because Any stops at the first
    /// match. OrderBy is stable, so objects with equal offsets keep their context order. The query
    /// is lazy and filters again each time it is enumerated.
    /// </summary>
    public static IEnumerable<MfcAssembledObject> OfClass(MfcParseContext context, params string[] fragments) =>
        context.AssembledObjects
            .Where(o => fragments.Any(f => o.ClassDef.ClassName.Contains(f, StringComparison.Ordinal)))
            .OrderBy(o => o.StartOffset);
}

/// <summary>Schedules: one per schedule object, numbered in file order.</summary>
public class ScheduleExtractor
{
    /// <summary>
    /// The index counts positions after ordering by offset and no filter follows, so SequenceNumber
    /// runs 1, 2, 3 … with no gaps.
    /// </summary>
    public List<TrainControllerSchedule> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "Schedule")
            .Select((o, i) => new TrainControllerSchedule
            {
                Name = o.Name ?? string.Empty,
                TrainControllerUniqueId = o.Guid,
                SequenceNumber = i + 1
            })
            .ToList();
}

/// <summary>Blocks (CRailroadBlock objects).</summary>
public class BlockExtractor
{
    public List<TrainControllerBlock> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "CRailroadBlock")
            .Select(o => new TrainControllerBlock { Name = o.Name ?? string.Empty, TrainControllerUniqueId = o.Guid })
            .ToList();
}

/// <summary>Where each block's cells stand on the panel grid.</summary>
public class BlockAssignmentExtractor
{
    /// <summary>
    /// Objects without a name or either coordinate are dropped, and the rest are grouped by name,
    /// so blocks sharing a name merge into one assignment. BlockUniqueId is the first non-null GUID
    /// in file order. For example, cells (3,4), (3,4), (5,4) under one name give two positions.
    /// </summary>
    public List<TrainControllerBlockAssignment> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "CRailroadBlock")
            .Where(o => o.Name != null && o.GridCol.HasValue && o.GridRow.HasValue)
            .GroupBy(o => o.Name)
            .Select(g => new TrainControllerBlockAssignment
            {
                BlockName = g.Key,
                BlockUniqueId = g.Select(o => o.Guid).FirstOrDefault(id => id != null),
                CellPositions = g.Select(o => (o.GridCol!.Value, o.GridRow!.Value)).Distinct().ToList()
            })
            .ToList();
}

/// <summary>Facilities (loading / freight objects).</summary>
public class FacilityExtractor
{
    /// <summary>
    /// FacilityType keeps the whole matched class name, not just the fragment that matched.
    /// </summary>
    public List<TrainControllerFacility> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "Facility", "CRailroadLoading")
            .Select(o => new TrainControllerFacility
            {
                Name = o.Name ?? string.Empty,
                FacilityType = o.ClassDef.ClassName,
                TrainControllerUniqueId = o.Guid
            })
            .ToList();
}

/// <summary>Consists: the GUIDs each consist object refers to, split by the roster's loco/car classes.</summary>
public class ConsistExtractor
{
    public List<TrainControllerConsist> Extract(MfcParseContext context)
    {
        // Only rolling stock that has a GUID is indexed. Duplicate GUIDs keep the first classified
        // item, which avoids ToDictionary throwing on a repeated key.
        var rosterByGuid = context.ClassifiedItems
            .Where(i => i.IsRollingStock && i.Block.GuidValue != null)
            .GroupBy(i => i.Block.GuidValue)
            .ToDictionary(g => g.Key, g => g.First());

        var consists = new List<TrainControllerConsist>();
        foreach (var o in AssembledObjects.OfClass(context, "CConsistConnection"))
        {
            // The consist's own GUID and any GUID not in the roster are removed, and Distinct
            // keeps first-occurrence order. For example, AllGuids [self, A, B, A, X], with A a
            // locomotive, B a car and X unknown, gives members [A, B].
            var members = o.AllGuids.Where(g => g != o.Guid && rosterByGuid.ContainsKey(g)).Distinct().ToList();
            // Only the Locomotive classification counts as a loco, and every other roster member
            // becomes a car. Continuing the example, locos are [A] and cars are [B].
            var locos = members.Where(g => rosterByGuid[g].Classification == RollingStockClassification.Locomotive).ToList();
            var cars = members.Except(locos).ToList();
            // A name falls back to the GUID string when DecodedName is null. MemberCount always
            // equals the loco count plus the car count, because cars are members minus locos.
            consists.Add(new TrainControllerConsist
            {
                Name = o.Name ?? string.Empty,
                TrainControllerUniqueId = o.Guid,
                LocomotiveNames = locos.Select(g => rosterByGuid[g].Block.DecodedName ?? g).ToList(),
                CarNames = cars.Select(g => rosterByGuid[g].Block.DecodedName ?? g).ToList(),
                MemberGuidsJson = JsonSerializer.Serialize(members),
                LocomotiveGuidsJson = JsonSerializer.Serialize(locos),
                CarGuidsJson = JsonSerializer.Serialize(cars),
                MemberCount = members.Count
            });
        }

        return consists;
    }
}

/// <summary>Train groups with the objects their GUID list names.</summary>
public class TrainGroupExtractor
{
    public List<TrainControllerTrainGroup> Extract(MfcParseContext context)
    {
        // Names come from all assembled objects, not only train groups, and the first object in
        // context order wins for each GUID.
        var namesByGuid = context.AssembledObjects
            .Where(o => o.Guid != null && o.Name != null)
            .GroupBy(o => o.Guid)
            .ToDictionary(g => g.Key, g => g.First().Name);

        return AssembledObjects.OfClass(context, "TrainGroup")
            .Select(o =>
            {
                // The group's own GUID is left out and repeats are removed, keeping order.
                var members = o.AllGuids.Where(g => g != o.Guid).Distinct().ToList();
                // MemberNames keeps only GUIDs that resolve to a named object, so it can be
                // shorter than MemberCount, while MemberGuidsJson keeps every member.
                return new TrainControllerTrainGroup
                {
                    Name = o.Name ?? string.Empty,
                    TrainControllerUniqueId = o.Guid,
                    MemberNames = members.Where(namesByGuid.ContainsKey).Select(g => namesByGuid[g]).ToList(),
                    MemberGuidsJson = JsonSerializer.Serialize(members),
                    MemberCount = members.Count
                };
            })
            .ToList();
    }
}

/// <summary>Turnouts placed on the switchboard.</summary>
public class TurnoutConfigExtractor
{
    /// <summary>
    /// "Right" is tested first, so a class name containing both "Right" and "Slip" gives "Right".
    /// Any other matched name, including a turnout without "Right", gives "Left".
    /// </summary>
    public List<TrainControllerTurnoutConfig> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "Turnout", "Slip")
            .Select(o => new TrainControllerTurnoutConfig
            {
                Name = o.Name ?? string.Empty,
                TrainControllerUniqueId = o.Guid,
                DccAddress = o.DccAddress,
                TurnoutType = o.ClassDef.ClassName.Contains("Right", StringComparison.Ordinal) ? "Right"
                    : o.ClassDef.ClassName.Contains("Slip", StringComparison.Ordinal) ? "Slip" : "Left",
                GridCol = o.GridCol ?? -1,
                GridRow = o.GridRow ?? -1
            })
            .ToList();
}

/// <summary>Routes; a route with no grid cell is kept and noted in the warnings.</summary>
public class RoutePathExtractor
{
    public List<TrainControllerRoutePath> Extract(MfcParseContext context, ICollection<string> warnings)
    {
        var routes = new List<TrainControllerRoutePath>();
        foreach (var o in AssembledObjects.OfClass(context, "Route"))
        {
            // A route without a cell is still added, with -1 cells. The warning shows the offset
            // in hex (4096 becomes "0x1000"), and a null name prints as empty quotes.
            if (o.GridCol is null || o.GridRow is null)
                warnings.Add($"RoutePath: route '{o.Name}' at offset 0x{o.StartOffset:X} has no grid cell");
            routes.Add(new TrainControllerRoutePath
            {
                Name = o.Name ?? string.Empty,
                TrainControllerUniqueId = o.Guid,
                DccAddress = o.DccAddress,
                GridCol = o.GridCol ?? -1,
                GridRow = o.GridRow ?? -1
            });
        }

        return routes;
    }
}

/// <summary>Off-page connectors: the object's two grid cells are the pair's two ends.</summary>
public class ConnectorExtractor
{
    /// <summary>
    /// All four coordinates are required. Unlike routes, objects missing any of them are skipped
    /// without a warning.
    /// </summary>
    public List<TrainControllerConnectorPair> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "OffPage", "Connector")
            .Where(o => o.GridCol.HasValue && o.GridRow.HasValue && o.GridCol2.HasValue && o.GridRow2.HasValue)
            .Select(o => new TrainControllerConnectorPair
            {
                ConnectorUniqueId = o.Guid,
                ConnectorName = o.Name ?? string.Empty,
                FromGridCol = o.GridCol!.Value,
                FromGridRow = o.GridRow!.Value,
                ToGridCol = o.GridCol2!.Value,
                ToGridRow = o.GridRow2!.Value,
                ConnectorType = o.ClassDef.ClassName
            })
            .ToList();
}

/// <summary>Crossing gates (gate and flagman objects).</summary>
public class CrossingGateExtractor
{
    public List<TrainControllerCrossingGateConfig> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "Gate", "Flagman")
            .Select(o => new TrainControllerCrossingGateConfig
            {
                Name = o.Name ?? string.Empty,
                TrainControllerUniqueId = o.Guid,
                DccAddress = o.DccAddress,
                GridCol = o.GridCol ?? -1,
                GridRow = o.GridRow ?? -1
            })
            .ToList();
}

/// <summary>Virtual contacts.</summary>
public class VirtualContactExtractor
{
    /// <summary>
    /// Virtual contacts carry no DCC address, only a name, GUID and grid cell.
    /// </summary>
    public List<TrainControllerVirtualContact> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "VirtualContact", "ConnectionVirtual")
            .Select(o => new TrainControllerVirtualContact
            {
                Name = o.Name ?? string.Empty,
                TrainControllerUniqueId = o.Guid,
                GridCol = o.GridCol ?? -1,
                GridRow = o.GridRow ?? -1
            })
            .ToList();
}

/// <summary>Counters.</summary>
public class CounterExtractor
{
    /// <summary>
    /// Counters keep their DCC address, and a missing cell becomes -1 like the other panel objects.
    /// </summary>
    public List<TrainControllerCounterConfig> Extract(MfcParseContext context) =>
        AssembledObjects.OfClass(context, "Counter")
            .Select(o => new TrainControllerCounterConfig
            {
                Name = o.Name ?? string.Empty,
                TrainControllerUniqueId = o.Guid,
                DccAddress = o.DccAddress,
                GridCol = o.GridCol ?? -1,
                GridRow = o.GridRow ?? -1
            })
            .ToList();
}
