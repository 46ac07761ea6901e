/*
 * Summarizes a list of collection items into counts and most-frequent values, then builds search
 * query strings from that summary. Analyze groups the items by scale, road name, manufacturer and
 * type, skipping null or empty values. It fills the result first, then passes it to
 * GenerateSearchQueries, which reads only the finished summary. The queries combine the top road
 * names and manufacturers with car types the collection lacks.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.Application.Services;

public class CollectionPatternAnalyzer
{
    public CollectionAnalysisResult Analyze(List<CollectionItemSummary> items)
    {
        // A null or empty list gives a default result with zero items, empty lists and no queries.
        if (items == null || !items.Any())
            return new CollectionAnalysisResult();

        var analysis = new CollectionAnalysisResult
        {
            TotalItems = items.Count,
            PrimaryScale = GetMostCommon(items.Select(i => i.Scale)),
            TopRoadNames = items
                .Where(i => !string.IsNullOrEmpty(i.RoadName))
                .GroupBy(i => i.RoadName)
                .OrderByDescending(g => g.Count())
                .Take(5)
                .Select(g => g.Key)
                .ToList(),
            TopManufacturers = items
                .Where(i => !string.IsNullOrEmpty(i.Manufacturer))
                .GroupBy(i => i.Manufacturer)
                .OrderByDescending(g => g.Count())
                .Take(5)
                .Select(g => g.Key)
                .ToList(),
            ItemTypeBreakdown = items
                .Where(i => !string.IsNullOrEmpty(i.Type))
                .GroupBy(i => i.Type)
                .ToDictionary(g => g.Key, g => g.Count()),
            SearchQueries = new List<string>()
        };

        // Runs after the result is built because the queries read its scale, top lists and type
        // breakdown.
        analysis.SearchQueries = GenerateSearchQueries(analysis);
        return analysis;
    }

    private string? GetMostCommon(IEnumerable<string?> values)
    {
        // OrderByDescending is a stable sort, so on a tie the value seen first wins; null comes
        // back when no item has a value.
        return values
            .Where(v => !string.IsNullOrEmpty(v))
            .GroupBy(v => v)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key;
    }

    private List<string> GenerateSearchQueries(CollectionAnalysisResult analysis)
    {
        var queries = new List<string>();
        // Falls back to "HO" when no item has a scale.
        var scale = analysis.PrimaryScale ?? "HO";

        // Road-name-based queries
        foreach (var road in analysis.TopRoadNames.Take(3))
        {
            // Road name + car types not yet in the collection
            var missingTypes = GetMissingCarTypes(analysis.ItemTypeBreakdown);
            // For example, a breakdown holding only Boxcar and Hopper yields Tank Car and Gondola
            // for each road.
            foreach (var type in missingTypes.Take(2))
            {
                queries.Add($"{road} {type} {scale}");
            }
            queries.Add($"{road} {scale} scale model train");
        }

        // Manufacturer-based
        foreach (var mfr in analysis.TopManufacturers.Take(2))
        {
            queries.Add($"{mfr} {scale} scale");
        }

        // Item-type gaps
        if (!analysis.ItemTypeBreakdown.ContainsKey("Caboose"))
        {
            var road = analysis.TopRoadNames.FirstOrDefault() ?? "";
            // Trim drops the leading space when there are no road names, giving "caboose HO".
            queries.Add($"{road} caboose {scale}".Trim());
        }
        // A passenger car query is added only when at least one Locomotive is counted.
        if (!analysis.ItemTypeBreakdown.ContainsKey("Passenger Car") 
            && analysis.ItemTypeBreakdown.TryGetValue("Locomotive", out var locoCount) && locoCount > 0)
        {
            var road = analysis.TopRoadNames.FirstOrDefault() ?? "";
            queries.Add($"{road} passenger car {scale}".Trim());
        }

        // Up to 3×3 + 2 + 2 = 13 queries can be built, so the cap of 10 can cut the trailing gap
        // queries.
        return queries.Distinct().Take(10).ToList();
    }

    private List<string> GetMissingCarTypes(Dictionary<string, int> breakdown)
    {
        // The order of this array decides which two missing types each road's queries use.
        var standardTypes = new[] { "Boxcar", "Hopper", "Tank Car", "Gondola", "Flatcar", "Refrigerator Car", "Stock Car", "Caboose", "Passenger Car" };
        return standardTypes.Where(t => !breakdown.ContainsKey(t)).ToList();
    }
}

public class CollectionItemSummary
{
    public string? Type { get; set; }
    public string? RoadName { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? ReportingMark { get; set; }
}

public class CollectionAnalysisResult
{
    public int TotalItems { get; set; }
    public string? PrimaryScale { get; set; }
    public List<string> TopRoadNames { get; set; } = new();
    public List<string> TopManufacturers { get; set; } = new();
    public Dictionary<string, int> ItemTypeBreakdown { get; set; } = new();
    public List<string> SearchQueries { get; set; } = new();
}
