/*
 * Runs a scheduled pass over a fixed, priority-ranked list of railroad marks. For each mark it
 * reads a roster page to get road numbers, sends each number to the research service, and stores
 * results that score well enough as prototype equipment through the repository.
 * ResearchSurvivorsAsync is a separate public path: it asks the optional _grokService for
 * surviving cars on a subset of marks and upserts them. Both paths write through helpers that
 * first look up by mark and number, then either update the existing entity or create a new
 * AAR-identified one, and then call SaveChangesAsync. A failure on one item is logged and the run
 * moves on. Fixed delays space out outbound calls, and cancellation is checked before each item.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services.PrototypeResearch;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Background job that researches prototype equipment from multiple sources.
/// Runs daily to discover new prototypes and update existing records.
/// </summary>
public class PrototypeResearchJob : IScheduledJob
{
    private readonly IPrototypeResearchService _researchService;
    /// <summary>
    /// This is null when no implementation is injected. Only ResearchSurvivorsAsync reads it, and
    /// that method returns early when it is null.
    /// </summary>
    private readonly IGrokResearchService? _grokService;
    private readonly IPrototypeEquipmentRepository _repository;
    private readonly ILogger<PrototypeResearchJob> _logger;

    public string JobName => "prototype-research";
    public string Description => "Researches prototype railroad equipment from Grok, RRPA, historical societies, and Wikipedia";
    public string CronExpression => "0 3 * * *"; // 3:00 AM daily
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromHours(2);
    public bool IsEnabled => true;

    public PrototypeResearchJob(
        IPrototypeResearchService researchService,
        IPrototypeEquipmentRepository repository,
        ILogger<PrototypeResearchJob> logger,
        IGrokResearchService? grokService = null)
    {
        _researchService = researchService;
        _grokService = grokService;
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Default execute method for scheduled job interface.
    /// </summary>
    public Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Default: research top 10 railroads, up to 50 equipment each
        return ExecuteAsync(maxRailroads: 10, maxEquipmentPerRailroad: 50, cancellationToken);
    }

    /// <summary>
    /// Execute the research job with optional parameters.
    /// </summary>
    public async Task ExecuteAsync(
        int? maxRailroads,
        int? maxEquipmentPerRailroad,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting Prototype Research Job");

        // OrderByDescending is a stable sort, so tied priorities keep list order. With
        // maxRailroads 10 the run takes UP, BNSF, ATSF, SP, CSX, NS, PRR, NYC, BN and SFRD. BN
        // comes before SFRD and PFE because it appears first in the list, so PFE is left out. A
        // null limit processes every entry.
        var railroadsToProcess = RailroadsToResearch
            .OrderByDescending(r => r.Priority)
            .Take(maxRailroads ?? RailroadsToResearch.Count)
            .ToList();

        // The three counters exist only for the final log line; nothing is returned to the caller.
        int totalResearched = 0;
        int totalSaved = 0;
        int errors = 0;

        foreach (var railroad in railroadsToProcess)
        {
            // This check runs only between railroads. Cancellation in the middle of a railroad is
            // instead raised by the delays, which pass the token.
            if (cancellationToken.IsCancellationRequested)
                break;

            try
            {
                _logger.LogInformation("Researching railroad: {Mark} ({Name})", 
                    railroad.Mark, railroad.Name);

                // Research the railroad itself first
                var railroadResult = await _researchService.ResearchRailroadAsync(
                    railroad.Mark, cancellationToken);

                // A failed railroad-level lookup skips the roster fetch and the pause below, so
                // the next railroad starts at once.
                if (!railroadResult.Success)
                {
                    _logger.LogWarning("Railroad research failed for {Mark}", railroad.Mark);
                    continue;
                }

                // Get known prototype equipment from various sources
                var roadNumbers = await FetchRrpaRosterAsync(
                    railroad.Mark, 
                    maxEquipmentPerRailroad ?? 50,
                    cancellationToken);

                // FetchRrpaRosterAsync returns an empty list on any fetch or parse failure. In
                // that case this loop does nothing, and the railroad still waits out the
                // two-second pause.
                foreach (var (roadNumber, rrpaId) in roadNumbers)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    try
                    {
                        var result = await _researchService.ResearchEquipmentAsync(
                            railroad.Mark,
                            roadNumber,
                            cancellationToken);

                        // This counts every call that returned, whether or not the result
                        // succeeded or was saved.
                        totalResearched++;

                        // A result is saved only when it succeeded and has a CompletenessScore of
                        // at least 30. A score of 30 is saved; a score of 29 is not.
                        if (result.Success && result.CompletenessScore >= 30)
                        {
                            var saved = await SavePrototypeEquipmentAsync(result, cancellationToken);
                            // SavePrototypeEquipmentAsync also returns true when a matching record
                            // already exists and is left unchanged, so totalSaved includes those
                            // matches.
                            if (saved)
                                totalSaved++;
                        }

                        // Rate limiting between searches
                        await Task.Delay(500, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // If the token is cancelled during the 500 ms delay, the resulting
                        // OperationCanceledException lands in this catch and adds to errors. The
                        // check at the top of the loop then stops the inner loop.
                        _logger.LogWarning(ex, "Failed to research {Mark} {Number}", 
                            railroad.Mark, roadNumber);
                        errors++;
                    }
                }

                // Brief pause between railroads
                await Task.Delay(2000, cancellationToken);
            }
            catch (Exception ex)
            {
                // The same applies to cancellation during the two-second pause: it is logged here
                // as an error, and the outer loop check ends the run.
                _logger.LogError(ex, "Failed to process railroad {Mark}", railroad.Mark);
                errors++;
            }
        }

        _logger.LogInformation(
            "Prototype Research Job complete: {Researched} researched, {Saved} saved, {Errors} errors",
            totalResearched, totalSaved, errors);
    }

    /// <summary>
    /// Research a specific railroad's equipment roster.
    /// </summary>
    public async Task ResearchRailroadRosterAsync(
        string reportingMark,
        int maxEquipment = 100,
        CancellationToken cancellationToken = default)
    {
        // This is the single-mark form of the inner loop in ExecuteAsync. It has no railroad-level
        // research step, no pause after the roster and no error counter, and it applies the same
        // score threshold of 30.
        _logger.LogInformation("Researching roster for {Mark}, max {Max} items", 
            reportingMark, maxEquipment);

        var roadNumbers = await FetchRrpaRosterAsync(reportingMark, maxEquipment, cancellationToken);

        int saved = 0;
        // The RRPA id is discarded here; only the road number is sent to the research service.
        foreach (var (roadNumber, _) in roadNumbers)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            try
            {
                var result = await _researchService.ResearchEquipmentAsync(
                    reportingMark, roadNumber, cancellationToken);

                if (result.Success && result.CompletenessScore >= 30)
                {
                    if (await SavePrototypeEquipmentAsync(result, cancellationToken))
                        saved++;
                }

                await Task.Delay(500, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to research {Mark} {Number}", reportingMark, roadNumber);
            }
        }

        _logger.LogInformation("Roster research complete for {Mark}: {Saved} saved", 
            reportingMark, saved);
    }

    /// <summary>
    /// Fetch equipment list from RRPA website.
    /// </summary>
    private async Task<List<(string RoadNumber, string RrpaId)>> FetchRrpaRosterAsync(
        string reportingMark, 
        int maxItems, 
        CancellationToken cancellationToken)
    {
        // Each tuple is (road number, RRPA id), and items are kept in page order. The same number
        // appearing twice on a page produces two entries.
        var results = new List<(string, string)>();

        try
        {
            // A new client is created for each call and disposed when the method ends. The
            // 30-second timeout covers each request separately.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            httpClient.DefaultRequestHeaders.Add("User-Agent", 
                "NorraTia/1.0 (+https://scanner.example)");

            // Try RRPA roster search page
            var rrpaSearchUrl = $"https://www.rrpicturearchives.net/rsList.aspx?id={reportingMark}";
            var response = await httpClient.GetAsync(rrpaSearchUrl, cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                // When the status is not a success, this block is skipped, results stays empty,
                // and the fallback page below is tried.
                var html = await response.Content.ReadAsStringAsync(cancellationToken);
                
                // Parse roster entries
                var matches = Regex.Matches(html, 
                    @"rsPicture\.aspx\?id=(\d+)[^>]*>" + reportingMark + @"\s*(\d+)",
                    RegexOptions.IgnoreCase);

                // Take caps the count at maxItems in document order. A maxItems of zero or less
                // yields nothing.
                foreach (Match match in matches.Take(maxItems))
                {
                    var rrpaId = match.Groups[1].Value;
                    var roadNumber = match.Groups[2].Value;
                    results.Add((roadNumber, rrpaId));
                }
            }

            // Alternative: Try loco picture archives for locomotives
            if (results.Count == 0)
            {
                // The locomotive page is requested only when the first page produced no entries,
                // whether from a failed status or from no matches. Results from the two pages are
                // never combined.
                var locoSearchUrl = $"https://www.rrpicturearchives.net/locoList.aspx?id={reportingMark}";
                response = await httpClient.GetAsync(locoSearchUrl, cancellationToken);
                
                if (response.IsSuccessStatusCode)
                {
                    var html = await response.Content.ReadAsStringAsync(cancellationToken);
                    var matches = Regex.Matches(html, 
                        @"LocoPicture\.aspx\?id=(\d+)[^>]*>" + reportingMark + @"\s*(\d+)",
                        RegexOptions.IgnoreCase);

                    foreach (Match match in matches.Take(maxItems))
                    {
                        var rrpaId = match.Groups[1].Value;
                        var roadNumber = match.Groups[2].Value;
                        results.Add((roadNumber, rrpaId));
                    }
                }
            }

            _logger.LogDebug("Found {Count} equipment items for {Mark}", results.Count, reportingMark);
        }
        catch (Exception ex)
        {
            // Every exception is swallowed here, including timeouts and cancellation, and the
            // method returns an empty list because results is filled only after a page parses.
            // Callers rely on the empty list rather than on an exception.
            _logger.LogWarning(ex, "Failed to fetch RRPA roster for {Mark}", reportingMark);
        }

        return results;
    }

    /// <summary>
    /// Save prototype equipment to database.
    /// </summary>
    private async Task<bool> SavePrototypeEquipmentAsync(
        PrototypeResearchResult result,
        CancellationToken cancellationToken)
    {
        try
        {
            // The lookup by mark and number is what prevents duplicate rows for the same car. Both
            // creation paths in this class check this way first.
            var existing = await _repository.FindByMarkAndNumberAsync(
                result.ReportingMark, 
                result.RoadNumber, 
                cancellationToken);

            if (existing != null)
            {
                // Update if new info is more complete
                if (result.CompletenessScore > 50)
                {
                    // An existing record is rewritten only when the score is above 50. A score of
                    // 45 passes the save threshold of 30 in the callers but causes no write, and
                    // the method still returns true.
                    UpdatePrototypeEquipment(existing, result);
                    await _repository.UpdateAsync(existing, cancellationToken);
                    await _repository.SaveChangesAsync(cancellationToken);
                    _logger.LogDebug("Updated prototype: {Mark} {Number}", 
                        result.ReportingMark, result.RoadNumber);
                }
                return true;
            }

            // Create new prototype equipment entry
            // Determine identification system and create equipment
            var identificationSystem = DetermineIdentificationSystem(result);
            var category = DetermineEquipmentCategory(result.EquipmentType);
            
            // The category comes from DetermineEquipmentCategory. It can be null when the result
            // has no equipment type, or the raw type string when no mapping matches.
            var prototype = PrototypeEquipment.Create(
                identificationSystem: identificationSystem,
                equipmentType: category);

            // Set AAR identification
            prototype.SetAarIdentification(result.ReportingMark, result.RoadNumber);

            // Set equipment details using flat properties from result
            prototype.SetEquipmentDetails(
                builder: result.Builder,
                model: result.Model ?? result.CarClass,
                yearBuilt: result.YearBuilt);

            // Set museum info based on first successful source
            var primarySourceUrl = result.Sources
                .Where(s => s.Success && !string.IsNullOrEmpty(s.SourceUrl))
                .Select(s => s.SourceUrl)
                .FirstOrDefault();

            prototype.SetMuseumInformation(
                museumSource: "Prototype Research Service",
                museumLocation: null,
                museumCountry: "USA",
                currentStatus: null,
                rosterUrl: primarySourceUrl,
                history: null);

            // AddAsync and SaveChangesAsync run in sequence inside the try. A failure in either is
            // logged, the method returns false, and the caller's loop continues.
            await _repository.AddAsync(prototype, cancellationToken);
            await _repository.SaveChangesAsync(cancellationToken);

            _logger.LogDebug("Saved prototype: {Mark} {Number}", 
                result.ReportingMark, result.RoadNumber);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save prototype {Mark} {Number}", 
                result.ReportingMark, result.RoadNumber);
            return false;
        }
    }

    /// <summary>
    /// Update existing prototype equipment with new information.
    /// </summary>
    private static void UpdatePrototypeEquipment(
        PrototypeEquipment existing,
        PrototypeResearchResult result)
    {
        // Update equipment details via domain method if we have new info
        if (result.YearBuilt.HasValue || !string.IsNullOrEmpty(result.Builder) || !string.IsNullOrEmpty(result.Model))
        {
            existing.SetEquipmentDetails(
                builder: result.Builder ?? existing.Builder,
                model: result.Model ?? result.CarClass ?? existing.Model,
                yearBuilt: result.YearBuilt ?? existing.YearBuilt);
        }
    }

    /// <summary>
    /// Determine identification system from research result.
    /// </summary>
    private static IdentificationSystem DetermineIdentificationSystem(PrototypeResearchResult result)
    {
        // AAR is standard for North American railroads
        return IdentificationSystem.Aar;
    }

    /// <summary>
    /// Determine equipment category from equipment type string.
    /// </summary>
    private static string? DetermineEquipmentCategory(string? equipmentType)
    {
        // Null or empty input yields a null category, which PrototypeEquipment.Create then
        // receives.
        if (string.IsNullOrEmpty(equipmentType))
            return null;

        var typeLower = equipmentType.ToLowerInvariant();

        // Map common equipment types to standard categories
        if (typeLower.Contains("locomotive") || typeLower.Contains("engine"))
            return "Locomotive";
        if (typeLower.Contains("refrigerator") || typeLower.Contains("reefer"))
            return "Refrigerator Car";
        if (typeLower.Contains("boxcar") || typeLower.Contains("box car"))
            return "Boxcar";
        if (typeLower.Contains("gondola"))
            return "Gondola";
        if (typeLower.Contains("hopper"))
            return "Hopper";
        if (typeLower.Contains("tank"))
            return "Tank Car";
        if (typeLower.Contains("flat"))
            return "Flatcar";
        if (typeLower.Contains("caboose"))
            return "Caboose";
        if (typeLower.Contains("passenger") || typeLower.Contains("coach"))
            return "Passenger Car";
        if (typeLower.Contains("freight"))
            return "Freight Car";

        // An unmatched type is returned with its original casing, not in the lowercased form used
        // for matching.
        return equipmentType; // Return original if no mapping found
    }

    /// <summary>
    /// Research surviving equipment for major railroads using Grok Live Search.
    /// This actively searches for surviving/preserved equipment, especially in refrigerator service.
    /// </summary>
    public async Task ResearchSurvivorsAsync(
        int maxRailroads = 10,
        CancellationToken cancellationToken = default)
    {
        // With no _grokService injected, the method only logs a warning and writes nothing.
        if (_grokService == null)
        {
            _logger.LogWarning("Grok service not available - skipping survivor research");
            return;
        }

        _logger.LogInformation("🔍 Starting proactive survivor research via Grok Live Search");

        // Priority railroads for survivor research (refrigerated car lines + major roads)
        var priorityRailroads = RailroadsToResearch
            .Where(r => r.Mark is "SFRD" or "FGEX" or "ATSF" or "PFE" or "ART" or "PRR" or "NYC" or "UP" or "SP")
            .OrderByDescending(r => r.Priority)
            .Take(maxRailroads)
            .ToList();

        int totalFound = 0;
        int totalSaved = 0;

        foreach (var railroad in priorityRailroads)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            try
            {
                _logger.LogInformation("Researching survivors for {Mark} ({Name})", 
                    railroad.Mark, railroad.Name);

                // Call Grok to search for surviving equipment
                var result = await _grokService.ResearchSurvivingEquipmentAsync(
                    railroad.Mark,
                    null, // Let Grok search all car types
                    cancellationToken);

                // A failed or empty result skips the three-second delay as well, so the next
                // railroad is queried at once.
                if (!result.Success || result.TotalFound == 0)
                {
                    _logger.LogInformation("No survivors found for {Mark}", railroad.Mark);
                    continue;
                }

                _logger.LogInformation("Found {Count} survivors for {Mark}", 
                    result.TotalFound, railroad.Mark);
                // TotalFound is added as reported by the service, whatever number of survivors is
                // later saved or skipped.
                totalFound += result.TotalFound;

                // Save each survivor to the database
                foreach (var survivor in result.Survivors)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    try
                    {
                        var saved = await SaveSurvivorAsync(railroad.Mark, survivor, cancellationToken);
                        if (saved)
                            totalSaved++;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from SaveSurvivorAsync surface here. One bad record is logged
                        // and the loop continues with the next survivor.
                        _logger.LogWarning(ex, "Failed to save survivor {Car}", 
                            survivor.ReportingMarksAndNumber);
                    }
                }

                // Rate limit between railroads (be nice to Grok API)
                await Task.Delay(3000, cancellationToken);
            }
            catch (Exception ex)
            {
                // Unlike ExecuteAsync, this method keeps no error counter. Cancellation during the
                // delay is logged here, and the loop check ends the run.
                _logger.LogError(ex, "Failed to research survivors for {Mark}", railroad.Mark);
            }
        }

        _logger.LogInformation(
            "🔍 Survivor research complete: {Found} found, {Saved} saved to database",
            totalFound, totalSaved);
    }

    /// <summary>
    /// Save a surviving equipment record from Grok research.
    /// </summary>
    private async Task<bool> SaveSurvivorAsync(
        string railroadMark,
        GrokSurvivorRecord survivor,
        CancellationToken cancellationToken)
    {
        // Records with no marks-and-number text cannot be looked up, so they are skipped and not
        // counted as saved.
        if (string.IsNullOrEmpty(survivor.ReportingMarksAndNumber))
            return false;

        // Parse reporting marks and number
        var parts = survivor.ReportingMarksAndNumber.Split(' ', 2);
        var mark = parts.Length > 0 ? parts[0].Trim() : railroadMark;
        var roadNumber = parts.Length > 1 ? parts[1].Trim() : survivor.ReportingMarksAndNumber;

        // Check if already exists
        var existing = await _repository.FindByMarkAndNumberAsync(mark, roadNumber, cancellationToken);
        if (existing != null)
        {
            // Update existing with survivor info
            existing.SetMuseumInformation(
                museumSource: survivor.MuseumOrOwner ?? "Grok Live Search",
                museumLocation: survivor.CurrentLocation,
                museumCountry: null,
                currentStatus: survivor.Condition,
                rosterUrl: null,
                history: survivor.Notes);
            
            // UpdateAsync and AddAsync are both followed by the single SaveChangesAsync after the
            // if/else, which commits either branch.
            await _repository.UpdateAsync(existing, cancellationToken);
            _logger.LogDebug("Updated survivor: {Mark} {Number}", mark, roadNumber);
        }
        else
        {
            // Create new prototype equipment record
            var prototype = PrototypeEquipment.Create(
                identificationSystem: IdentificationSystem.Aar,
                equipmentType: survivor.CarClass != null ? "Freight Car" : null);

            // A mark ending in X is treated as a private owner. FGEX gives true, and PFE gives
            // false.
            prototype.SetAarIdentification(mark, roadNumber, isPrivateOwner: mark.EndsWith("X"));
            // Details are set only when a build year or builder is present. CarClass alone is not
            // stored as the model.
            if (survivor.BuiltYear.HasValue || !string.IsNullOrEmpty(survivor.Builder))
            {
                prototype.SetEquipmentDetails(
                    builder: survivor.Builder,
                    model: survivor.CarClass,
                    yearBuilt: survivor.BuiltYear);
            }
            prototype.SetMuseumInformation(
                museumSource: survivor.MuseumOrOwner ?? "Grok Live Search",
                museumLocation: survivor.CurrentLocation,
                museumCountry: null,
                currentStatus: survivor.Condition,
                rosterUrl: null,
                history: survivor.Notes);

            await _repository.AddAsync(prototype, cancellationToken);
            
            _logger.LogInformation("💾 Saved new survivor: {Mark} {Number} at {Location}", 
                mark, roadNumber, survivor.CurrentLocation);
        }

        // Save changes
        await _repository.SaveChangesAsync(cancellationToken);
        // This returns true for both the update and the insert. Exceptions are not caught here and
        // reach ResearchSurvivorsAsync.
        return true;
    }

    /// <summary>
    /// List of railroads to research, prioritized by importance.
    /// </summary>
    private static readonly List<RailroadToResearch> RailroadsToResearch = new()
    {
        // Class I Railroads - Highest Priority
        new("UP", "Union Pacific", 100),
        new("BNSF", "BNSF Railway", 100),
        new("CSX", "CSX Transportation", 80),
        new("NS", "Norfolk Southern", 80),
        new("CN", "Canadian National", 60),
        new("CP", "Canadian Pacific", 60),
        new("ATSF", "Santa Fe", 90),
        new("SP", "Southern Pacific", 85),
        new("PRR", "Pennsylvania Railroad", 80),
        new("NYC", "New York Central", 75),
        new("BN", "Burlington Northern", 70),
        new("CR", "Conrail", 65),

        // Major Regional Roads
        new("DRGW", "Rio Grande", 60),
        new("MP", "Missouri Pacific", 55),
        new("WP", "Western Pacific", 50),
        new("CNW", "Chicago & North Western", 50),
        new("MILW", "Milwaukee Road", 50),
        new("RI", "Rock Island", 45),
        new("GN", "Great Northern", 45),
        new("NP", "Northern Pacific", 45),
        new("CB&Q", "Burlington", 45),
        new("IC", "Illinois Central", 40),
        new("SLSF", "Frisco", 40),

        // Refrigerator Car Lines (critical for this site)
        new("SFRD", "Santa Fe Refrigerator Despatch", 70),
        new("PFE", "Pacific Fruit Express", 70),
        new("FGEX", "Fruit Growers Express", 50),
        new("ART", "American Refrigerator Transit", 40),

        // Amtrak (for modern passenger equipment)
        new("AMTK", "Amtrak", 60),
    };

    /// <summary>
    /// Priority only orders selection, with higher values taken first. Ties keep their order in the
    /// list because both callers use a stable OrderByDescending.
    /// </summary>
    private record RailroadToResearch(string Mark, string Name, int Priority);
}
