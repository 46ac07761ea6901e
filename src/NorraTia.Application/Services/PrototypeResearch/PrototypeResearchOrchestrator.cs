/*
 * Researches one piece of railroad equipment, identified by reporting mark and road number, by
 * consulting a repository cache, an optional Grok research service, built-in railroad tables, the
 * Railroad Picture Archives website, a historical society page, Wikipedia and any injected archive
 * sources. ResearchEquipmentAsync drives the flow. A cache hit returns at once; otherwise each
 * source runs in turn and its findings merge into one PrototypeResearchResult, where fields
 * already filled by an earlier source are kept. Scraped values travel as string keys in each
 * source's ExtractedData and reach the result through MergeSourceResult. Completeness and
 * confidence scores are then computed, and results scoring at least 30 are written back to the
 * repository for later lookups.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Application.Interfaces;
using NorraTia.Application.DataPipeline.Utilities;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Main orchestrator that coordinates prototype research across multiple sources.
/// Calls external services for data gathering and quality assessment.
/// </summary>
public class PrototypeResearchOrchestrator : IPrototypeResearchService
{
    /// <summary>
    /// Each source method asks this factory for its own HttpClient and sets the timeout and headers
    /// on that instance before sending anything.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AiPdfRosterParser _aiParser;
    /// <summary>
    /// Optional: when null, the Grok step is skipped and research starts with the built-in railroad
    /// tables.
    /// </summary>
    private readonly IGrokResearchService? _grokService;
    /// <summary>
    /// Optional repository behind both the cache read at the start of research and the write at the
    /// end. When null, both are skipped and every call does live research.
    /// </summary>
    private readonly IPrototypeEquipmentRepository? _repository;
    /// <summary>
    /// Never null after construction: a missing registration becomes an empty sequence, so loops
    /// over it simply do nothing.
    /// </summary>
    private readonly IEnumerable<IArchiveDataSource> _archiveSources;
    /// <summary>
    /// Optional; consulted only when saving to the cache, to turn the free-text museum name and
    /// location into an organization id.
    /// </summary>
    private readonly NorraTia.Application.Interfaces.IMuseumLinkResolver? _museumLinkResolver;
    private readonly ILogger<PrototypeResearchOrchestrator> _logger;

    /// <summary>
    /// The first three parameters are required. The rest default to null; each use of them checks
    /// for null first, except the archive list, which is replaced by an empty sequence.
    /// </summary>
    public PrototypeResearchOrchestrator(
        IHttpClientFactory httpClientFactory,
        AiPdfRosterParser aiParser,
        ILogger<PrototypeResearchOrchestrator> logger,
        IGrokResearchService? grokService = null,
        IPrototypeEquipmentRepository? repository = null,
        IEnumerable<IArchiveDataSource>? archiveSources = null,
        NorraTia.Application.Interfaces.IMuseumLinkResolver? museumLinkResolver = null)
    {
        _httpClientFactory = httpClientFactory;
        _aiParser = aiParser;
        _grokService = grokService;
        _repository = repository;
        _archiveSources = archiveSources ?? Enumerable.Empty<IArchiveDataSource>();
        _museumLinkResolver = museumLinkResolver;
        _logger = logger;
    }

    /// <summary>
    /// Historical railroad society URLs by reporting mark
    /// </summary>
    private static readonly Dictionary<string, string> RailroadHistoricalSocieties = new()
    {
        // North America
        ["ATSF"] = "https://sfrhms.org",
        ["SFRD"] = "https://sfrhms.org", // Santa Fe Refrigerator Despatch → SFRHMS
        ["UP"] = "https://www.uphs.org",
        ["SP"] = "https://www.sphts.org",
        ["BN"] = "https://www.bnsfhs.org",
        ["BNSF"] = "https://www.bnsfhs.org",
        ["PRR"] = "https://www.prrths.com",
        ["NYC"] = "https://www.nycshs.org",
        ["NS"] = "https://www.nshs.org",
        ["CSX"] = "https://www.csxhs.org",
        ["CN"] = "https://www.cnlines.ca",
        ["CP"] = "https://www.cprhs.org",
    };

    /// <summary>
    /// Known railroad information - expanded for comprehensive lookup
    /// </summary>
    private static readonly Dictionary<string, KnownRailroadInfo> KnownRailroads = new()
    {
        // Class I Railroads - North America
        ["ATSF"] = new("Atchison, Topeka and Santa Fe Railway", "Santa Fe", "USA", true, "BNSF", 1859, 1995, "Atchison,_Topeka_and_Santa_Fe_Railway"),
        ["SFRD"] = new("Santa Fe Refrigerator Despatch", "SFRD", "USA", true, "BNSF", 1884, 1995, "Santa_Fe_Refrigerator_Despatch") { Description = "Refrigerator car subsidiary of the Santa Fe Railway. Operated ice-bunker and mechanical reefers for perishable freight. In 1950, operated 14,514 cars - second largest reefer fleet in the US." },
        ["BNSF"] = new("BNSF Railway", "BNSF", "USA", false, null, 1995, null, "BNSF_Railway"),
        ["UP"] = new("Union Pacific Railroad", "Union Pacific", "USA", false, null, 1862, null, "Union_Pacific_Railroad"),
        ["CSX"] = new("CSX Transportation", "CSX", "USA", false, null, 1986, null, "CSX_Transportation"),
        ["NS"] = new("Norfolk Southern Railway", "Norfolk Southern", "USA", false, null, 1982, null, "Norfolk_Southern_Railway"),
        ["CN"] = new("Canadian National Railway", "CN", "Canada", false, null, 1919, null, "Canadian_National_Railway"),
        ["CP"] = new("Canadian Pacific Railway", "CP", "Canada", false, null, 1881, null, "Canadian_Pacific_Railway"),
        ["CPKC"] = new("Canadian Pacific Kansas City", "CPKC", "North America", false, null, 2023, null, "Canadian_Pacific_Kansas_City"),
        ["KCS"] = new("Kansas City Southern", "KCS", "USA", true, "CPKC", 1887, 2023, "Kansas_City_Southern_(railway)"),
        // Historic US Railroads
        ["SP"] = new("Southern Pacific Railroad", "Southern Pacific", "USA", true, "UP", 1865, 1996, "Southern_Pacific_Transportation_Company"),
        ["PRR"] = new("Pennsylvania Railroad", "Pennsy", "USA", true, "Conrail", 1846, 1968, "Pennsylvania_Railroad"),
        ["NYC"] = new("New York Central Railroad", "New York Central", "USA", true, "Conrail", 1853, 1968, "New_York_Central_Railroad"),
        ["PC"] = new("Penn Central", "Penn Central", "USA", true, "Conrail", 1968, 1976, "Penn_Central"),
        ["CR"] = new("Conrail", "Conrail", "USA", true, "CSX/NS", 1976, 1999, "Conrail"),
        ["BN"] = new("Burlington Northern Railroad", "Burlington Northern", "USA", true, "BNSF", 1970, 1995, "Burlington_Northern_Railroad"),
        ["GN"] = new("Great Northern Railway", "Great Northern", "USA", true, "BN", 1889, 1970, "Great_Northern_Railway_(U.S.)"),
        ["NP"] = new("Northern Pacific Railway", "Northern Pacific", "USA", true, "BN", 1864, 1970, "Northern_Pacific_Railway"),
        ["CB&Q"] = new("Chicago, Burlington and Quincy Railroad", "Burlington", "USA", true, "BN", 1855, 1970, "Chicago,_Burlington_and_Quincy_Railroad"),
        ["MP"] = new("Missouri Pacific Railroad", "MoPac", "USA", true, "UP", 1851, 1997, "Missouri_Pacific_Railroad"),
        ["WP"] = new("Western Pacific Railroad", "Western Pacific", "USA", true, "UP", 1903, 1982, "Western_Pacific_Railroad"),
        ["DRGW"] = new("Denver and Rio Grande Western Railroad", "Rio Grande", "USA", true, "UP", 1870, 1996, "Denver_and_Rio_Grande_Western_Railroad"),
        ["CNW"] = new("Chicago and North Western Railway", "North Western", "USA", true, "UP", 1859, 1995, "Chicago_and_North_Western_Railway"),
        ["MILW"] = new("Milwaukee Road", "Milwaukee Road", "USA", true, "Liquidated", 1847, 1986, "Chicago,_Milwaukee,_St._Paul_and_Pacific_Railroad"),
        ["RI"] = new("Chicago, Rock Island and Pacific Railroad", "Rock Island", "USA", true, "Liquidated", 1852, 1980, "Chicago,_Rock_Island_and_Pacific_Railroad"),
        ["SLSF"] = new("St. Louis–San Francisco Railway", "Frisco", "USA", true, "BN", 1876, 1980, "St._Louis–San_Francisco_Railway"),
        ["IC"] = new("Illinois Central Railroad", "Illinois Central", "USA", true, "CN", 1851, 1999, "Illinois_Central_Railroad"),
        // Reefer Car Companies
        ["PFE"] = new("Pacific Fruit Express", "PFE", "USA", true, "UP/SP", 1906, 1978, "Pacific_Fruit_Express") 
            { Description = "Joint refrigerator car company owned by UP and SP. Largest reefer fleet in the US with 38,840 cars in 1950." },
        ["FGEX"] = new("Fruit Growers Express", "FGE", "USA", true, null, 1920, 1992, "Fruit_Growers_Express"),
        ["ART"] = new("American Refrigerator Transit", "ART", "USA", true, null, 1878, 1984, "American_Refrigerator_Transit"),
        ["MDT"] = new("Merchants Despatch Transportation", "MDT", "USA", true, null, 1872, 1976, "Merchants_Despatch_Transportation"),
        // Passenger Railroads
        ["AMTK"] = new("Amtrak", "Amtrak", "USA", false, null, 1971, null, "Amtrak"),
        ["VIA"] = new("Via Rail Canada", "Via Rail", "Canada", false, null, 1977, null, "Via_Rail"),
    };

    #region Main Research Method

    /// <summary>
    /// Perform comprehensive prototype research for an equipment unit
    /// </summary>
    public async Task<PrototypeResearchResult> ResearchEquipmentAsync(
        string reportingMark,
        string roadNumber,
        CancellationToken cancellationToken = default)
    {
        // The stopwatch covers the whole call, including the cache lookup, so ResearchDuration
        // reflects total time on every exit: cache hit, normal finish or exception.
        var sw = Stopwatch.StartNew();
        // Only the result's ReportingMark is uppercased. The raw mark is what gets passed to each
        // source, and the lookup helpers uppercase it themselves where they must match table keys.
        var result = new PrototypeResearchResult
        {
            ReportingMark = reportingMark.ToUpperInvariant(),
            RoadNumber = roadNumber
        };

        _logger.LogInformation("Starting prototype research for {Mark} {Number}", reportingMark, roadNumber);

        // Any exception escaping a step lands in the catch below, which logs it and still returns
        // the partly filled result. Sources already recorded stay in it, and Success and the
        // scores are not set on that path.
        try
        {
            // 0. Check LOCAL CACHE first (free, instant, offline-capable)
            var cachedResult = await CheckLocalCacheAsync(reportingMark, roadNumber, cancellationToken);
            // A cached row skips every network source. Its completeness and confidence are the
            // fixed values chosen in CheckLocalCacheAsync, not the output of CalculateCompleteness
            // or CalculateConfidence.
            if (cachedResult != null)
            {
                _logger.LogInformation(
                    "💾 Cache hit for {Mark} {Number} - returning cached data",
                    reportingMark, roadNumber);
                sw.Stop();
                cachedResult.ResearchDuration = sw.Elapsed;
                // DataPointsFound here is the completeness score of the cached fields, not a
                // count. Example: a cached row with equipment type, builder and year built gives
                // 15 + 10 + 10 = 35, since railroad names and photos are never restored from the
                // cache.
                cachedResult.Sources.Add(new ResearchSourceResult
                {
                    SourceName = "Local Cache (PrototypeEquipment)",
                    SourceUrl = "internal",
                    Success = true,
                    DataPointsFound = CalculateCompleteness(cachedResult),
                    Notes = "Cached from previous Grok/research query"
                });
                return cachedResult;
            }

            // 1. Try GROK FIRST - it has Live Search and historical auto knowledge
            GrokEquipmentResult? grokResult = null;
            if (_grokService != null)
            {
                // The third argument is passed as null. A failed Grok result is neither merged nor
                // recorded in Sources, but the variable is still handed to SaveToLocalCacheAsync
                // below.
                grokResult = await _grokService.ResearchEquipmentAsync(reportingMark, roadNumber, null, cancellationToken);
                if (grokResult.Success)
                {
                    _logger.LogInformation(
                        "🔍 Grok Live Search found data for {Mark} {Number}",
                        reportingMark, roadNumber);
                    // Merging Grok first means its values win, because every later merge only
                    // fills fields that are still null.
                    MergeGrokResult(result, grokResult);
                    result.Sources.Add(new ResearchSourceResult
                    {
                        SourceName = "Grok Live Search",
                        SourceUrl = "https://x.ai/grok",
                        Success = true,
                        DataPointsFound = grokResult.SourcesUsed,
                        Notes = "Citations: " + string.Join(", ", grokResult.Citations.Take(3))
                    });
                }
            }

            // 2. Then supplement with other sources (RRPA, historical association, Wikipedia)
            var railroadResearch = await ResearchRailroadAsync(reportingMark, cancellationToken);
            // Each field uses ??= so railroad table and Wikipedia data only fill gaps left by
            // Grok.
            if (railroadResearch.Success)
            {
                result.RailroadName ??= railroadResearch.ShortName;
                result.RailroadFullName ??= railroadResearch.FullName;
                // IsHistoric can only move from false to true here, so a true value from Grok is
                // never cleared by a table entry for a current railroad.
                if (!result.IsHistoric && railroadResearch.IsHistoric)
                    result.IsHistoric = railroadResearch.IsHistoric;
                result.MergedInto ??= railroadResearch.MergedInto;
                result.ActiveYearStart ??= railroadResearch.FoundedYear;
                result.ActiveYearEnd ??= railroadResearch.EndYear;
                // The railroad step's own source entries (table and Wikipedia) are appended so
                // they count toward confidence.
                result.Sources.AddRange(railroadResearch.Sources);
            }

            // 3. Research RRPA (Railroad Picture Archives)
            var rrpaResult = await SearchRrpaAsync(reportingMark, roadNumber, cancellationToken);
            if (rrpaResult.Success)
            {
                MergeSourceResult(result, rrpaResult);
            }
            // The RRPA entry is added even when it failed, so Sources records every source tried.
            // CalculateConfidence counts only successful entries, but it sums DataPointsFound over
            // all of them.
            result.Sources.Add(rrpaResult);

            // 4. Try historical society (SFRHMS for Santa Fe reefers)
            if (RailroadHistoricalSocieties.TryGetValue(reportingMark.ToUpperInvariant(), out var societyUrl))
            {
                var societyResult = await SearchHistoricalSocietyAsync(
                    reportingMark, roadNumber, societyUrl, cancellationToken);
                if (societyResult.Success)
                {
                    MergeSourceResult(result, societyResult);
                }
                result.Sources.Add(societyResult);
            }

            // 5. Try Wikipedia
            var wikipediaResult = await SearchWikipediaAsync(reportingMark, roadNumber, cancellationToken);
            if (wikipediaResult.Success)
            {
                MergeSourceResult(result, wikipediaResult);
            }
            result.Sources.Add(wikipediaResult);

            // 6. Search external media archives (Library of Congress, NARA, etc.)
            await SearchExternalArchivesAsync(result, reportingMark, roadNumber, cancellationToken);

            // Determine equipment type from mark patterns
            DetermineEquipmentType(result);

            // Calculate completeness and confidence
            result.CompletenessScore = CalculateCompleteness(result);
            // Confidence is computed after every source entry is appended, including the failed
            // ones.
            result.ConfidenceScore = CalculateConfidence(result);
            // Success needs 20 completeness points. Example: a known mark alone gives RailroadName
            // 15 plus RailroadFullName 10 = 25, which passes.
            result.Success = result.CompletenessScore >= 20;

            sw.Stop();
            result.ResearchDuration = sw.Elapsed;

            // Save to local cache if we got good quality data
            if (result.Success && result.CompletenessScore >= 30)
            {
                // Caching needs 30 points, a higher bar than success. Example: 25 points from the
                // railroad names alone counts as success but is not saved; for ATSF 12345 the
                // guessed Freight Car type adds 15 to reach 40, which is saved.
                await SaveToLocalCacheAsync(result, grokResult, cancellationToken);
            }

            _logger.LogInformation(
                "Prototype research complete for {Mark} {Number}: {Completeness}% complete, {Sources} sources, {Duration}ms",
                reportingMark, roadNumber, result.CompletenessScore, result.Sources.Count, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Prototype research failed for {Mark} {Number}", reportingMark, roadNumber);
            sw.Stop();
            result.ResearchDuration = sw.Elapsed;
        }

        return result;
    }

    #endregion

    #region Railroad Research

    /// <summary>
    /// Research railroad history and lineage
    /// </summary>
    public async Task<RailroadResearchResult> ResearchRailroadAsync(
        string reportingMark,
        CancellationToken cancellationToken = default)
    {
        // Works without network access for table marks. The Wikipedia step below also needs a
        // table entry, because the article title comes from KnownRailroads, so an unknown mark
        // returns Success false with no sources.
        var result = new RailroadResearchResult
        {
            ReportingMark = reportingMark.ToUpperInvariant()
        };

        // First check known railroads
        var knownInfo = GetKnownRailroad(reportingMark);
        if (knownInfo != null)
        {
            result.Success = true;
            result.FullName = knownInfo.FullName;
            result.ShortName = knownInfo.ShortName;
            result.IsHistoric = knownInfo.IsHistoric;
            result.MergedInto = knownInfo.MergedInto;
            result.FoundedYear = knownInfo.FoundedYear;
            result.EndYear = knownInfo.EndYear;
            result.Country = knownInfo.Country;
            result.Description = knownInfo.Description;
            // The table entry is credited with a fixed 5 data points, however many of its fields
            // are non-null.
            result.Sources.Add(new ResearchSourceResult
            {
                SourceName = "NorraTia Known Railroads",
                SourceUrl = "internal",
                Success = true,
                DataPointsFound = 5
            });
        }

        // Try to enrich with Wikipedia
        try
        {
            // Returns null both when the mark has no article title and when the request fails, so
            // a miss leaves the result unchanged. Success stays as the table step set it.
            var wikiResult = await SearchWikipediaForRailroadAsync(reportingMark, cancellationToken);
            if (wikiResult != null)
            {
                result.WikipediaUrl = wikiResult.Value.Url;
                // A table description, where one is set (SFRD and PFE carry one), wins over the
                // Wikipedia summary.
                if (string.IsNullOrEmpty(result.Description))
                    result.Description = wikiResult.Value.Summary;
                result.Sources.Add(new ResearchSourceResult
                {
                    SourceName = "Wikipedia",
                    SourceUrl = wikiResult.Value.Url ?? "",
                    Success = true,
                    DataPointsFound = 2
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Wikipedia lookup failed for {Mark}", reportingMark);
        }

        return result;
    }

    #endregion

    #region Source Availability

    /// <summary>
    /// Get list of available data sources for a reporting mark
    /// </summary>
    public async Task<List<DataSourceAvailability>> GetAvailableSourcesAsync(
        string reportingMark,
        CancellationToken cancellationToken = default)
    {
        // Reports which sources could apply to a mark without querying any of them except the
        // archive sources. RRPA and Wikipedia are listed as available for every mark, including
        // marks that the Wikipedia search would skip.
        var sources = new List<DataSourceAvailability>();
        var mark = reportingMark.ToUpperInvariant();

        // Always check RRPA
        sources.Add(new DataSourceAvailability
        {
            SourceName = "RRPA (Railroad Picture Archives)",
            IsAvailable = true,
            Notes = "5.2M+ photos, locomotives and rolling stock"
        });

        // Check for historical society
        if (RailroadHistoricalSocieties.TryGetValue(mark, out var societyUrl))
        {
            sources.Add(new DataSourceAvailability
            {
                SourceName = $"Historical Society ({societyUrl})",
                IsAvailable = true,
                Notes = "Official historical society with detailed records"
            });
        }

        // Check Wikipedia
        sources.Add(new DataSourceAvailability
        {
            SourceName = "Wikipedia",
            IsAvailable = true,
            Notes = "General railroad history and context"
        });

        // Check if FRA data might be available
        var knownRailroad = GetKnownRailroad(mark);
        // Compares the table's Country string exactly, so only table marks with Country "USA" get
        // the FRA entry. CN, CP, VIA and CPKC ("North America") do not, and unknown marks never
        // do.
        if (knownRailroad?.Country == "USA")
        {
            sources.Add(new DataSourceAvailability
            {
                SourceName = "FRA Form 54",
                IsAvailable = true,
                Notes = "US accident/incident data (equipment involved)"
            });
        }

        // Add configured archive sources (Library of Congress, Internet Archive, etc.)
        foreach (var archive in _archiveSources)
        {
            // Availability checks run one after another, so the total wait is the sum of each
            // archive's check.
            var isAvailable = await archive.IsAvailableAsync(cancellationToken);
            sources.Add(new DataSourceAvailability
            {
                SourceName = archive.SourceName,
                IsAvailable = isAvailable,
                Notes = isAvailable
                    ? $"Historical photos, maps, documents from {archive.SourceUrl}"
                    : "Not configured or unavailable"
            });
        }

        return sources;
    }

    #endregion

    #region External Archive Search

    /// <summary>
    /// Search external archive sources (Library of Congress, Internet Archive, NARA)
    /// for heritage photos and documents related to this equipment.
    /// Results are collected as PhotoReferences with source attribution and license info.
    /// </summary>
    private async Task SearchExternalArchivesAsync(
        PrototypeResearchResult result,
        string reportingMark,
        string roadNumber,
        CancellationToken cancellationToken)
    {
        // With no archive sources registered, the result gets no archive entries at all, not even
        // failed ones.
        if (!_archiveSources.Any())
        {
            return;
        }

        // Build search query from available data
        var queryTerms = new List<string> { reportingMark };
        if (!string.IsNullOrEmpty(result.RailroadName))
        {
            queryTerms.Add(result.RailroadName);
        }
        if (!string.IsNullOrEmpty(result.RailroadFullName))
        {
            queryTerms.Add(result.RailroadFullName);
        }
        if (!string.IsNullOrEmpty(result.EquipmentType))
        {
            queryTerms.Add(result.EquipmentType);
        }

        // Distinct is case-sensitive, and Take(3) keeps the first three unique terms in insertion
        // order, so the equipment type is dropped whenever both railroad names are present.
        // Example: ATSF with both names gives "railroad ATSF Santa Fe Atchison, Topeka and Santa
        // Fe Railway".
        var query = $"railroad {string.Join(" ", queryTerms.Distinct().Take(3))}";

        foreach (var archive in _archiveSources)
        {
            try
            {
                // Availability is checked again for each search, apart from
                // GetAvailableSourcesAsync. An unavailable archive is skipped without adding a
                // Sources entry.
                if (!await archive.IsAvailableAsync(cancellationToken))
                {
                    _logger.LogDebug("{Archive} is not available, skipping", archive.SourceName);
                    continue;
                }

                _logger.LogInformation(
                    "🔍 Searching {Archive} for '{Query}'",
                    archive.SourceName, query);

                // Asks for up to five items per archive, limited to permissive licenses. Documents
                // without images are allowed, but only images become photo references below.
                var searchRequest = new ArchiveSearchRequest
                {
                    Query = query,
                    Limit = 5,
                    OnlyPermissiveLicenses = true, // Only use Public Domain or CC
                    RequireImages = false // Include documents too
                };

                var searchResult = await archive.SearchAsync(searchRequest, cancellationToken);

                if (searchResult.Items.Count > 0)
                {
                    _logger.LogInformation(
                        "📚 {Archive} found {Count} items for {Mark} {Number}",
                        archive.SourceName, searchResult.Items.Count, reportingMark, roadNumber);

                    // Convert archive items to PhotoReferences
                    foreach (var item in searchResult.Items)
                    {
                        // Only include content with usable images
                        foreach (var img in item.Images.Where(i =>
                            i.Usage == ArchiveContentUsage.ThumbnailOnly ||
                            i.Usage == ArchiveContentUsage.ContextLink))
                        {
                            // Only images whose usage is ThumbnailOnly or ContextLink become photo
                            // references. Each carries the image's own URLs, caption and
                            // attribution, while Rights comes from the parent item.
                            result.Photos.Add(new PrototypePhotoReference
                            {
                                Source = archive.SourceName,
                                Url = img.SourceUrl,
                                ThumbnailUrl = img.ThumbnailUrl,
                                Caption = img.Caption,
                                Attribution = img.AttributionText,
                                Rights = item.Rights.ToString()
                            });
                        }
                    }

                    // DataPointsFound is the item count, not the photo count, so items without
                    // qualifying images still add confidence. The note pairs the archive's total
                    // hit count with the number of items returned.
                    result.Sources.Add(new ResearchSourceResult
                    {
                        SourceName = archive.SourceName,
                        SourceUrl = archive.SourceUrl,
                        Success = true,
                        DataPointsFound = searchResult.Items.Count,
                        QueryTime = TimeSpan.FromMilliseconds(searchResult.ExecutionTimeMs),
                        Notes = $"Found {searchResult.TotalResults} total items ({searchResult.Items.Count} with permissive licenses)"
                    });
                }
                else
                {
                    // An empty search is still recorded, as a failed source entry.
                    result.Sources.Add(new ResearchSourceResult
                    {
                        SourceName = archive.SourceName,
                        SourceUrl = archive.SourceUrl,
                        Success = false,
                        DataPointsFound = 0,
                        Notes = "No results found"
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Error searching {Archive} for {Mark} {Number}",
                    archive.SourceName, reportingMark, roadNumber);

                // An exception from one archive is logged and recorded, and the loop goes on to
                // the next archive, so one failing archive does not stop the others.
                result.Sources.Add(new ResearchSourceResult
                {
                    SourceName = archive.SourceName,
                    SourceUrl = archive.SourceUrl,
                    Success = false,
                    ErrorMessage = ex.Message
                });
            }
        }
    }

    #endregion

    #region Source-Specific Methods

    /// <summary>
    /// Scrapes the Railroad Picture Archives site in two passes: first the rolling-stock list for
    /// the mark, then, when that found too little, the locomotive list. Both passes share one
    /// client and write into the same ExtractedData, so a later key with the same name replaces the
    /// earlier value.
    /// </summary>
    private async Task<ResearchSourceResult> SearchRrpaAsync(
        string reportingMark, string roadNumber, CancellationToken cancellationToken)
    {
        var result = new ResearchSourceResult
        {
            SourceName = "RRPA (Railroad Picture Archives)",
            SourceUrl = "https://www.rrpicturearchives.net"
        };

        var sw = Stopwatch.StartNew();

        try
        {
            var client = _httpClientFactory.CreateClient();
            // The timeout is set on this new instance right after creation, before any request is
            // sent.
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 (+https://vendor-site.example)");

            // RRPA search URL format (rolling stock/locos)
            var searchUrl = $"https://www.rrpicturearchives.net/rsList.aspx?id={Uri.EscapeDataString(reportingMark)}";
            
            var response = await client.GetAsync(searchUrl, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var html = await response.Content.ReadAsStringAsync(cancellationToken);
                
                // Check if we found a railroad page
                if (!html.Contains("no results", StringComparison.OrdinalIgnoreCase) &&
                    !html.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    // The page counts as found when neither "no results" nor "not found" appears
                    // anywhere in it, ignoring case. Success is set below even if no pattern
                    // matches, so a successful entry can still have DataPointsFound of 0.
                    result.SourceUrl = searchUrl;
                    
                    // Extract railroad name from page title
                    var titleMatch = Regex.Match(html, @"<a href=""/Railroad\.aspx\?id=[^""]+""[^>]*>([^<]+)</a>", RegexOptions.IgnoreCase);
                    // The first link to a Railroad.aspx page supplies the railroad name; later
                    // matches are ignored.
                    if (titleMatch.Success)
                    {
                        result.ExtractedData["RailroadName"] = titleMatch.Groups[1].Value.Trim();
                        result.DataPointsFound++;
                    }

                    // Try to find specific photo for this road number
                    var photoPattern = $@"rsPicture\.aspx\?id=(\d+)[^>]*>{reportingMark}\s*{roadNumber}";
                    // The pattern needs a picture link whose text starts with the mark, optional
                    // whitespace, then the road number, for example "SFRD 3456" or "SFRD3456". The
                    // numeric id captured from the link drives the detail fetch.
                    var photoMatch = Regex.Match(html, photoPattern, RegexOptions.IgnoreCase);
                    if (photoMatch.Success)
                    {
                        var photoId = photoMatch.Groups[1].Value;
                        result.ExtractedData["PhotoId"] = photoId;
                        result.ExtractedData["PhotoUrl"] = $"https://www.rrpicturearchives.net/rsPicture.aspx?id={photoId}";
                        // Photo id and URL count as two data points, plus one for each field the
                        // detail page yields.
                        result.DataPointsFound += 2;

                        // Fetch the photo detail page for more info
                        await FetchRrpaDetailPageAsync(client, photoId, result, cancellationToken);
                    }

                    result.Success = true;
                }
            }

            // Also try the locomotive page format
            if (!result.Success || result.DataPointsFound < 3)
            {
                // The locomotive pass runs when the first pass failed or collected fewer than 3
                // points. Example: a page that yields only the railroad name (1 point) triggers
                // it, while name plus a matched photo (1 + 2 = 3) skips it.
                var locoUrl = $"https://www.rrpicturearchives.net/locoList.aspx?id={Uri.EscapeDataString(reportingMark)}";
                response = await client.GetAsync(locoUrl, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    var html = await response.Content.ReadAsStringAsync(cancellationToken);
                    
                    // Look for specific locomotive
                    var locoPattern = $@"LocoPicture\.aspx\?id=(\d+)[^>]*>{reportingMark}\s*{roadNumber}";
                    var locoMatch = Regex.Match(html, locoPattern, RegexOptions.IgnoreCase);
                    if (locoMatch.Success)
                    {
                        var photoId = locoMatch.Groups[1].Value;
                        // These writes replace any PhotoId and PhotoUrl from the first pass.
                        // Together with EquipmentType Locomotive they count as three points.
                        result.ExtractedData["PhotoId"] = photoId;
                        result.ExtractedData["PhotoUrl"] = $"https://www.rrpicturearchives.net/LocoPicture.aspx?id={photoId}";
                        result.ExtractedData["EquipmentType"] = "Locomotive";
                        result.DataPointsFound += 3;

                        await FetchRrpaLocoDetailAsync(client, photoId, result, cancellationToken);
                        // Here Success is set only when a specific locomotive matched, unlike the
                        // first pass, which succeeds on any page without the not-found phrases.
                        result.Success = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception keeps whatever the first pass already recorded, including Success, and
            // adds the message.
            result.ErrorMessage = ex.Message;
            _logger.LogWarning(ex, "RRPA search failed for {Mark} {Number}", reportingMark, roadNumber);
        }

        // QueryTime covers both passes and any detail page fetches.
        sw.Stop();
        result.QueryTime = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Adds details from a rolling-stock photo page to the caller's result. Each pattern looks for
    /// a label followed by the end of its table cell, then captures the next cell's text up to its
    /// first tag, and each field found adds one data point. Failures are logged at debug level only
    /// and leave the caller's Success unchanged.
    /// </summary>
    private async Task FetchRrpaDetailPageAsync(
        HttpClient client, string photoId, ResearchSourceResult result, CancellationToken cancellationToken)
    {
        try
        {
            var detailUrl = $"https://www.rrpicturearchives.net/rsPicture.aspx?id={photoId}";
            var response = await client.GetAsync(detailUrl, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var html = await response.Content.ReadAsStringAsync(cancellationToken);
                
                // Extract equipment details from photo page
                var aarMatch = Regex.Match(html, @"AAR Type[:\s]*</td>\s*<td[^>]*>([^<]+)", RegexOptions.IgnoreCase);
                if (aarMatch.Success)
                {
                    // AARType is stored, but MergeSourceResult has no case for it, so it reaches
                    // the final result only through the data point count.
                    result.ExtractedData["AARType"] = aarMatch.Groups[1].Value.Trim();
                    result.DataPointsFound++;
                }

                var classMatch = Regex.Match(html, @"Class[:\s]*</td>\s*<td[^>]*>([^<]+)", RegexOptions.IgnoreCase);
                if (classMatch.Success)
                {
                    result.ExtractedData["CarClass"] = classMatch.Groups[1].Value.Trim();
                    result.DataPointsFound++;
                }

                var builderMatch = Regex.Match(html, @"Builder[:\s]*</td>\s*<td[^>]*>([^<]+)", RegexOptions.IgnoreCase);
                if (builderMatch.Success)
                {
                    result.ExtractedData["Builder"] = builderMatch.Groups[1].Value.Trim();
                    result.DataPointsFound++;
                }

                // The Built cell text is stored raw; MergeSourceResult later pulls a four-digit
                // year out of it with TryParseYear.
                var yearMatch = Regex.Match(html, @"Built[:\s]*</td>\s*<td[^>]*>([^<]+)", RegexOptions.IgnoreCase);
                if (yearMatch.Success)
                {
                    result.ExtractedData["YearBuilt"] = yearMatch.Groups[1].Value.Trim();
                    result.DataPointsFound++;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to fetch RRPA detail page {PhotoId}", photoId);
        }
    }

    /// <summary>
    /// Uses the same label-cell scraping as the rolling-stock page, for locomotive photo pages.
    /// Owner is stored but has no merge case in MergeSourceResult.
    /// </summary>
    private async Task FetchRrpaLocoDetailAsync(
        HttpClient client, string photoId, ResearchSourceResult result, CancellationToken cancellationToken)
    {
        try
        {
            var detailUrl = $"https://www.rrpicturearchives.net/LocoPicture.aspx?id={photoId}";
            var response = await client.GetAsync(detailUrl, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var html = await response.Content.ReadAsStringAsync(cancellationToken);
                
                // Extract locomotive details
                var modelMatch = Regex.Match(html, @"Model[:\s]*</td>\s*<td[^>]*>([^<]+)", RegexOptions.IgnoreCase);
                if (modelMatch.Success)
                {
                    result.ExtractedData["Model"] = modelMatch.Groups[1].Value.Trim();
                    result.DataPointsFound++;
                }

                // The serial cell may hold markup before the number, so the lazy .*? skips ahead
                // to the first run of digits. Without Singleline, the dot stops at newlines, so
                // the digits must be on the same line as the label.
                var serialMatch = Regex.Match(html, @"Serial Number[:\s]*</td>\s*<td[^>]*>.*?(\d+)", RegexOptions.IgnoreCase);
                if (serialMatch.Success)
                {
                    result.ExtractedData["SerialNumber"] = serialMatch.Groups[1].Value.Trim();
                    result.DataPointsFound++;
                }

                var builtMatch = Regex.Match(html, @"Built[:\s]*</td>\s*<td[^>]*>([^<]+)", RegexOptions.IgnoreCase);
                if (builtMatch.Success)
                {
                    result.ExtractedData["YearBuilt"] = builtMatch.Groups[1].Value.Trim();
                    result.DataPointsFound++;
                }

                // Owner takes the text of the first link after the label on the same line.
                var ownerMatch = Regex.Match(html, @"Owner[:\s]*</td>\s*<td[^>]*>.*?<a[^>]*>([^<]+)", RegexOptions.IgnoreCase);
                if (ownerMatch.Success)
                {
                    result.ExtractedData["Owner"] = ownerMatch.Groups[1].Value.Trim();
                    result.DataPointsFound++;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to fetch RRPA loco detail page {PhotoId}", photoId);
        }
    }

    /// <summary>
    /// Names the source by the society URL's host. Only SFRD on the matching society host gets a
    /// request; every other mark in the society table comes back as an unsuccessful entry with no
    /// request made, and the caller still records it.
    /// </summary>
    private async Task<ResearchSourceResult> SearchHistoricalSocietyAsync(
        string reportingMark, string roadNumber, string societyUrl, CancellationToken cancellationToken)
    {
        var result = new ResearchSourceResult
        {
            SourceName = $"Historical Society ({new Uri(societyUrl).Host})",
            SourceUrl = societyUrl
        };

        var sw = Stopwatch.StartNew();

        try
        {
            var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 (+https://vendor-site.example)");

            // SFRHMS (Santa Fe Historical) - has detailed reefer info
            if (societyUrl.Contains("sfrhms.org") && reportingMark.Equals("SFRD", StringComparison.OrdinalIgnoreCase))
            {
                var reeferUrl = $"https://sfrhms.org/files/Sandifer/Clinics/SFRD/1.htm";
                var response = await client.GetAsync(reeferUrl, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    // Once the page answers successfully, the fields below are set from the mark
                    // and road number alone.
                    await response.Content.ReadAsStringAsync(cancellationToken);
                    
                    // Extract refrigerator car info based on road number range
                    result.ExtractedData["EquipmentType"] = "Refrigerator Car";
                    result.ExtractedData["EquipmentSubType"] = "Ice Bunker Reefer";
                    result.DataPointsFound += 2;

                    // Santa Fe 3000-4000 series were ice-bunker reefers
                    if (int.TryParse(roadNumber, out var num) && num >= 3000 && num < 4000)
                    {
                        // Applies only to numbers that parse as integers from 3000 to 3999.
                        // Example: 3456 adds class and era for four points in all, while 4000 or
                        // "3456A" keeps only the two type points.
                        result.ExtractedData["CarClass"] = "Rr-19 or Rr-20 (Steel Reefer)";
                        result.ExtractedData["Era"] = "1936-1950s";
                        result.DataPointsFound += 2;
                    }

                    result.Success = true;
                }
            }
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            _logger.LogWarning(ex, "Historical society search failed for {Mark} {Number}", reportingMark, roadNumber);
        }

        sw.Stop();
        result.QueryTime = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Fetches the REST summary for the table's article for a known mark. The extract is pulled
    /// with a regex rather than a JSON parser: it captures text up to the next double quote, then
    /// turns literal backslash-n sequences into spaces. Success and the article URL are set
    /// whenever the request succeeds, even if no extract matched.
    /// </summary>
    private async Task<ResearchSourceResult> SearchWikipediaAsync(
        string reportingMark, string roadNumber, CancellationToken cancellationToken)
    {
        var result = new ResearchSourceResult
        {
            SourceName = "Wikipedia",
            SourceUrl = "https://en.wikipedia.org"
        };

        var sw = Stopwatch.StartNew();

        try
        {
            var knownRailroad = GetKnownRailroad(reportingMark);
            if (knownRailroad != null && !string.IsNullOrEmpty(knownRailroad.WikipediaTitle))
            {
                var client = _httpClientFactory.CreateClient();
                // Uses 15 seconds, shorter than the 30 used for RRPA and society pages, and adds
                // no User-Agent header.
                client.Timeout = TimeSpan.FromSeconds(15);

                var wikiUrl = $"https://en.wikipedia.org/api/rest_v1/page/summary/{Uri.EscapeDataString(knownRailroad.WikipediaTitle)}";
                var response = await client.GetAsync(wikiUrl, cancellationToken);
                
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync(cancellationToken);
                    // Parse JSON summary
                    var extractMatch = Regex.Match(json, @"""extract""\s*:\s*""([^""]+)""");
                    if (extractMatch.Success)
                    {
                        result.ExtractedData["WikiSummary"] = extractMatch.Groups[1].Value
                            .Replace("\\n", " ")
                            .Replace("\\\"", "\"");
                        result.DataPointsFound++;
                    }
                    // The article link uses the raw title, while the API request above escapes it.
                    result.SourceUrl = $"https://en.wikipedia.org/wiki/{knownRailroad.WikipediaTitle}";
                    result.Success = true;
                }
            }
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            _logger.LogDebug(ex, "Wikipedia search failed for {Mark}", reportingMark);
        }

        sw.Stop();
        result.QueryTime = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Sends the same summary request as SearchWikipediaAsync but returns an article URL and
    /// optional summary instead of a source entry. The empty catch turns any failure, cancellation
    /// included, into null, so ResearchRailroadAsync sees a failed request the same way as an
    /// unknown mark.
    /// </summary>
    private async Task<(string? Url, string? Summary)?> SearchWikipediaForRailroadAsync(
        string reportingMark, CancellationToken cancellationToken)
    {
        var knownRailroad = GetKnownRailroad(reportingMark);
        if (knownRailroad == null || string.IsNullOrEmpty(knownRailroad.WikipediaTitle))
            return null;

        try
        {
            var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(15);

            var wikiUrl = $"https://en.wikipedia.org/api/rest_v1/page/summary/{Uri.EscapeDataString(knownRailroad.WikipediaTitle)}";
            var response = await client.GetAsync(wikiUrl, cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                var extractMatch = Regex.Match(json, @"""extract""\s*:\s*""([^""]+)""");
                var summary = extractMatch.Success 
                    ? extractMatch.Groups[1].Value.Replace("\\n", " ").Replace("\\\"", "\"")
                    : null;
                
                return ($"https://en.wikipedia.org/wiki/{knownRailroad.WikipediaTitle}", summary);
            }
        }
        catch { }

        return null;
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Copies recognized ExtractedData keys onto the result, only into fields that are still null,
    /// so the first source to supply a value keeps it. Keys with no case here, such as PhotoId,
    /// AARType, WikiSummary and Owner, are ignored.
    /// </summary>
    private void MergeSourceResult(PrototypeResearchResult result, ResearchSourceResult source)
    {
        foreach (var kvp in source.ExtractedData)
        {
            switch (kvp.Key)
            {
                case "RailroadName":
                    result.RailroadName ??= kvp.Value;
                    break;
                case "EquipmentType":
                    result.EquipmentType ??= kvp.Value;
                    break;
                case "EquipmentSubType":
                    result.EquipmentSubType ??= kvp.Value;
                    break;
                case "CarClass":
                    result.CarClass ??= kvp.Value;
                    break;
                case "Builder":
                    result.Builder ??= kvp.Value;
                    break;
                case "Model":
                    result.Model ??= kvp.Value;
                    break;
                case "YearBuilt":
                    // A year goes in only when none is set and TryParseYear accepts it. For
                    // example, "1936" becomes 1936, while text with no year from 1800 to 2030 is
                    // dropped.
                    if (!result.YearBuilt.HasValue && TryParseYear(kvp.Value, out var year))
                        result.YearBuilt = year;
                    break;
                case "SerialNumber":
                    result.SerialNumber ??= kvp.Value;
                    break;
                case "PhotoUrl":
                    // Every PhotoUrl key adds a photo credited to the source's name, whatever
                    // photos are already present.
                    result.Photos.Add(new PrototypePhotoReference
                    {
                        Source = source.SourceName,
                        Url = kvp.Value
                    });
                    break;
                case "Era":
                    // Only the first Era seen is kept, and only when no earlier step, such as
                    // Grok, has set notes.
                    result.HistoricalNotes ??= "Era: " + kvp.Value;
                    break;
            }
        }
    }

    /// <summary>
    /// Fills null fields from the Grok result, then builds HistoricalNotes by appending, in order,
    /// dimensions, capacity, Grok's notes, service history, preservation and up to three model
    /// versions, joined by " | ". Example on an empty result: dimensions 40 ft and capacity 70 tons
    /// give "Dimensions: 40 ft | Capacity: 70 tons".
    /// </summary>
    private void MergeGrokResult(PrototypeResearchResult result, GrokEquipmentResult grok)
    {
        result.RailroadName ??= grok.RailroadName;
        result.RailroadFullName ??= grok.RailroadFullName;
        result.EquipmentType ??= grok.EquipmentType;
        result.EquipmentSubType ??= grok.EquipmentSubType;
        result.CarClass ??= grok.CarClass;
        result.Builder ??= grok.Builder;
        result.BuilderWorksNumber ??= grok.BuilderWorksNumber;
        // YearBuilt is nullable, so ??= keeps an existing year just as it does for the string
        // fields.
        result.YearBuilt ??= grok.YearBuilt;
        result.CurrentStatus ??= grok.Disposition;
        result.CurrentLocation ??= grok.PreservationLocation;
        result.MuseumName ??= grok.MuseumName;
        result.ServiceHistory ??= grok.ServiceHistory;
        
        if (!string.IsNullOrEmpty(grok.Dimensions))
            result.HistoricalNotes = string.IsNullOrEmpty(result.HistoricalNotes) 
                ? "Dimensions: " + grok.Dimensions 
                : result.HistoricalNotes + " | Dimensions: " + grok.Dimensions;
        
        if (!string.IsNullOrEmpty(grok.Capacity))
            result.HistoricalNotes = string.IsNullOrEmpty(result.HistoricalNotes)
                ? "Capacity: " + grok.Capacity
                : result.HistoricalNotes + " | Capacity: " + grok.Capacity;
                
        if (!string.IsNullOrEmpty(grok.HistoricalNotes))
            result.HistoricalNotes = string.IsNullOrEmpty(result.HistoricalNotes) 
                ? grok.HistoricalNotes 
                : result.HistoricalNotes + " | " + grok.HistoricalNotes;

        // Service history goes into both ServiceHistory above and the notes. It gets the
        // "Service:" label only when something comes before it.
        if (!string.IsNullOrEmpty(grok.ServiceHistory))
            result.HistoricalNotes = string.IsNullOrEmpty(result.HistoricalNotes)
                ? grok.ServiceHistory
                : result.HistoricalNotes + " | Service: " + grok.ServiceHistory;

        // Preservation is noted only when Grok marks the unit preserved (true, not null) and gives
        // a location. The condition, if any, follows in parentheses.
        if (grok.IsPreserved == true && !string.IsNullOrEmpty(grok.PreservationLocation))
        {
            result.HistoricalNotes = string.IsNullOrEmpty(result.HistoricalNotes)
                ? "Preserved at: " + grok.PreservationLocation
                : result.HistoricalNotes + " | Preserved at: " + grok.PreservationLocation;
            if (!string.IsNullOrEmpty(grok.PreservationCondition))
                result.HistoricalNotes += $" ({grok.PreservationCondition})";
        }

        if (grok.ModelVersions.Count > 0)
        {
            // Each model version contributes its manufacturer and scale, and versions after the
            // first three are left out. The label is "Model versions:" when it starts the notes
            // and "Models:" otherwise.
            var models = string.Join(", ", grok.ModelVersions.Take(3).Select(m => $"{m.Manufacturer} {m.Scale}"));
            result.HistoricalNotes = string.IsNullOrEmpty(result.HistoricalNotes)
                ? "Model versions: " + models
                : result.HistoricalNotes + " | Models: " + models;
        }
    }

    /// <summary>
    /// Splits a free-text location like "Stockton, CA" / "Marysville" / "Madera, California"
    /// into (city, state). When no comma is present the entire string becomes the city and
    /// state stays null — Grok frequently returns just a city, sometimes qualified by region.
    /// </summary>
    private static (string? city, string? state) SplitCityState(string? location)
    {
        if (string.IsNullOrWhiteSpace(location))
            return (null, null);

        // Only the first comma splits, so "Portland, OR, USA" gives city Portland and state "OR,
        // USA". A side that trims to empty becomes null, so ", CA" gives (null, CA).
        var commaIndex = location.IndexOf(',');
        if (commaIndex < 0)
            return (location.Trim(), null);

        var city = location[..commaIndex].Trim();
        var state = location[(commaIndex + 1)..].Trim();
        return (string.IsNullOrEmpty(city) ? null : city,
                string.IsNullOrEmpty(state) ? null : state);
    }

    /// <summary>
    /// Check local cache (PrototypeEquipment table) for previously researched data.
    /// </summary>
    private async Task<PrototypeResearchResult?> CheckLocalCacheAsync(
        string reportingMark,
        string roadNumber,
        CancellationToken cancellationToken)
    {
        // No repository means no cache, and research always goes live.
        if (_repository == null)
        {
            return null;
        }

        try
        {
            // The mark is uppercased to match saved rows, which are written with the result's
            // uppercased ReportingMark.
            var cached = await _repository.FindByMarkAndNumberAsync(reportingMark.ToUpperInvariant(), roadNumber, cancellationToken);

            if (cached == null)
            {
                return null;
            }

            // Railroad names, car class, serial number and photos are not restored, so a cache hit
            // carries fewer fields than the live result that was saved. The scores are fixed and
            // depend on two fields: 50 completeness with an equipment type or 20 without, and 70
            // confidence with a builder or 40 without.
            return new PrototypeResearchResult
            {
                Success = true,
                ReportingMark = cached.ReportingMark ?? reportingMark,
                RoadNumber = cached.RoadNumber ?? roadNumber,
                EquipmentType = cached.EquipmentType,
                EquipmentSubType = cached.SubType,
                Builder = cached.Builder,
                BuilderWorksNumber = cached.BuilderWorksNumber,
                YearBuilt = cached.YearBuilt,
                Model = cached.Model,
                HistoricalNotes = cached.History,
                CurrentStatus = cached.CurrentStatus,
                CurrentLocation = cached.MuseumLocation,
                CompletenessScore = !string.IsNullOrEmpty(cached.EquipmentType) ? 50 : 20,
                ConfidenceScore = !string.IsNullOrEmpty(cached.Builder) ? 70 : 40,
                ResearchedAt = cached.ScrapedAt ?? cached.CreatedAt
            };
        }
        catch (Exception ex)
        {
            // A failing lookup is treated as a miss, so the caller falls through to live research.
            _logger.LogWarning(ex, "Failed to check local cache for {Mark} {Number}", reportingMark, roadNumber);
            return null;
        }
    }

    /// <summary>
    /// Writes the result to the repository keyed by mark and number: an existing row is updated,
    /// otherwise a new one is added, and SaveChangesAsync runs once after either branch. Any
    /// failure is logged as a warning and stays inside this method, so a failed save does not
    /// change the returned result.
    /// </summary>
    private async Task SaveToLocalCacheAsync(
        PrototypeResearchResult result,
        GrokEquipmentResult? grokResult,
        CancellationToken cancellationToken)
    {
        if (_repository == null)
        {
            return;
        }

        try
        {
            // Resolve the museum/owner free-text fields to a normalized Organization.
            // When the resolver is unavailable or returns null the organization id
            // stays unset.
            Guid? museumOrgId = null;
            if (_museumLinkResolver != null
                && (!string.IsNullOrWhiteSpace(result.MuseumName)
                    || !string.IsNullOrWhiteSpace(result.CurrentLocation)))
            {
                // CurrentLocation is "City, State" in most Grok responses; split it so
                // the resolver gets a clean address for matching/proximity.
                var (city, state) = SplitCityState(result.CurrentLocation);
                // The fourth argument is passed as null. Example: MuseumName null and
                // CurrentLocation "Stockton, CA" resolve with name null, city Stockton and state
                // CA.
                museumOrgId = await _museumLinkResolver.ResolveOrCreateMuseumAsync(
                    result.MuseumName,
                    city,
                    state,
                    null,
                    cancellationToken);
            }

            // Prefer the resolved museum name; fall back to the free-text location string.
            var resolvedMuseumSource = result.MuseumName ?? result.CurrentLocation;

            // Looks up the row by the result's uppercased mark, the same form CheckLocalCacheAsync
            // queries with.
            var existing = await _repository.FindByMarkAndNumberAsync(
                result.ReportingMark, result.RoadNumber, cancellationToken);

            if (existing != null)
            {
                // For an existing row, each non-null result value replaces the stored one, and a
                // null result value keeps it. The fourth argument and the specifications JSON are
                // passed as null.
                existing.SetEquipmentDetails(
                    result.Builder ?? existing.Builder,
                    result.Model ?? existing.Model,
                    result.YearBuilt ?? existing.YearBuilt,
                    null,
                    specificationsJson: null);

                // The museum source falls back from MuseumName to CurrentLocation to the stored
                // value. The organization id is passed as resolved, which is null when the
                // resolver is absent, both museum fields are blank or the resolver returns null.
                existing.SetMuseumInformation(
                    museumSource: resolvedMuseumSource ?? existing.MuseumSource,
                    museumLocation: result.CurrentLocation ?? existing.MuseumLocation,
                    currentStatus: result.CurrentStatus ?? existing.CurrentStatus,
                    history: result.HistoricalNotes ?? existing.History,
                    museumOrganizationId: museumOrgId);

                await _repository.UpdateAsync(existing, cancellationToken);
                _logger.LogInformation("💾 Updated cache for {Mark} {Number}", result.ReportingMark, result.RoadNumber);
            }
            else
            {
                // New rows use the AAR identification system and the result's equipment type. The
                // flag passed to SetAarIdentification is true when the mark ends in X, the same
                // test DetermineEquipmentType uses for private owner cars.
                var newEquipment = PrototypeEquipment.Create(IdentificationSystem.Aar, result.EquipmentType);
                newEquipment.SetAarIdentification(result.ReportingMark, result.RoadNumber, result.ReportingMark?.EndsWith("X") ?? false);
                newEquipment.SetEquipmentDetails(
                    result.Builder,
                    result.Model,
                    result.YearBuilt,
                    null,
                    specificationsJson: null);
                newEquipment.SetMuseumInformation(
                    museumSource: resolvedMuseumSource,
                    museumLocation: result.CurrentLocation,
                    currentStatus: result.CurrentStatus,
                    history: result.HistoricalNotes,
                    museumOrganizationId: museumOrgId);

                await _repository.AddAsync(newEquipment, cancellationToken);
                _logger.LogInformation("💾 Cached new entry for {Mark} {Number}", result.ReportingMark, result.RoadNumber);
            }

            // One save covers both the update path and the insert path.
            await _repository.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save to local cache for {Mark} {Number}", result.ReportingMark, result.RoadNumber);
        }
    }

    /// <summary>
    /// Guesses the equipment type only when no source set one. The rules are checked in order and
    /// the first that applies wins: a mark ending in X, a listed reefer mark, then a road number
    /// above 10000.
    /// </summary>
    private void DetermineEquipmentType(PrototypeResearchResult result)
    {
        if (!string.IsNullOrEmpty(result.EquipmentType))
            return;

        var mark = result.ReportingMark.ToUpperInvariant();

        // Private car owners typically end in X
        if (mark.EndsWith("X"))
        {
            result.EquipmentType = "Freight Car";
            // HistoricalNotes may be null here; C# concatenation treats null as empty, so the note
            // then starts with its leading space.
            result.HistoricalNotes += " Private owner car (mark ends in X).";
            return;
        }

        // Reefer car marks
        if (mark is "SFRD" or "FGEX" or "WFEX" or "PFE" or "ART" or "MDT" or "NRC")
        {
            // Listed reefer marks also get a subtype. SFRD is usually typed already when the
            // society page answered, since that step sets Refrigerator Car, and the early return
            // above keeps that value.
            result.EquipmentType = "Freight Car";
            result.EquipmentSubType = "Refrigerator Car";
            return;
        }

        // Default based on common patterns
        if (int.TryParse(result.RoadNumber, out var num) && num > 10000)
        {
            // Example: ATSF 12345 becomes Freight Car, while ATSF 3456 or a non-numeric number
            // such as 123A stays untyped. Freight Car is the only type this method ever assigns.
            result.EquipmentType = "Freight Car";
        }
    }

    /// <summary>
    /// Sums fixed weights for filled fields. The weights total 100, so the Math.Min cap never
    /// lowers a score. Model, BuilderWorksNumber and the notes add nothing.
    /// </summary>
    private int CalculateCompleteness(PrototypeResearchResult result)
    {
        int score = 0;

        // Each field contributes to completeness
        if (!string.IsNullOrEmpty(result.RailroadName)) score += 15;
        if (!string.IsNullOrEmpty(result.RailroadFullName)) score += 10;
        if (!string.IsNullOrEmpty(result.EquipmentType)) score += 15;
        if (!string.IsNullOrEmpty(result.EquipmentSubType)) score += 10;
        if (!string.IsNullOrEmpty(result.CarClass)) score += 15;
        if (!string.IsNullOrEmpty(result.Builder)) score += 10;
        if (result.YearBuilt.HasValue) score += 10;
        if (!string.IsNullOrEmpty(result.SerialNumber)) score += 5;
        if (result.Photos.Count > 0) score += 10;

        return Math.Min(100, score);
    }

    /// <summary>
    /// Averages two banded scores: the number of successful sources and the data points summed over
    /// every source, failed ones included. Example: 3 successes and 7 points give (90 + 80) / 2 =
    /// 85, and no sources give (20 + 40) / 2 = 30. Integer division drops halves, so (75 + 80) / 2
    /// gives 77.
    /// </summary>
    private int CalculateConfidence(PrototypeResearchResult result)
    {
        int sourceCount = result.Sources.Count(s => s.Success);
        int dataPoints = result.Sources.Sum(s => s.DataPointsFound);

        // More sources = higher confidence
        int sourceScore = sourceCount switch
        {
            >= 3 => 90,
            2 => 75,
            1 => 50,
            _ => 20
        };

        // More data points = higher confidence
        int dataScore = dataPoints switch
        {
            >= 10 => 100,
            >= 5 => 80,
            >= 3 => 60,
            _ => 40
        };

        return (sourceScore + dataScore) / 2;
    }

    /// <summary>
    /// Takes the first run of four digits anywhere in the text and accepts it only from 1800 to
    /// 2030. Example: "Built 5/1948" gives 1948, while "12345" reads as 1234 and is rejected. On
    /// rejection the out value still holds the parsed number, so callers must check the return
    /// value.
    /// </summary>
    private bool TryParseYear(string value, out int year)
    {
        year = 0;
        // Try to extract a 4-digit year
        var match = Regex.Match(value, @"(\d{4})");
        if (match.Success && int.TryParse(match.Groups[1].Value, out year))
        {
            return year >= 1800 && year <= 2030;
        }
        
        // Try MM/YYYY format
        match = Regex.Match(value, @"(\d{1,2})/(\d{4})");
        if (match.Success && int.TryParse(match.Groups[2].Value, out year))
        {
            return year >= 1800 && year <= 2030;
        }

        return false;
    }

    /// <summary>
    /// Uppercases before the lookup because the table uses the default case-sensitive comparer with
    /// uppercase keys, so "cb&amp;q" finds CB&amp;Q.
    /// </summary>
    private KnownRailroadInfo? GetKnownRailroad(string reportingMark)
    {
        var mark = reportingMark.ToUpperInvariant();
        return KnownRailroads.TryGetValue(mark, out var info) ? info : null;
    }

    /// <summary>
    /// Each table entry is fixed at construction except Description, which has a setter so table
    /// rows can add it through an object initializer.
    /// </summary>
    private class KnownRailroadInfo
    {
        public string FullName { get; }
        public string ShortName { get; }
        public string Country { get; }
        public bool IsHistoric { get; }
        /// <summary>
        /// Free text, not necessarily a table key: values such as CSX/NS, UP/SP and Liquidated
        /// appear.
        /// </summary>
        public string? MergedInto { get; }
        public int? FoundedYear { get; }
        public int? EndYear { get; }
        /// <summary>
        /// The Wikipedia article title, escaped in the summary API request and used raw in the
        /// article link.
        /// </summary>
        public string? WikipediaTitle { get; }
        public string? Description { get; set; }

        public KnownRailroadInfo(
            string fullName, string shortName, string country,
            bool isHistoric, string? mergedInto, int? foundedYear, int? endYear,
            string? wikipediaTitle)
        {
            FullName = fullName;
            ShortName = shortName;
            Country = country;
            IsHistoric = isHistoric;
            MergedInto = mergedInto;
            FoundedYear = foundedYear;
            EndYear = endYear;
            WikipediaTitle = wikipediaTitle;
        }
    }

    #endregion
}
