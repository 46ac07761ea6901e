/*
 * Matches freight cars to commodities and industries on a layout using two static tables: one maps
 * a commodity name to AAR car-type codes in preference order, the other maps a code to its
 * description. GetCompatibleCarTypesAsync is the core scorer, and the other public methods pass
 * commodities through it to rank cars, score waybill suggestions, count per-type demand or list
 * accepted types. Car queries are limited to the layout and the current user's organization, while
 * industry queries filter only by layout and soft-delete marker. Every method only reads data and
 * none saves changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for matching freight cars to industries and suggesting waybills
/// </summary>
public class IndustryMatchingService : IIndustryMatchingService
{
    /// <summary>
    /// Source of the CarCards and LayoutIndustries sets that every query method reads.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies the OrganizationId that limits the car-card queries; industry queries do not use
    /// it.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Written to only by MatchCarToIndustryAsync, once per successful match.
    /// </summary>
    private readonly ILogger<IndustryMatchingService> _logger;

    // Commodity to AAR car type mapping (common railroad freight)
    private static readonly Dictionary<string, List<string>> CommodityToCarTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // General Freight
        { "merchandise", new List<string> { "XM", "XL", "XP" } },
        { "appliances", new List<string> { "XM", "XL" } },
        { "furniture", new List<string> { "XM", "XL" } },
        { "paper", new List<string> { "XM", "XL" } },
        { "packaged goods", new List<string> { "XM" } },
        
        // Bulk Commodities
        { "coal", new List<string> { "HT", "HM" } },
        { "grain", new List<string> { "LO", "GA" } },
        { "corn", new List<string> { "LO", "GA" } },
        { "wheat", new List<string> { "LO", "GA" } },
        { "soybeans", new List<string> { "LO", "GA" } },
        { "sand", new List<string> { "HT", "HM" } },
        { "gravel", new List<string> { "HT", "HM" } },
        { "cement", new List<string> { "LO" } },
        { "fertilizer", new List<string> { "LO" } },
        { "ore", new List<string> { "HT", "HM" } },
        
        // Liquids
        { "petroleum", new List<string> { "TK" } },
        { "gasoline", new List<string> { "TK" } },
        { "diesel", new List<string> { "TK" } },
        { "chemicals", new List<string> { "TK" } },
        { "oil", new List<string> { "TK" } },
        { "acids", new List<string> { "TK" } },
        { "molasses", new List<string> { "TK" } },
        { "milk", new List<string> { "TM" } },
        { "wine", new List<string> { "TK" } },
        
        // Refrigerated
        { "produce", new List<string> { "RS", "RB" } },
        { "meat", new List<string> { "RS", "RB" } },
        { "dairy", new List<string> { "RS", "RB" } },
        { "frozen foods", new List<string> { "RS", "RB" } },
        { "beer", new List<string> { "RS", "RB", "XM" } },
        
        // Heavy Freight
        { "lumber", new List<string> { "FM", "FC" } },
        { "steel", new List<string> { "FM", "FC", "GB" } },
        { "machinery", new List<string> { "FM", "FC" } },
        { "vehicles", new List<string> { "FA", "FM" } },
        { "containers", new List<string> { "FC", "FT" } },
        { "trailers", new List<string> { "FT" } },
        { "pipe", new List<string> { "FM", "GB" } },
        
        // Scrap & Auto
        { "scrap", new List<string> { "GB", "GS" } },
        { "steel coils", new List<string> { "GB", "GS" } },
        { "rails", new List<string> { "GB", "GS" } },
        { "logs", new List<string> { "GB", "LG" } },
        { "livestock", new List<string> { "SM", "SC" } },
        { "cattle", new List<string> { "SM", "SC" } },
        { "hogs", new List<string> { "SM", "SC" } },
        { "automobiles", new List<string> { "RA", "VA" } },
        { "auto parts", new List<string> { "XM", "RA" } },
    };

    // AAR car type descriptions
    private static readonly Dictionary<string, string> AarCodeDescriptions = new()
    {
        { "XM", "Boxcar (Standard)" },
        { "XL", "Boxcar (Extra Length)" },
        { "XP", "Boxcar (Insulated/Plug Door)" },
        { "HT", "Hopper (Open Top)" },
        { "HM", "Hopper (Coal)" },
        { "LO", "Covered Hopper" },
        { "GA", "Grain Hopper" },
        { "TK", "Tank Car" },
        { "TM", "Tank Car (Milk)" },
        { "RS", "Refrigerator Car (Steel)" },
        { "RB", "Refrigerator Car (Wood/Bunker)" },
        { "FM", "Flat Car (General)" },
        { "FC", "Flat Car (Container)" },
        { "FT", "Flat Car (TOFC)" },
        { "FA", "Flat Car (Auto)" },
        { "GB", "Gondola (General)" },
        { "GS", "Gondola (Steel)" },
        { "LG", "Log Car" },
        { "SM", "Stock Car" },
        { "SC", "Stock Car (Cattle)" },
        { "RA", "Auto Rack" },
        { "VA", "Autorack (Enclosed)" },
    };

    /// <summary>
    /// All three dependencies are stored as given, with no null checks.
    /// </summary>
    public IndustryMatchingService(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<IndustryMatchingService> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Scores car types for one commodity and does its work synchronously, wrapping the list in a
    /// completed task. A null commodity throws at ToLowerInvariant. Exactly one entry in the result
    /// has IsPrimary set, and AnalyzeEmptyCarDistributionAsync relies on that when it counts
    /// demand.
    /// </summary>
    public Task<List<CarTypeCompatibility>> GetCompatibleCarTypesAsync(
        string commodity,
        CancellationToken cancellationToken = default)
    {
        var results = new List<CarTypeCompatibility>();

        // Normalize commodity
        var normalizedCommodity = commodity.ToLowerInvariant().Trim();

        // Look for exact match
        if (CommodityToCarTypes.TryGetValue(normalizedCommodity, out var exactMatch))
        {
            // In an exact match, only the first listed code is primary; the table order is the
            // preference order.
            var isPrimary = true;
            // Scores step down by 15 per position. For "merchandise" this gives XM 100, XL 85 and
            // XP 70, and for "beer" it gives RS 100, RB 85 and XM 70.
            var score = 100;
            
            foreach (var aarCode in exactMatch)
            {
                results.Add(new CarTypeCompatibility
                {
                    AarCarType = aarCode,
                    CarTypeDescription = AarCodeDescriptions.GetValueOrDefault(aarCode, "Unknown"),
                    CompatibilityScore = score,
                    IsPrimary = isPrimary,
                    Notes = isPrimary ? "Preferred car type" : "Alternative car type"
                });
                isPrimary = false;
                score -= 15;
            }
        }
        else
        {
            // Partial match search
            foreach (var mapping in CommodityToCarTypes)
            {
                // The containment test runs both ways, so a longer phrase matches a shorter key
                // and the reverse. "steel beams" contains "steel" and yields FM, FC and GB. "soil"
                // contains "oil" and yields TK. An empty or whitespace-only input is contained in
                // every key, so every distinct mapped code is returned.
                if (mapping.Key.Contains(normalizedCommodity) || normalizedCommodity.Contains(mapping.Key))
                {
                    // Only the first matching key can supply the primary entry; once results
                    // exist, later keys add alternatives only.
                    var isPrimary = results.Count == 0;
                    foreach (var aarCode in mapping.Value)
                    {
                        // This skips codes that an earlier matching key already added, so each
                        // code appears once with its first note.
                        if (!results.Any(r => r.AarCarType == aarCode))
                        {
                            results.Add(new CarTypeCompatibility
                            {
                                AarCarType = aarCode,
                                CarTypeDescription = AarCodeDescriptions.GetValueOrDefault(aarCode, "Unknown"),
                                CompatibilityScore = 60,
                                IsPrimary = isPrimary,
                                Notes = $"Partial match for '{mapping.Key}'"
                            });
                            isPrimary = false;
                        }
                    }
                }
            }
        }

        // If no matches found, return generic boxcar
        if (results.Count == 0)
        {
            // This fallback also keeps exactly one primary entry in the result, with the lowest
            // score of the three scoring paths.
            results.Add(new CarTypeCompatibility
            {
                AarCarType = "XM",
                CarTypeDescription = "Boxcar (Standard)",
                CompatibilityScore = 30,
                IsPrimary = true,
                Notes = "Default - no specific match found"
            });
        }

        // The sort is stable, so the equal 60-point partial matches keep their discovery order and
        // the primary entry stays first.
        return Task.FromResult(results.OrderByDescending(r => r.CompatibilityScore).ToList());
    }

    /// <summary>
    /// Returns one free car for the commodity, or a failure when the layout has none. A car counts
    /// as free when it is Available or Empty and has no waybill or only a completed one.
    /// </summary>
    public async Task<Result<CarCard>> MatchCarToIndustryAsync(
        Guid layoutId,
        Guid industryId,
        string commodity,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;

        // Get compatible car types for commodity
        var compatibilities = await GetCompatibleCarTypesAsync(commodity, cancellationToken);
        // This list is never empty, because the scorer always returns at least the XM fallback.
        var preferredAarCodes = compatibilities.Select(c => c.AarCarType).ToList();

        // Find available cars, preferred types first
        var cars = await _context.CarCards
            .Where(c => c.LayoutId == layoutId && 
                        c.OrganizationId == organizationId &&
                        (c.Status == CarCardStatus.Available || c.Status == CarCardStatus.Empty) &&
                        (c.CurrentWaybill == null || c.CurrentWaybill.Status == WaybillStatus.Completed))
            .OrderByDescending(c => preferredAarCodes.Contains(c.AarCarType))
            .ThenBy(c => c.IsForeign)
            .ToListAsync(cancellationToken);

        // The query does not limit cars by type, so this failure only happens when the layout has
        // no free cars at all.
        if (cars.Count == 0)
        {
            return Result<CarCard>.Failure("No available cars found");
        }

        // Select best match
        var bestCar = cars.FirstOrDefault(c => preferredAarCodes.Contains(c.AarCarType)) 
            ?? cars.First();

        _logger.LogInformation(
            "Matched car {ReportingMarks} ({AarType}) to industry {IndustryId} for commodity {Commodity}",
            bestCar.ReportingMarks, bestCar.AarCarType, industryId, commodity);

        return Result<CarCard>.Success(bestCar);
    }

    /// <summary>
    /// Builds at most one suggestion per free car, origin to destination, and then keeps the
    /// best-scoring ones. A zero or negative maxSuggestions makes both Take calls yield nothing, so
    /// the result is empty.
    /// </summary>
    public async Task<List<WaybillSuggestion>> GetWaybillSuggestionsAsync(
        Guid layoutId,
        int maxSuggestions = 10,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        var suggestions = new List<WaybillSuggestion>();

        // Get available empty cars
        var availableCars = await _context.CarCards
            .Where(c => c.LayoutId == layoutId && 
                        c.OrganizationId == organizationId &&
                        (c.Status == CarCardStatus.Available || c.Status == CarCardStatus.Empty) &&
                        (c.CurrentWaybill == null || c.CurrentWaybill.Status == WaybillStatus.Completed))
            .ToListAsync(cancellationToken);

        // Get industries
        var industries = await _context.LayoutIndustries
            .Where(i => i.LayoutId == layoutId && i.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Match cars to industries using a simple algorithm
        foreach (var car in availableCars.Take(maxSuggestions * 2))
        {
            // Find industries that ship and receive cargo
            var originIndustries = industries
                .Where(i => !string.IsNullOrEmpty(i.ProducedCargoTypes))
                .ToList();

            // Industries in this list have a non-empty AcceptedCargoTypes, which is what lets the
            // null-forgiving Split below go ahead.
            var destIndustries = industries
                .Where(i => !string.IsNullOrEmpty(i.AcceptedCargoTypes))
                .ToList();

            // Without at least one shipper and one receiver, no car can get a suggestion.
            if (!originIndustries.Any() || !destIndustries.Any())
                continue;

            // The first shipper that produces a commodity mapped to this car's type is chosen.
            // Failing that, shippers are picked in rotation by the number of suggestions so far,
            // so unmatched cars spread across shippers.
            var origin = originIndustries.FirstOrDefault(i => FindCommodityForCarType(i.ProducedCargoTypes, car.AarCarType) != null)
                ?? originIndustries[suggestions.Count % originIndustries.Count];
            // The commodity comes from the chosen shipper: the first of its commodities that suits
            // the car, or else the first entry in its list.
            var commodity = FindCommodityForCarType(origin.ProducedCargoTypes, car.AarCarType)
                ?? origin.ProducedCargoTypes?.Split(',').FirstOrDefault()?.Trim() ?? "Merchandise";
            // The first other industry that lists the commodity as an exact, case-insensitive
            // entry is preferred. Otherwise any other receiver is used. The result is null only
            // when the origin is the sole receiver.
            var destination = destIndustries.FirstOrDefault(i => i.Id != origin.Id &&
                    i.AcceptedCargoTypes!.Split(',').Any(a => a.Trim().Equals(commodity, StringComparison.OrdinalIgnoreCase)))
                ?? destIndustries.FirstOrDefault(i => i.Id != origin.Id);

            if (destination == null)
                continue;

            // Calculate match score
            var compatibilities = await GetCompatibleCarTypesAsync(commodity, cancellationToken);
            // The car's type is scored against the commodity. For example, an XL car carrying
            // "paper" scores 85 and a partial match scores 60. A type missing from the result
            // falls back to 30.
            var score = compatibilities.FirstOrDefault(c => c.AarCarType == car.AarCarType)?.CompatibilityScore ?? 30;

            // The reason bands are 80 and up for Excellent, 50 to 79 for Good and lower scores for
            // Acceptable. So 85 is Excellent, 60 is Good and 30 is Acceptable.
            suggestions.Add(new WaybillSuggestion
            {
                CarCardId = car.Id,
                ReportingMarks = car.ReportingMarks,
                CarType = car.CarTypeDescription,
                OriginIndustryId = origin.Id,
                OriginIndustryName = origin.Name,
                DestinationIndustryId = destination.Id,
                DestinationIndustryName = destination.Name,
                Commodity = commodity,
                MatchScore = score,
                Reason = score >= 80 ? "Excellent match" : score >= 50 ? "Good match" : "Acceptable"
            });
        }

        return suggestions
            .OrderByDescending(s => s.MatchScore)
            .Take(maxSuggestions)
            .ToList();
    }

    /// <summary>
    /// Compares empty cars per AAR type with demand taken from receivers' accepted commodities, and
    /// proposes moves to cover shortfalls.
    /// </summary>
    public async Task<EmptyCarAnalysis> AnalyzeEmptyCarDistributionAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;

        // Get empty/available cars
        var emptyCars = await _context.CarCards
            .Where(c => c.LayoutId == layoutId && 
                        c.OrganizationId == organizationId &&
                        (c.Status == CarCardStatus.Available || c.Status == CarCardStatus.Empty) &&
                        (c.CurrentWaybill == null || !c.CurrentWaybill.Steps.Any(s => s.StepNumber == c.CurrentWaybill.CurrentStepNumber && s.DeletedAt == null && s.IsLoaded)))
            .ToListAsync(cancellationToken);

        // Group by car type
        var emptyCarsByType = emptyCars
            .GroupBy(c => c.AarCarType)
            .ToDictionary(g => g.Key, g => g.Count());

        // Get demand by type from industries
        var industries = await _context.LayoutIndustries
            .Where(i => i.LayoutId == layoutId && i.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Each comma entry in an industry's accepted list adds exactly one unit, to its primary
        // type. An industry accepting "coal, grain" adds HT +1 and LO +1.
        var demandByType = new Dictionary<string, int>();
        foreach (var industry in industries)
        {
            if (!string.IsNullOrEmpty(industry.AcceptedCargoTypes))
            {
                foreach (var commodity in industry.AcceptedCargoTypes.Split(','))
                {
                    var types = await GetCompatibleCarTypesAsync(commodity.Trim(), cancellationToken);
                    foreach (var type in types.Where(t => t.IsPrimary))
                    {
                        demandByType[type.AarCarType] = demandByType.GetValueOrDefault(type.AarCarType) + 1;
                    }
                }
            }
        }

        // Generate rebalancing suggestions
        var suggestedMoves = new List<RebalancingMove>();
        var priority = 1;
        var remainingByType = new Dictionary<string, int>(emptyCarsByType);
        var movedCars = new HashSet<CarCard>();

        // Shortages are handled from the largest demand down, and each short type gets at most one
        // move, with rising priority numbers.
        foreach (var demand in demandByType.OrderByDescending(d => d.Value))
        {
            // Supply is read from the original counts, while surplus is judged from
            // remainingByType, which drops as cars are proposed.
            var supply = emptyCarsByType.GetValueOrDefault(demand.Key, 0);
            // A short type is never chosen as its own surplus, because its remaining count cannot
            // exceed its demand.
            if (supply < demand.Value)
            {
                // Need more of this type, find surplus elsewhere
                var surplusType = remainingByType
                    .Where(e => e.Value > demandByType.GetValueOrDefault(e.Key, 0))
                    .OrderByDescending(e => e.Value)
                    .FirstOrDefault();

                // When no type has surplus, FirstOrDefault returns a default pair with a null key,
                // and this check skips it.
                if (!string.IsNullOrEmpty(surplusType.Key))
                {
                    // movedCars keeps the same car from being proposed for two shortages.
                    var carToMove = emptyCars.FirstOrDefault(c => c.AarCarType == surplusType.Key && !movedCars.Contains(c));
                    if (carToMove != null)
                    {
                        movedCars.Add(carToMove);
                        remainingByType[surplusType.Key] = surplusType.Value - 1;
                        suggestedMoves.Add(new RebalancingMove
                        {
                            CarCardId = carToMove.Id,
                            ReportingMarks = carToMove.ReportingMarks,
                            FromLocation = carToMove.CurrentLocationDescription ?? "Yard",
                            ToLocation = "Staging",
                            Reason = $"Surplus {surplusType.Key} cars, shortage of {demand.Key} cars",
                            Priority = priority++
                        });
                    }
                }
            }
        }

        // A type counts as well distributed only if it has both cars and demand and supply covers
        // demand. Types with cars but no demand therefore count toward NeedRebalancing.
        var wellDistributed = emptyCarsByType.Where(e => 
            demandByType.TryGetValue(e.Key, out var demand) && e.Value >= demand).Count();

        return new EmptyCarAnalysis
        {
            TotalEmptyCars = emptyCars.Count,
            WellDistributed = wellDistributed,
            NeedRebalancing = emptyCarsByType.Count - wellDistributed,
            SuggestedMoves = suggestedMoves,
            EmptyCarsByType = emptyCarsByType,
            DemandByType = demandByType
        };
    }

    /// <summary>
    /// Returns the first trimmed entry that is an exact table key (matched case-insensitively
    /// through the table's comparer) whose code list contains the car type. For example, "Coal,
    /// Grain" with an LO car gives "Grain". A null list, or no matching entry, gives null.
    /// </summary>
    private static string? FindCommodityForCarType(string? cargoTypes, string aarCarType) =>
        cargoTypes?.Split(',').Select(c => c.Trim())
            .FirstOrDefault(c => CommodityToCarTypes.TryGetValue(c, out var types) && types.Contains(aarCarType));

    /// <summary>
    /// Lists the layout's live industries whose produced-cargo text contains the commodity, each
    /// with the commodity's compatible car types.
    /// </summary>
    public async Task<List<IndustryMatch>> GetShippersForCommodityAsync(
        Guid layoutId,
        string commodity,
        CancellationToken cancellationToken = default)
    {
        // This is a substring test on the raw comma list, so "oil" also matches an industry
        // listing "soil".
        var industries = await _context.LayoutIndustries
            .Where(i => i.LayoutId == layoutId && i.DeletedAt == null)
            .Where(i => i.ProducedCargoTypes != null && i.ProducedCargoTypes.Contains(commodity))
            .ToListAsync(cancellationToken);

        var compatibilities = await GetCompatibleCarTypesAsync(commodity, cancellationToken);
        // Every returned industry shares this same list instance, built from the commodity rather
        // than from the industry.
        var acceptedTypes = compatibilities.Select(c => c.AarCarType).ToList();

        return industries.Select(i => new IndustryMatch
        {
            IndustryId = i.Id,
            IndustryName = i.Name,
            IndustryType = i.IndustryType ?? "General",
            TrackCapacity = i.SpotCapacity,
            CurrentCarCount = 0,
            HasCapacity = true,
            AcceptedCarTypes = acceptedTypes
        }).ToList();
    }

    /// <summary>
    /// Mirrors GetShippersForCommodityAsync but tests AcceptedCargoTypes. The same substring test
    /// applies, and the same car-type list is shared across all results.
    /// </summary>
    public async Task<List<IndustryMatch>> GetReceiversForCommodityAsync(
        Guid layoutId,
        string commodity,
        CancellationToken cancellationToken = default)
    {
        var industries = await _context.LayoutIndustries
            .Where(i => i.LayoutId == layoutId && i.DeletedAt == null)
            .Where(i => i.AcceptedCargoTypes != null && i.AcceptedCargoTypes.Contains(commodity))
            .ToListAsync(cancellationToken);

        var compatibilities = await GetCompatibleCarTypesAsync(commodity, cancellationToken);
        var acceptedTypes = compatibilities.Select(c => c.AarCarType).ToList();

        return industries.Select(i => new IndustryMatch
        {
            IndustryId = i.Id,
            IndustryName = i.Name,
            IndustryType = i.IndustryType ?? "General",
            TrackCapacity = i.SpotCapacity,
            CurrentCarCount = 0,
            HasCapacity = true,
            AcceptedCarTypes = acceptedTypes
        }).ToList();
    }
}
