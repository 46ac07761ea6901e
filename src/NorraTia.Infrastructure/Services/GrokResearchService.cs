namespace NorraTia.Infrastructure.Services;

using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Grok (xAI) API service using the native Responses API with web_search tool.
/// Uses a 3-pass approach to maximize data capture:
/// 1. Prototype Search - Find verified railroad equipment data
/// 2. Model Exact Search - Find model trains with this exact road number
/// 3. General Background - Educational info about the railroad/car type
/// </summary>
public class GrokResearchService : IGrokResearchService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<GrokResearchService> _logger;
    private readonly IResearchPersistenceService _persistenceService;
    private readonly string _apiKey;
    private readonly bool _isEnabled;

    // Use the native xAI Responses API for web search
    private const string SearchApiUrl = "https://api.x.ai/v1/responses";
    private const string ChatApiUrl = "https://api.x.ai/v1/chat/completions"; // chat API is OpenAI-compatible

    private const string SearchModel = "grok-4-1-fast";
    private const string ChatModel = "grok-3-fast"; // Used for non-web-search operations (summary generation)

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // ════════════════════════════════════════════════════════════════════════════
    // SYSTEM PROMPTS
    // ════════════════════════════════════════════════════════════════════════════

    private const string PrototypeSystemPrompt = @"You are a specialized railroad historian focused on REAL railroad equipment research. You report VERIFIED, FACTUAL information about actual prototype railroad equipment.

Key Guidelines:
- Search the ENTIRE WEB for information about this specific piece of equipment
- Look for railroad databases, archives, museums, preservation sites, historical societies
- Search railfan sites, photo archives, railroad history forums, Wikipedia, historical records
- If you find verified information about the real equipment, return success: true
- If you cannot find specific information about this exact equipment, return success: false
- Set prototypeMatchConfidence to 'high' if well-documented, 'medium' if partial info found
- Include up to 5 relevant images with eras and descriptions when found
- Output strictly in JSON format - no markdown, no explanations, start immediately with {
- Cite sources where possible
- If no data found for a section, use empty arrays or null";

    private const string ModelSystemPrompt = @"You are a specialized model railroad expert focused on MODEL TRAIN products and their history.

Key Guidelines:
- Search the ENTIRE WEB for model train products with this road number/marking
- Look for ANY manufacturer that made models with this marking (Tyco, Athearn, Bachmann, Life-Like, Walthers, Atlas, etc.)
- Search eBay, model railroad forums, SpurKur, ModelRailroaderMagazine, TrainWorld, manufacturer websites
- Search for vintage and current production models
- Find production years, scales available, product numbers, catalog listings
- Include collector value and market information when available
- Provide customization suggestions for modelers
- Be thorough - search broadly across the web for any mention of this model
- If you find ANY model information, return success: true with what you found
- Include up to 5 relevant images of the model
- Output strictly in JSON format - no markdown, no explanations, start immediately with {
- Cite sources where possible
- If no data found for a section, use empty arrays or null";

    // ════════════════════════════════════════════════════════════════════════════
    // CONSTRUCTOR
    // ════════════════════════════════════════════════════════════════════════════

    public GrokResearchService(
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<GrokResearchService> logger,
        IResearchPersistenceService persistenceService)
    {
        _httpClient = httpClient;
        _logger = logger;
        _persistenceService = persistenceService;
        _apiKey = configuration["Grok:ApiKey"] ?? string.Empty;
        _isEnabled = !string.IsNullOrEmpty(_apiKey);

        if (_isEnabled)
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
        }
        else
        {
            _logger.LogWarning("Grok API key not configured - GrokResearchService disabled");
        }
    }

    // ════════════════════════════════════════════════════════════════════════════
    // PUBLIC METHODS
    // ════════════════════════════════════════════════════════════════════════════

    public async Task<GrokEquipmentResult> ResearchEquipmentAsync(
        string reportingMark,
        string roadNumber,
        string? equipmentType = null,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return GrokEquipmentResult.Error("Grok API not configured");
        }

        var sw = Stopwatch.StartNew();

        try
        {
            // ═══════════════════════════════════════════════════════════════════
            // PASS 1: PROTOTYPE SEARCH - Find verified real-world equipment data
            // ═══════════════════════════════════════════════════════════════════
            _logger.LogInformation(
                "🔍 Pass 1: Searching for prototype {Mark} {Number}",
                reportingMark, roadNumber);

            var prototypeResult = await SearchForPrototypeAsync(
                reportingMark, roadNumber, equipmentType, cancellationToken);

            // Check if we found a verified prototype
            if (prototypeResult != null &&
                prototypeResult.Success &&
                prototypeResult.PrototypeMatchConfidence is "high" or "medium")
            {
                sw.Stop();
                _logger.LogInformation(
                    "✅ Pass 1 SUCCESS: Found prototype {Mark} {Number} - {Type} by {Builder}, confidence: {Confidence}",
                    reportingMark, roadNumber,
                    prototypeResult.EquipmentType,
                    prototypeResult.Builder,
                    prototypeResult.PrototypeMatchConfidence);

                return prototypeResult with
                {
                    IsModelOnly = false,
                    ResearchDuration = sw.Elapsed
                };
            }

            // ═══════════════════════════════════════════════════════════════════
            // PASS 2: MODEL EXACT SEARCH - Find models with this exact road number
            // ═══════════════════════════════════════════════════════════════════
            _logger.LogInformation(
                "🔍 Pass 2: Searching for exact model {Mark} {Number}",
                reportingMark, roadNumber);

            var modelExactResult = await SearchForModelExactAsync(
                reportingMark, roadNumber, equipmentType, cancellationToken);

            if (modelExactResult != null && modelExactResult.Success)
            {
                sw.Stop();
                _logger.LogInformation(
                    "✅ Pass 2 SUCCESS: Found exact model {Mark} {Number} - Manufacturer: {Mfr}",
                    reportingMark, roadNumber,
                    modelExactResult.ModelManufacturer ?? "Unknown");

                return modelExactResult with
                {
                    IsModelOnly = true,
                    PrototypeMatchConfidence = "none",
                    PrototypeMatchNotes = "Model train with this exact road number",
                    ResearchDuration = sw.Elapsed
                };
            }

            // ═══════════════════════════════════════════════════════════════════
            // PASS 3: GENERAL BACKGROUND - Get railroad/car type information
            // ═══════════════════════════════════════════════════════════════════
            _logger.LogInformation(
                "🔍 Pass 3: Getting general background for {Mark}",
                reportingMark);

            var generalResult = await SearchForGeneralBackgroundAsync(
                reportingMark, roadNumber, equipmentType, cancellationToken);

            sw.Stop();

            if (generalResult != null && generalResult.Success)
            {
                _logger.LogInformation(
                    "✅ Pass 3 SUCCESS: Found general background for {Mark} - {Railroad}",
                    reportingMark, generalResult.RailroadName ?? "Unknown");

                return generalResult with
                {
                    IsModelOnly = true,
                    PrototypeMatchConfidence = "low",
                    PrototypeMatchNotes = "General information about this railroad/car type - exact road number not verified",
                    ResearchDuration = sw.Elapsed
                };
            }

            // ═══════════════════════════════════════════════════════════════════
            // ALL PASSES FAILED
            // ═══════════════════════════════════════════════════════════════════
            return GrokEquipmentResult.NotFound(reportingMark, roadNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grok equipment research failed for {Mark} {Number}",
                reportingMark, roadNumber);
            return GrokEquipmentResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// PASS 1: Search for verified prototype/real-world equipment
    /// </summary>
    private async Task<GrokEquipmentResult?> SearchForPrototypeAsync(
        string reportingMark,
        string roadNumber,
        string? equipmentType,
        CancellationToken cancellationToken)
    {
        var equipmentTypeLine = equipmentType != null ? $"EQUIPMENT TYPE: {equipmentType}\n" : "";

        var prompt = $@"Research the REAL railroad equipment {reportingMark} {roadNumber}. {equipmentTypeLine}

Search for the ACTUAL PROTOTYPE - a real car or locomotive that existed/exists.
Search railroad archives, museums, historical societies, rrpicturearchives.net.

ONLY return data if you find VERIFIED information about real equipment.
Set prototypeMatchConfidence to:
- 'high' if you find solid documentation (photos, records, museum info)
- 'medium' if you find partial info suggesting it's real
- Return success: false if you cannot verify this is a real prototype

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""high"",
    ""prototypeMatchNotes"": ""Verified via [source]"",
    ""reportingMark"": ""{reportingMark}"",
    ""roadNumber"": ""{roadNumber}"",
    ""railroadName"": ""Railroad short name"",
    ""railroadFullName"": ""Full railroad company name"",
    ""equipmentType"": ""Locomotive / Refrigerator Car / Box Car etc"",
    ""equipmentSubType"": ""Detailed subtype"",
    ""carClass"": ""Class designation"",
    ""builder"": ""Builder name"",
    ""builderWorksNumber"": ""Builder's works/serial number from the builder's plate if known"",
    ""buildDate"": ""YYYY-MM"",
    ""yearBuilt"": 1945,
    ""dimensions"": ""Length, width, height"",
    ""capacity"": ""Capacity info"",
    ""historyTimeline"": [{{""year"": ""1945"", ""event"": ""Built"", ""details"": ""Details""}}],
    ""ownershipHistory"": [{{""period"": ""1945-1996"", ""owner"": ""Owner"", ""notes"": ""Notes""}}],
    ""liveryChanges"": [{{""period"": ""1945-1960"", ""scheme"": ""Paint scheme"", ""reason"": ""Reason"", ""visualRef"": """"}}],
    ""visualMedia"": [{{""type"": ""photo"", ""era"": ""1950s"", ""description"": ""Description"", ""sourceUrl"": ""https://..."", ""photographer"": ""Unknown"", ""license"": ""Unknown""}}],
    ""disposition"": ""Preserved / Scrapped / In Service"",
    ""isPreserved"": true,
    ""preservationLocation"": ""City, State"",
    ""museumName"": ""Full institution name if preserved (e.g. Illinois Railway Museum); empty string if not preserved"",
    ""historicalNotes"": ""Brief summary"",
    ""modelVersions"": [{{""manufacturer"": ""Athearn"", ""scale"": ""HO"", ""productNumber"": ""G22740""}}]
}}

If you cannot find verified prototype information, return: {{""success"": false, ""errorMessage"": ""No verified prototype found""}}";

        var result = await CallGrokWithSearchAsync(prompt, PrototypeSystemPrompt, cancellationToken);
        if (result == null) return null;

        _logger.LogDebug("Pass 1 raw response: {Content}",
            result.Content?.Substring(0, Math.Min(500, result.Content?.Length ?? 0)));

        var parsed = JsonSerializer.Deserialize<GrokEquipmentResult>(result.Content ?? "{}", JsonOptions);

        if (parsed == null || !parsed.Success)
        {
            _logger.LogInformation("Pass 1 returned success=false. Error: {Error}",
                parsed?.ErrorMessage ?? "null result");
            return null;
        }

        return parsed with { Citations = result.Citations, SourcesUsed = result.SourcesUsed };
    }

    /// <summary>
    /// PASS 2: Search for model trains with this EXACT road number
    /// </summary>
    private async Task<GrokEquipmentResult?> SearchForModelExactAsync(
        string reportingMark,
        string roadNumber,
        string? equipmentType,
        CancellationToken cancellationToken)
    {
        var equipmentTypeLine = equipmentType != null ? $"EQUIPMENT TYPE: {equipmentType}\n" : "";

        var prompt = $@"Search the web for MODEL TRAIN products with EXACT marking {reportingMark} {roadNumber}. {equipmentTypeLine}

Find model trains with this EXACT road number {reportingMark} {roadNumber}:

- Search eBay for '{reportingMark} {roadNumber}', '{reportingMark} {roadNumber} HO'
- Search model railroad forums, collector sites, SpurKur
- Find which manufacturer made a model with this exact road number
- Look for vintage (Tyco, Life-Like) and current production (Athearn, Walthers, Atlas)
- Find production years, product numbers, current market prices

IMPORTANT: Only return success=true if you find a model with this EXACT road number {reportingMark} {roadNumber}.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""none"",
    ""prototypeMatchNotes"": ""Model-only road number"",
    ""isModelOnly"": true,
    ""reportingMark"": ""{reportingMark}"",
    ""roadNumber"": ""{roadNumber}"",
    ""railroadName"": ""Railroad the model represents"",
    ""equipmentType"": ""Box Car / Refrigerator Car etc"",
    ""modelManufacturer"": ""Tyco / Athearn / Bachmann"",
    ""modelProductionEra"": ""1970s-1980s"",
    ""collectorValue"": ""Collector interest notes"",
    ""modelVersions"": [{{""manufacturer"": ""Tyco"", ""scale"": ""HO"", ""productNumber"": ""T-1234"", ""productionYears"": ""1975-1982""}}],
    ""customizationSuggestions"": [
        {{""aspect"": ""Weathering"", ""suggestion"": ""Add rust streaks"", ""basedOn"": ""Typical wear""}},
        {{""aspect"": ""Couplers"", ""suggestion"": ""Upgrade to Kadee"", ""basedOn"": ""Better operation""}}
    ],
    ""visualMedia"": [{{""type"": ""photo"", ""era"": ""Model"", ""description"": ""Product photo"", ""sourceUrl"": ""https://..."", ""photographer"": ""Unknown"", ""license"": ""Unknown""}}],
    ""historicalNotes"": ""Model history and significance""
}}

Return success=false if you cannot find a model with this exact road number.";

        var result = await CallGrokWithSearchAsync(prompt, ModelSystemPrompt, cancellationToken);
        if (result == null) return null;

        _logger.LogDebug("Pass 2 raw response: {Content}",
            result.Content?.Substring(0, Math.Min(500, result.Content?.Length ?? 0)));

        var parsed = JsonSerializer.Deserialize<GrokEquipmentResult>(result.Content ?? "{}", JsonOptions);

        if (parsed == null || !parsed.Success)
        {
            _logger.LogInformation("Pass 2 returned success=false. Error: {Error}",
                parsed?.ErrorMessage ?? "null result");
            return null;
        }

        return parsed with { Citations = result.Citations, SourcesUsed = result.SourcesUsed };
    }

    /// <summary>
    /// PASS 3: Search for general background about the railroad/car type
    /// </summary>
    private async Task<GrokEquipmentResult?> SearchForGeneralBackgroundAsync(
        string reportingMark,
        string roadNumber,
        string? equipmentType,
        CancellationToken cancellationToken)
    {
        var equipmentTypeLine = equipmentType != null ? $"EQUIPMENT TYPE: {equipmentType}\n" : "";

        var prompt = $@"Search the web for GENERAL INFORMATION about {reportingMark} railroad equipment. {equipmentTypeLine}

Provide background information about:

- What railroad used the {reportingMark} reporting mark? (full name, history)
- What type of equipment typically carried this marking?
- General information about {reportingMark} cars/locomotives
- Model train manufacturers that made {reportingMark} models (any road numbers)
- Typical features, dimensions, era of service
- Customization tips for modelers

This is for GENERAL BACKGROUND - not looking for this specific road number {roadNumber}.
Return success=true with whatever general information you can find about {reportingMark}.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""low"",
    ""prototypeMatchNotes"": ""General background - exact road number not verified"",
    ""isModelOnly"": true,
    ""reportingMark"": ""{reportingMark}"",
    ""roadNumber"": ""{roadNumber}"",
    ""railroadName"": ""Railroad name"",
    ""railroadFullName"": ""Full railroad company name"",
    ""equipmentType"": ""Type of equipment"",
    ""historicalNotes"": ""General history and background"",
    ""modelVersions"": [{{""manufacturer"": ""Manufacturer"", ""scale"": ""HO"", ""productNumber"": ""Product#""}}],
    ""customizationSuggestions"": [
        {{""aspect"": ""Weathering"", ""suggestion"": ""Tips"", ""basedOn"": ""Typical wear""}}
    ]
}}

Only return success=false if you find absolutely NOTHING about {reportingMark} anywhere.";

        var result = await CallGrokWithSearchAsync(prompt, ModelSystemPrompt, cancellationToken);
        if (result == null) return null;

        _logger.LogDebug("Pass 3 raw response: {Content}",
            result.Content?.Substring(0, Math.Min(500, result.Content?.Length ?? 0)));

        var parsed = JsonSerializer.Deserialize<GrokEquipmentResult>(result.Content ?? "{}", JsonOptions);

        if (parsed == null || !parsed.Success)
        {
            _logger.LogInformation("Pass 3 returned success=false. Error: {Error}",
                parsed?.ErrorMessage ?? "null result");
            return null;
        }

        return parsed with { Citations = result.Citations, SourcesUsed = result.SourcesUsed };
    }

    /// <summary>
    /// Researches equipment using universal identification (supports international railways)
    /// </summary>
    public async Task<GrokEquipmentResult> ResearchEquipmentAsync(
        EquipmentIdentification identification,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return GrokEquipmentResult.Error("Grok API not configured");
        }

        var sw = Stopwatch.StartNew();
        var displayId = identification.GetDisplayIdentifier();

        try
        {
            // Build appropriate prompt based on identification system
            var (searchPrompt, systemPrompt) = BuildInternationalResearchPrompt(identification);

            _logger.LogInformation("🌍 International research for {System}: {Id}",
                identification.System, displayId);

            var result = await CallGrokWithSearchAsync(searchPrompt, systemPrompt, cancellationToken);
            sw.Stop();

            if (result == null)
            {
                return GrokEquipmentResult.Error("No response from Grok API");
            }

            var parsed = JsonSerializer.Deserialize<GrokEquipmentResult>(result.Content ?? "{}", JsonOptions);

            if (parsed == null || !parsed.Success)
            {
                _logger.LogInformation("International research returned success=false for {Id}", displayId);
                return GrokEquipmentResult.NotFound(
                    identification.ReportingMark ?? displayId,
                    identification.RoadNumber ?? "");
            }

            _logger.LogInformation("✅ International research SUCCESS for {Id} - {Type}",
                displayId, parsed.EquipmentType);

            return parsed with
            {
                Citations = result.Citations,
                SourcesUsed = result.SourcesUsed,
                ResearchDuration = sw.Elapsed
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "International research failed for {Id}", displayId);
            return GrokEquipmentResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Researches equipment and persists results to the Research Repository.
    /// First checks cache, only calls Grok API on cache miss.
    /// </summary>
    public async Task<GrokEquipmentResult> ResearchAndPersistEquipmentAsync(
        Guid equipmentId,
        string reportingMark,
        string roadNumber,
        string? equipmentType = null,
        string entityType = "Equipment",
        CancellationToken cancellationToken = default)
    {
        // CHECK CACHE FIRST - prevents redundant API calls and token costs
        var cacheStatus = await _persistenceService.GetResearchCacheStatusAsync(
            equipmentId, entityType, cancellationToken);

        if (cacheStatus.HasResearch)
        {
            _logger.LogInformation(
                "📦 Cache HIT for {Mark} {Number}: {Facts} facts, {Photos} photos (researched {When})",
                reportingMark, roadNumber,
                cacheStatus.FactCount, cacheStatus.PhotoCount,
                cacheStatus.LastResearchedAt?.ToString("yyyy-MM-dd") ?? "unknown");

            // Return a result indicating cache hit - callers can check Success
            return new GrokEquipmentResult
            {
                Success = true,
                ReportingMark = reportingMark,
                RoadNumber = roadNumber,
                PrototypeMatchConfidence = cacheStatus.PrototypeMatchConfidence ?? "cached",
                PrototypeMatchNotes = $"Loaded from cache ({cacheStatus.FactCount} facts, {cacheStatus.PhotoCount} photos)",
                SourcesUsed = cacheStatus.FactCount
            };
        }

        // Cache miss - call Grok API
        _logger.LogInformation(
            "📦 Cache MISS for {Mark} {Number} - calling Grok API",
            reportingMark, roadNumber);

        var result = await ResearchEquipmentAsync(reportingMark, roadNumber, equipmentType, cancellationToken);

        // Persist successful results
        if (result.Success)
        {
            try
            {
                var persistResult = await _persistenceService.PersistGrokResultAsync(
                    equipmentId, result, entityType, cancellationToken);

                if (persistResult.Success)
                {
                    _logger.LogInformation(
                        "📚 Persisted Grok research for {Mark} {Number}: {Facts} facts, {Photos} photos, source {SourceId}",
                        reportingMark, roadNumber,
                        persistResult.FactsCreated, persistResult.PhotosCreated,
                        persistResult.SourceId);
                }
                else
                {
                    _logger.LogWarning(
                        "⚠️ Failed to persist Grok research for {Mark} {Number}: {Error}",
                        reportingMark, roadNumber, persistResult.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to persist Grok research for {Mark} {Number}",
                    reportingMark, roadNumber);
                // Don't throw - still return the research result
            }
        }

        return result;
    }

    /// <summary>
    /// Researches international equipment by EquipmentIdentification and persists results.
    /// First checks cache, only calls Grok API on cache miss.
    /// </summary>
    public async Task<GrokEquipmentResult> ResearchAndPersistEquipmentAsync(
        Guid equipmentId,
        EquipmentIdentification identification,
        string entityType = "Equipment",
        CancellationToken cancellationToken = default)
    {
        var displayId = identification.GetDisplayIdentifier();

        // CHECK CACHE FIRST
        var cacheStatus = await _persistenceService.GetResearchCacheStatusAsync(
            equipmentId, entityType, cancellationToken);

        if (cacheStatus.HasResearch)
        {
            _logger.LogInformation(
                "📦 Cache HIT for {Id}: {Facts} facts, {Photos} photos",
                displayId, cacheStatus.FactCount, cacheStatus.PhotoCount);

            return new GrokEquipmentResult
            {
                Success = true,
                ReportingMark = identification.ReportingMark ?? displayId,
                RoadNumber = identification.RoadNumber ?? "",
                PrototypeMatchConfidence = cacheStatus.PrototypeMatchConfidence ?? "cached",
                PrototypeMatchNotes = $"Loaded from cache ({cacheStatus.FactCount} facts, {cacheStatus.PhotoCount} photos)",
                SourcesUsed = cacheStatus.FactCount
            };
        }

        // Cache miss - call Grok API
        _logger.LogInformation("📦 Cache MISS for {Id} - calling Grok API", displayId);

        var result = await ResearchEquipmentAsync(identification, cancellationToken);

        // Persist successful results
        if (result.Success)
        {
            try
            {
                var persistResult = await _persistenceService.PersistGrokResultAsync(
                    equipmentId, result, entityType, cancellationToken);

                if (persistResult.Success)
                {
                    _logger.LogInformation(
                        "📚 Persisted international research for {Id}: {Facts} facts, {Photos} photos",
                        displayId, persistResult.FactsCreated, persistResult.PhotosCreated);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist research for {Id}", displayId);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds international-aware research prompts based on identification system
    /// </summary>
    private (string prompt, string systemPrompt) BuildInternationalResearchPrompt(EquipmentIdentification id)
    {
        var equipmentTypeLine = id.EquipmentType != null ? $"EQUIPMENT TYPE: {id.EquipmentType}\n" : "";

        return id.System switch
        {
            Domain.Enums.IdentificationSystem.Uic => BuildUicPrompt(id, equipmentTypeLine),
            Domain.Enums.IdentificationSystem.ChinaRailway => BuildChinesePrompt(id, equipmentTypeLine),
            Domain.Enums.IdentificationSystem.JapanRailway => BuildJapanesePrompt(id, equipmentTypeLine),
            Domain.Enums.IdentificationSystem.IndianRailways => BuildIndianPrompt(id, equipmentTypeLine),
            Domain.Enums.IdentificationSystem.Osjd => BuildOsjdPrompt(id, equipmentTypeLine),
            Domain.Enums.IdentificationSystem.Australian => BuildAustralianPrompt(id, equipmentTypeLine),
            Domain.Enums.IdentificationSystem.Urvis => BuildUrvisPrompt(id, equipmentTypeLine),
            _ => BuildAarPrompt(id, equipmentTypeLine)
        };
    }

    private (string prompt, string systemPrompt) BuildAarPrompt(EquipmentIdentification id, string equipmentTypeLine)
    {
        var prompt = $@"Research the REAL railroad equipment {id.ReportingMark} {id.RoadNumber}. {equipmentTypeLine}

Search for the ACTUAL PROTOTYPE - a real car or locomotive that existed/exists in North America.
Search railroad archives, museums, historical societies, rrpicturearchives.net.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""high"",
    ""reportingMark"": ""{id.ReportingMark}"",
    ""roadNumber"": ""{id.RoadNumber}"",
    ""railroadName"": ""Railroad name"",
    ""equipmentType"": ""Type"",
    ""builder"": ""Builder"",
    ""yearBuilt"": 1950,
    ""historicalNotes"": ""Brief history"",
    ""disposition"": ""Preserved / Scrapped"",
    ""modelVersions"": []
}}";
        return (prompt, PrototypeSystemPrompt);
    }

    private (string prompt, string systemPrompt) BuildUicPrompt(EquipmentIdentification id, string equipmentTypeLine)
    {
        var evn = id.EuropeanVehicleNumber ?? "";
        var vkm = id.VehicleKeeperMarking ?? "";
        var country = id.CountryCode ?? "";

        var systemPrompt = @"You are an expert in European railway history and rolling stock.
You have deep knowledge of UIC (Union Internationale des Chemins de fer) standards, European Vehicle Numbers (EVN),
Vehicle Keeper Markings (VKM), and European railway preservation.
Search European railway archives, museums, and databases like railuk.info, locobase.info, vagonweb.cz.";

        var prompt = $@"Research the European railway vehicle with:
- EVN (European Vehicle Number): {evn}
- VKM (Vehicle Keeper Marking): {vkm}
- Country Code: {country}
{equipmentTypeLine}

Search European railway databases, national railway archives, and preservation societies.
Look for technical specifications, service history, and current status.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""high"",
    ""reportingMark"": ""{vkm}"",
    ""roadNumber"": ""{evn}"",
    ""railroadName"": ""Operating railway"",
    ""railroadFullName"": ""Full railway name"",
    ""equipmentType"": ""Type (EMU, Locomotive, Coach, Wagon)"",
    ""builder"": ""Manufacturer"",
    ""yearBuilt"": 1990,
    ""dimensions"": ""Length, width"",
    ""historicalNotes"": ""Service history"",
    ""disposition"": ""In Service / Preserved / Scrapped"",
    ""preservationLocation"": ""Museum location if preserved"",
    ""modelVersions"": [{{""manufacturer"": ""Roco/Fleischmann/etc"", ""scale"": ""H0"", ""productNumber"": """"}}]
}}";
        return (prompt, systemPrompt);
    }

    private (string prompt, string systemPrompt) BuildChinesePrompt(EquipmentIdentification id, string equipmentTypeLine)
    {
        var prefix = id.ChineseTypePrefix ?? "";
        var serial = id.ChineseSerialNumber ?? "";
        var typeName = id.ChineseTypeName ?? "";

        var systemPrompt = @"You are an expert in Chinese railway history and rolling stock.
You have deep knowledge of China Railway (CR) numbering systems, Chinese locomotive and car classes,
and railway development in China from steam era through modern high-speed rail.
Search Chinese railway databases, trainnets.com, and preservation resources.";

        var prompt = $@"Research the Chinese railway vehicle:
- Type Prefix: {prefix} (e.g., DF4D, HXD3C, SS9)
- Serial Number: {serial}
- Chinese Type Name: {typeName}
{equipmentTypeLine}

Search for technical specifications, production history, and current status.
Include information about the locomotive/car class history.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""high"",
    ""reportingMark"": ""{prefix}"",
    ""roadNumber"": ""{serial}"",
    ""railroadName"": ""China Railway"",
    ""equipmentType"": ""Type"",
    ""builder"": ""Manufacturer (CRRC, CNR, CSR)"",
    ""yearBuilt"": 2010,
    ""powerOutput"": ""Power rating"",
    ""historicalNotes"": ""Production and service history"",
    ""disposition"": ""In Service / Preserved"",
    ""modelVersions"": []
}}";
        return (prompt, systemPrompt);
    }

    private (string prompt, string systemPrompt) BuildJapanesePrompt(EquipmentIdentification id, string equipmentTypeLine)
    {
        var classCode = id.JapaneseClassCode ?? "";
        var series = id.JapaneseSeriesNumber ?? "";
        var unit = id.JapaneseUnitNumber ?? "";

        var systemPrompt = @"You are an expert in Japanese railway history and rolling stock.
You have deep knowledge of JR (Japan Railways) and JNR (Japanese National Railways) classification systems,
Shinkansen, private railways, and Japanese railway preservation.
Search Japanese railway resources like railf.jp, rail.hobidas.com, and museum databases.";

        var prompt = $@"Research the Japanese railway vehicle:
- Class Code: {classCode} (e.g., E, D, C for steam; Series 0, 100, N700 for Shinkansen)
- Series Number: {series}
- Unit Number: {unit}
{equipmentTypeLine}

Search for technical specifications, production history, operator history, and current status.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""high"",
    ""reportingMark"": ""{classCode}{series}"",
    ""roadNumber"": ""{unit}"",
    ""railroadName"": ""JR/JNR/Private Railway"",
    ""equipmentType"": ""Type (EMU, DMU, Locomotive, Shinkansen)"",
    ""builder"": ""Manufacturer (Hitachi, Kawasaki, etc.)"",
    ""yearBuilt"": 2000,
    ""historicalNotes"": ""Service and production history"",
    ""disposition"": ""In Service / Preserved / Scrapped"",
    ""preservationLocation"": ""Railway museum if preserved"",
    ""modelVersions"": [{{""manufacturer"": ""KATO/Tomix/etc"", ""scale"": ""N"", ""productNumber"": """"}}]
}}";
        return (prompt, systemPrompt);
    }

    private (string prompt, string systemPrompt) BuildIndianPrompt(EquipmentIdentification id, string equipmentTypeLine)
    {
        var zonal = id.IndianZonalCode ?? "";
        var serial = id.IndianSerialNumber ?? "";

        var systemPrompt = @"You are an expert in Indian Railways history and rolling stock.
You have deep knowledge of Indian Railways' 17 zonal systems, locomotive classifications (WDM, WAP, WDP, etc.),
and the rich heritage of Indian rail from broad gauge to narrow gauge systems.
Search Indian railway resources and preservation databases.";

        var prompt = $@"Research the Indian Railways vehicle:
- Zonal Code: {zonal} (e.g., NR, SR, WR, CR)
- Serial Number: {serial}
{equipmentTypeLine}

Search for technical specifications, production history, shed allocations, and current status.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""high"",
    ""reportingMark"": ""{zonal}"",
    ""roadNumber"": ""{serial}"",
    ""railroadName"": ""Indian Railways - Zone"",
    ""equipmentType"": ""Type"",
    ""builder"": ""Manufacturer (CLW, DLW, ICF, etc.)"",
    ""yearBuilt"": 1980,
    ""historicalNotes"": ""Service history and shed allocations"",
    ""disposition"": ""In Service / Preserved"",
    ""modelVersions"": []
}}";
        return (prompt, systemPrompt);
    }

    private (string prompt, string systemPrompt) BuildOsjdPrompt(EquipmentIdentification id, string equipmentTypeLine)
    {
        var osjdCode = id.OsjdCode ?? "";

        var systemPrompt = @"You are an expert in Russian and CIS railway history and rolling stock.
You have deep knowledge of OSJD (Organization for Cooperation of Railways) systems,
Russian Railways (RZD), and railways of the former Soviet Union.
Search Russian and CIS railway databases and preservation resources.";

        var prompt = $@"Research the OSJD railway vehicle with code: {osjdCode}
{equipmentTypeLine}

Search for technical specifications, production history, and current status across Russia and CIS countries.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""high"",
    ""reportingMark"": ""OSJD"",
    ""roadNumber"": ""{osjdCode}"",
    ""railroadName"": ""Railway operator"",
    ""equipmentType"": ""Type"",
    ""builder"": ""Manufacturer"",
    ""yearBuilt"": 1985,
    ""historicalNotes"": ""Service history"",
    ""disposition"": ""In Service / Preserved"",
    ""modelVersions"": []
}}";
        return (prompt, systemPrompt);
    }

    private (string prompt, string systemPrompt) BuildAustralianPrompt(EquipmentIdentification id, string equipmentTypeLine)
    {
        var operatorCode = id.AustralianOperatorCode ?? "";
        var classNumber = id.AustralianClassNumber ?? "";

        var systemPrompt = @"You are an expert in Australian and New Zealand railway history and rolling stock.
You have deep knowledge of Australian railway operators (Pacific National, Aurizon, V/Line, etc.),
state rail systems, and railway preservation in Australia and New Zealand.
Search railpage.com.au and Australian railway resources.";

        var prompt = $@"Research the Australian railway vehicle:
- Operator Code: {operatorCode} (e.g., PN, AN, V/Line)
- Class/Number: {classNumber}
{equipmentTypeLine}

Search for technical specifications, operator history, and current status.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""high"",
    ""reportingMark"": ""{operatorCode}"",
    ""roadNumber"": ""{classNumber}"",
    ""railroadName"": ""Operator name"",
    ""equipmentType"": ""Type"",
    ""builder"": ""Manufacturer"",
    ""yearBuilt"": 1990,
    ""historicalNotes"": ""Service history"",
    ""disposition"": ""In Service / Preserved"",
    ""modelVersions"": [{{""manufacturer"": ""Auscision/etc"", ""scale"": ""HO"", ""productNumber"": """"}}]
}}";
        return (prompt, systemPrompt);
    }

    private (string prompt, string systemPrompt) BuildUrvisPrompt(EquipmentIdentification id, string equipmentTypeLine)
    {
        var urvis = id.UrvisIdentifier ?? "";

        var systemPrompt = @"You are an expert in international railway standards and equipment identification.
You have knowledge of URVIS (UN Railway Vehicle Identification System) and global railway standards.";

        var prompt = $@"Research the railway vehicle with URVIS identifier: {urvis}
{equipmentTypeLine}

Decode the URVIS identifier and search for the corresponding equipment.

Return as strict JSON only (no markdown):
{{
    ""success"": true,
    ""prototypeMatchConfidence"": ""medium"",
    ""reportingMark"": ""URVIS"",
    ""roadNumber"": ""{urvis}"",
    ""railroadName"": ""Operating railway"",
    ""equipmentType"": ""Type"",
    ""historicalNotes"": ""Available information"",
    ""disposition"": ""Status"",
    ""modelVersions"": []
}}";
        return (prompt, systemPrompt);
    }

    /// <summary>
    /// Search for surviving equipment instances (preserved cars, etc.)
    /// </summary>
    public async Task<GrokSurvivorsResult> ResearchSurvivingEquipmentAsync(
        string reportingMark,
        string? equipmentType = null,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return new GrokSurvivorsResult { Success = false, ErrorMessage = "Grok API not configured" };
        }

        var sw = Stopwatch.StartNew();

        try
        {
            var typeDesc = equipmentType != null ? $" {equipmentType}" : " refrigerator cars";
            var defaultType = equipmentType ?? "Unknown";

            var prompt = $@"You are an expert in North American railroad history and equipment preservation.

Search the web in real time and list all known surviving{typeDesc} with reporting mark ""{reportingMark}"" that are preserved today.

Include cars at museums, railroad heritage organizations, private collections, and those still in service.

Return the answer as strict JSON only (no markdown, no extra text) using this exact format:
{{
    ""success"": true,
    ""reportingMark"": ""{reportingMark}"",
    ""equipmentType"": ""{defaultType}"",
    ""totalFound"": 5,
    ""survivors"": [
        {{
            ""reportingMarksAndNumber"": ""SFRD 16811"",
            ""builtYear"": 1922,
            ""carClass"": ""Rr-19"",
            ""builder"": ""Pullman Company"",
            ""currentLocation"": ""Chandler, Arizona"",
            ""museumOrOwner"": ""Arizona Railway Museum"",
            ""condition"": ""Static display, good condition"",
            ""notes"": ""Rebuilt 1955 with steel sides""
        }}
    ]
}}

If you cannot find any surviving equipment, return:
{{""success"": true, ""reportingMark"": ""{reportingMark}"", ""totalFound"": 0, ""survivors"": []}}";

            var result = await CallGrokWithSearchAsync(prompt, PrototypeSystemPrompt, cancellationToken);
            sw.Stop();

            if (result == null)
            {
                return new GrokSurvivorsResult { Success = false, ReportingMark = reportingMark, ErrorMessage = "No response from Grok" };
            }

            var parsed = JsonSerializer.Deserialize<GrokSurvivorsResult>(result.Content ?? "{}", JsonOptions);
            if (parsed == null)
            {
                return new GrokSurvivorsResult { Success = false, ReportingMark = reportingMark, ErrorMessage = "Failed to parse response" };
            }

            _logger.LogInformation(
                "🔍 Grok survivors research found {Count} preserved {Mark} cars, {Sources} sources in {Duration}ms",
                parsed.TotalFound, reportingMark, result.SourcesUsed, sw.ElapsedMilliseconds);

            return parsed with { Citations = result.Citations, SourcesUsed = result.SourcesUsed, ResearchDuration = sw.Elapsed };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grok survivors research failed for {Mark}", reportingMark);
            return new GrokSurvivorsResult { Success = false, ReportingMark = reportingMark, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Research railroad information by reporting mark
    /// </summary>
    public async Task<GrokRailroadResult> ResearchRailroadAsync(
        string reportingMark,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return new GrokRailroadResult { Success = false, ErrorMessage = "Grok API not configured" };
        }

        var sw = Stopwatch.StartNew();

        try
        {
            var prompt = $@"You are an expert North American railroad historian.

Search the web and provide comprehensive information about the railroad with reporting mark ""{reportingMark}"".

Include:
1. Full company name and any nicknames
2. History (founded year, defunct year if applicable, mergers)
3. Operating territory and headquarters
4. Notable equipment types (freight cars, locomotives)
5. Historical society information and website

Return the answer as strict JSON only (no markdown, no extra text) using this exact format:
{{
    ""success"": true,
    ""reportingMark"": ""{reportingMark}"",
    ""fullName"": ""Full Railroad Company Name"",
    ""nickname"": ""The Route of the Chiefs"",
    ""foundedYear"": 1859,
    ""defunctYear"": 1996,
    ""isHistoric"": true,
    ""mergedInto"": ""BNSF Railway"",
    ""headquarters"": ""Chicago, Illinois"",
    ""operatingTerritory"": ""Midwest to Southwest, California"",
    ""historicalSummary"": ""Brief 2-3 sentence history"",
    ""notableEquipmentTypes"": [""Refrigerator Cars"", ""Chief Streamliners"", ""War Bonnet Diesels""],
    ""freightCarInfo"": ""Info about freight car fleet"",
    ""locomotiveInfo"": ""Info about locomotive roster"",
    ""historicalSocietyName"": ""Santa Fe Railway Historical & Modeling Society"",
    ""historicalSocietyUrl"": ""https://sfrhms.org""
}}

If you cannot find information, return: {{""success"": false, ""errorMessage"": ""reason""}}";

            var result = await CallGrokWithSearchAsync(prompt, PrototypeSystemPrompt, cancellationToken);
            sw.Stop();

            if (result == null)
            {
                return new GrokRailroadResult { Success = false, ReportingMark = reportingMark, ErrorMessage = "No response from Grok" };
            }

            var parsed = JsonSerializer.Deserialize<GrokRailroadResult>(result.Content ?? "{}", JsonOptions);
            if (parsed == null || !parsed.Success)
            {
                return new GrokRailroadResult { Success = false, ReportingMark = reportingMark, ErrorMessage = "Railroad not found" };
            }

            _logger.LogInformation(
                "🔍 Grok railroad research: {Mark} = {Name} ({Founded}-{Defunct}), {Sources} sources in {Duration}ms",
                reportingMark, parsed.FullName, parsed.FoundedYear, parsed.DefunctYear ?? 9999, result.SourcesUsed, sw.ElapsedMilliseconds);

            return parsed with { Citations = result.Citations, SourcesUsed = result.SourcesUsed, ResearchDuration = sw.Elapsed };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grok railroad research failed for {Mark}", reportingMark);
            return new GrokRailroadResult { Success = false, ReportingMark = reportingMark, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// General purpose research
    /// </summary>
    public async Task<GrokGeneralResult> ResearchAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return new GrokGeneralResult { Success = false, ErrorMessage = "Grok API not configured" };
        }

        var sw = Stopwatch.StartNew();

        try
        {
            var result = await CallGrokWithSearchAsync(query, PrototypeSystemPrompt, cancellationToken);
            sw.Stop();

            if (result == null)
            {
                return new GrokGeneralResult { Success = false, ErrorMessage = "No response from Grok" };
            }

            return new GrokGeneralResult
            {
                Success = true,
                Content = result.Content,
                Citations = result.Citations,
                SourcesUsed = result.SourcesUsed,
                ResearchDuration = sw.Elapsed
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grok general research failed");
            return new GrokGeneralResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    // ════════════════════════════════════════════════════════════════════════════
    // UNIFIED API CALL HELPER (raw HttpClient)
    // ════════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Calls the Grok Responses API with web_search tool enabled.
    /// Returns raw result with text content and citation sources.
    /// </summary>
    private async Task<GrokApiResult?> CallGrokWithSearchAsync(
        string prompt, string systemPrompt, CancellationToken cancellationToken)
    {
        var request = new
        {
            model = SearchModel,
            input = new[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = prompt }
            },
            temperature = 0.2,
            max_output_tokens = 3000,
            text = new { format = new { type = "json_object" } },
            tools = new[] { new { type = "web_search" } }
        };

        _logger.LogDebug("Calling Grok Responses API with web_search tool");

        var response = await _httpClient.PostAsJsonAsync(SearchApiUrl, request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogError("Grok API error: {Status} - {Content}", response.StatusCode, errorBody);
            return null;
        }

        var result = await response.Content.ReadFromJsonAsync<GrokResponsesResult>(JsonOptions, cancellationToken);
        if (result?.Output == null || result.Output.Length == 0)
        {
            _logger.LogWarning("Grok returned empty response");
            return null;
        }

        // Walk the output array to find the message content (skip tool call results)
        var content = string.Empty;
        foreach (var item in result.Output)
        {
            if (item.Type == "message" && item.Content != null)
            {
                foreach (var contentItem in item.Content)
                {
                    if (contentItem.Type == "output_text" && !string.IsNullOrEmpty(contentItem.Text))
                    {
                        content = contentItem.Text.Trim();
                        break;
                    }
                }
            }
            if (!string.IsNullOrEmpty(content)) break;
        }

        if (string.IsNullOrEmpty(content))
        {
            _logger.LogWarning("Grok response contained no text output");
            return null;
        }

        // Strip Grok citation tags (<grok:render>...</grok:render>) from response
        content = StripGrokCitationTags(content);

        var citations = result.Citations ?? Array.Empty<string>();
        var sourcesUsed = citations.Length;

        _logger.LogDebug("Grok response: {Length} chars, {Sources} sources, {Citations} citations",
            content.Length, sourcesUsed, citations.Length);

        return new GrokApiResult(content, citations.ToList(), sourcesUsed);
    }

    /// <summary>
    /// Internal result from the Grok API call.
    /// </summary>
    private record GrokApiResult(string Content, List<string> Citations, int SourcesUsed);

    // ════════════════════════════════════════════════════════════════════════════
    // XAI RESPONSES API DTOs
    // ════════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// xAI Responses API response format.
    /// Output is an array of items: message items contain text, tool_call items show search steps.
    /// </summary>
    private record GrokResponsesResult
    {
        public string? Id { get; init; }
        public string? Model { get; init; }
        public GrokOutputItem[]? Output { get; init; }
        public GrokUsage? Usage { get; init; }
        public string[]? Citations { get; init; }
    }

    /// <summary>
    /// An item in the Responses API output array (message, tool_call, etc.)
    /// </summary>
    private record GrokOutputItem
    {
        public string? Type { get; init; }
        public string? Role { get; init; }
        public GrokContentItem[]? Content { get; init; }
        public string? Status { get; init; }
    }

    /// <summary>
    /// Content block within a message output item
    /// </summary>
    private record GrokContentItem
    {
        public string? Type { get; init; }
        public string? Text { get; init; }
    }

    // Chat completions response records (used by GenerateSummaryAsync)
    private record GrokRawResponse
    {
        public string? Id { get; init; }
        public string? Model { get; init; }
        public GrokChoice[]? Choices { get; init; }
        public GrokUsage? Usage { get; init; }
    }

    private record GrokChoice
    {
        public int Index { get; init; }
        public GrokMessage? Message { get; init; }
        public string? FinishReason { get; init; }
    }

    private record GrokMessage
    {
        public string? Role { get; init; }
        public string? Content { get; init; }
    }

    private record GrokUsage
    {
        public int PromptTokens { get; init; }
        public int CompletionTokens { get; init; }
        public int TotalTokens { get; init; }
    }

    // ════════════════════════════════════════════════════════════════════════════
    // HELPERS
    // ════════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Regex to strip Grok citation tags of the form:
    /// <grok:render type="render_inline_citation"><argument name="citation_id">63</argument></grok:render>
    /// These tags appear embedded in the response text when webSearch citations are requested.
    /// </summary>
    private static readonly Regex GrokCitationTagRegex = new(
        @"<grok:render\s+type=""render_inline_citation""\s*>\s*<argument\s+name=""citation_id""\s*>(\d+)</argument>\s*</grok:render>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// General fallback regex for any <grok:render> tag.
    /// Catches formats that the specific inline-citation regex might miss.
    /// </summary>
    private static readonly Regex GrokGenericTagRegex = new(
        @"<grok:render[^>]*>.*?</grok:render>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Removes Grok citation tags and other internal markup from response text.
    /// Specific citation tags are replaced with [N] notation; unknown tags are silently removed.
    /// </summary>
    private static string StripGrokCitationTags(string text)
    {
        // Replace known citation tags with [N] notation
        text = GrokCitationTagRegex.Replace(text, "[$1]");

        // Remove any remaining grok:render tags (safety net for other formats)
        text = GrokGenericTagRegex.Replace(text, string.Empty);

        return text.Trim();
    }

    // ════════════════════════════════════════════════════════════════════════════
    // AI SUMMARY GENERATION (uses raw HttpClient for non-search calls)
    // ════════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Generates an AI summary from a list of facts for museum-style narratives.
    /// </summary>
    public async Task<GrokSummaryResult> GenerateSummaryAsync(
        string entityType,
        Guid entityId,
        string entityName,
        IEnumerable<string> facts,
        CancellationToken cancellationToken = default)
    {
        if (!_isEnabled)
        {
            return GrokSummaryResult.Error("Grok API not configured");
        }

        var factsList = facts.ToList();
        if (!factsList.Any())
        {
            return GrokSummaryResult.Error("No facts provided for summary generation");
        }

        try
        {
            var factsText = string.Join("\n- ", factsList.Take(50)); // Limit to 50 facts

            var systemPrompt = @"You are a museum curator writing concise, engaging descriptions for railroad equipment displays.
Your summaries should be:
- Informative but accessible to general audiences
- 2-4 sentences capturing the essence of the equipment
- Written in past or present tense as appropriate
- Highlighting what makes this equipment significant or interesting
Output strictly as JSON with no markdown.";

            var prompt = $@"Based on these research facts about {entityName} ({entityType}), write a museum-quality summary:

Facts:
- {factsText}

Return as strict JSON:
{{
    ""summary"": ""A 2-4 sentence narrative description suitable for a museum placard."",
    ""highlights"": [""Key point 1"", ""Key point 2"", ""Key point 3""]
}}";

            // Use chat API for summary (no web search needed — just synthesis)
            var request = new
            {
                model = ChatModel,
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = prompt }
                },
                temperature = 0.7,
                max_tokens = 500
            };

            var response = await _httpClient.PostAsJsonAsync(ChatApiUrl, request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Grok summary API error: {Status} - {Content}", response.StatusCode, errorBody);
                return GrokSummaryResult.Error($"API error: {response.StatusCode}");
            }

            var rawResponse = await response.Content.ReadFromJsonAsync<GrokRawResponse>(JsonOptions, cancellationToken);
            var responseContent = rawResponse?.Choices?.FirstOrDefault()?.Message?.Content?.Trim() ?? "";

            if (string.IsNullOrEmpty(responseContent))
            {
                return GrokSummaryResult.Error("Empty response from Grok");
            }

            var parsed = JsonSerializer.Deserialize<GrokSummaryJsonResponse>(responseContent, JsonOptions);

            return new GrokSummaryResult
            {
                Success = true,
                Summary = parsed?.Summary ?? responseContent,
                Highlights = parsed?.Highlights ?? new List<string>(),
                FactsUsed = factsList.Count
            };
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse Grok summary response as JSON");
            return GrokSummaryResult.Error("Failed to parse AI response");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating summary for {EntityType} {EntityId}",
                entityType, entityId);
            return GrokSummaryResult.Error(ex.Message);
        }
    }

    private record GrokSummaryJsonResponse
    {
        public string? Summary { get; init; }
        public List<string>? Highlights { get; init; }
    }
}
