/*
 * Queries the public Wikidata SPARQL endpoint for locomotives held in museum collections. Each
 * result row becomes a PrototypeEquipment, and the list goes to the prototype matching service's
 * museum roster import. HandleAsync checks a feature flag first, then ImportLocomotivesAsync runs
 * the query through ExecuteSparqlQueryAsync, which retries transient network failures, and
 * ParseLocomotiveResults, which keeps one row per item and derives identifiers, build year and
 * country code through small helpers. Errors inside the locomotive import are logged and counted
 * as zero imports, so HandleAsync still reports success. The response classes at the end mirror
 * the SPARQL JSON results shape, and GetValue reads a row's value by variable name.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraTia.Application.Commands.Prototypes;

/// <summary>
/// Handler for importing Wikidata prototypes via SPARQL queries
/// Queries Wikidata for museum locomotives
/// </summary>
public class ImportWikidataPrototypesCommandHandler : ICommandHandler<ImportWikidataPrototypesCommand, ImportWikidataPrototypesResult>
{
    private readonly IPrototypeMatchingService _prototypeService;
    private readonly IFeatureFlagService _featureFlagService;
    private readonly HttpClient _httpClient;
    private readonly ILogger<ImportWikidataPrototypesCommandHandler> _logger;

    private const string WikidataSparqlEndpoint = "https://query.wikidata.org/sparql";

    public ImportWikidataPrototypesCommandHandler(
        IPrototypeMatchingService prototypeService,
        IFeatureFlagService featureFlagService,
        IHttpClientFactory httpClientFactory,
        ILogger<ImportWikidataPrototypesCommandHandler> logger)
    {
        _prototypeService = prototypeService;
        _featureFlagService = featureFlagService;
        // The named client is created once per handler instance and reused for every query
        // attempt, including the retries.
        _httpClient = httpClientFactory.CreateClient("Wikidata");
        _logger = logger;
    }

    public async Task<ImportWikidataPrototypesResult> HandleAsync(
        ImportWikidataPrototypesCommand command,
        CancellationToken cancellationToken = default)
    {
        // Success starts true and becomes false only in the outer catch. FreightCarsImported and
        // PassengerCarsImported are never assigned here, so TotalImported equals
        // LocomotivesImported.
        var result = new ImportWikidataPrototypesResult { Success = true };

        try
        {
            // CHECK FEATURE FLAG - Wikidata imports can be disabled for maintenance/offline scenarios
            var importEnabled = await _featureFlagService.IsEnabledAsync("EnableWikidataImport", CancellationToken.None);
            // A disabled flag returns Success true with FeatureFlagDisabled set and zero counts.
            // Callers must read FeatureFlagDisabled to tell a skipped run from an empty import.
            if (!importEnabled)
            {
                _logger.LogInformation("Skipping Wikidata prototype import because feature flag 'EnableWikidataImport' is disabled");
                result.FeatureFlagDisabled = true;
                return result; // Success but no imports
            }

            _logger.LogInformation("Starting Wikidata prototype import");

            // Import locomotives from museum collections
            result.LocomotivesImported = await ImportLocomotivesAsync(cancellationToken);

            _logger.LogInformation(
                "Wikidata import completed: {Total} locomotives imported",
                result.LocomotivesImported);

            return result;
        }
        catch (Exception ex)
        {
            // Only exceptions that escape ImportLocomotivesAsync reach this catch, such as a
            // failure in the feature flag lookup. The exception message is copied into
            // ErrorMessage.
            _logger.LogError(ex, "Fatal error during Wikidata prototype import");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }

    private async Task<int> ImportLocomotivesAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Importing locomotives from Wikidata...");

        // SPARQL query for steam/diesel/electric locomotives in museums
        var sparqlQuery = @"
SELECT DISTINCT
    ?item ?itemLabel
    ?operator ?operatorLabel
    ?manufacturer ?manufacturerLabel
    ?model ?modelLabel
    ?inception
    ?museum ?museumLabel
    ?location ?locationLabel
    ?country ?countryLabel
    ?image
    ?evn ?vkm
    ?description
WHERE {
  # Locomotives in museum collections - direct instance check (no recursive P279*)
  ?item wdt:P31 wd:Q93301.                 # Instance of: locomotive (direct, no subclass traversal)
  ?item wdt:P195 ?museum.                  # Collection: in a museum

  # Optional identifiers
  OPTIONAL { ?item wdt:P137 ?operator. }   # Operator (railroad company)
  OPTIONAL { ?item wdt:P176 ?manufacturer. } # Manufacturer/builder
  OPTIONAL { ?item wdt:P31 ?model. }       # Model type
  OPTIONAL { ?item wdt:P571 ?inception. }  # Date built
  OPTIONAL { ?item wdt:P18 ?image. }       # Image

  # North American reporting marks (extracted from name/description)
  OPTIONAL { ?item schema:description ?description. FILTER(LANG(?description) = ""en"") }

  # European UIC numbers
  OPTIONAL { ?item wdt:P2815 ?evn. }       # European Vehicle Number
  OPTIONAL { ?item wdt:P137 ?vkmEntity. ?vkmEntity wdt:P5270 ?vkm. } # VKM code

  # Museum location
  OPTIONAL { ?museum wdt:P131 ?location. } # Located in (city/region)
  OPTIONAL { ?museum wdt:P17 ?country. }   # Country

  SERVICE wikibase:label { bd:serviceParam wikibase:language ""en"". }
}
LIMIT 500";

        try
        {
            var response = await ExecuteSparqlQueryAsync(sparqlQuery, cancellationToken);
            var locomotives = ParseLocomotiveResults(response);

            // An empty parse result skips the roster service entirely and reports 0 imported.
            if (locomotives.Any())
            {
                var imported = await _prototypeService.ImportMuseumRosterAsync(
                    museumSource: "Wikidata",
                    equipment: locomotives,
                    cancellationToken: cancellationToken);

                _logger.LogInformation(
                    "Imported {Count} locomotives from Wikidata",
                    imported);

                return imported;
            }

            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error importing locomotives from Wikidata");
            // A query, parse or import failure is logged and becomes a count of 0. HandleAsync
            // then still returns Success true, so the error is visible only in the log.
            return 0;
        }
    }

    private async Task<WikidataSparqlResponse> ExecuteSparqlQueryAsync(
        string sparqlQuery,
        CancellationToken cancellationToken)
    {
        // The whole query text, including its comment lines and newlines, is percent-encoded into
        // the URL. format=json requests the SPARQL JSON results layout that WikidataSparqlResponse
        // models.
        var encodedQuery = Uri.EscapeDataString(sparqlQuery);
        var url = $"{WikidataSparqlEndpoint}?query={encodedQuery}&format=json";

        _logger.LogDebug("Executing Wikidata SPARQL query: {Url}", url);

        // Delays are picked by attempt - 1. A transient failure on attempt 1 waits 5 s and one on
        // attempt 2 waits 15 s. On attempt 3 the catch filter's attempt < 3 is false, so any
        // exception propagates to the caller.
        var retryDelays = new[]
        {
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30),
        };

        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var responseJson = await _httpClient.GetStringAsync(url, cancellationToken);

                // A JsonException from malformed JSON, or the InvalidOperationException below, is
                // not classed as transient, so it propagates immediately without a retry.
                var response = JsonSerializer.Deserialize<WikidataSparqlResponse>(responseJson);
                if (response == null)
                {
                    throw new InvalidOperationException("Failed to deserialize Wikidata SPARQL response");
                }

                _logger.LogInformation(
                    "Wikidata query returned {Count} results (attempt {Attempt})",
                    response.Results?.Bindings?.Count ?? 0, attempt);

                return response;
            }
            catch (Exception ex) when (IsTransientNetworkError(ex) && attempt < 3)
            {
                var delay = retryDelays[attempt - 1];
                _logger.LogWarning(ex,
                    "Wikidata query failed on attempt {Attempt}/{MaxRetries}, retrying in {Delay}s: {Error}",
                    attempt, 3, delay.TotalSeconds, ex.Message);
                // The wait honours the caller's token and throws when cancellation arrives during
                // the delay.
                await Task.Delay(delay, cancellationToken);
            }
        }

        // Final attempt — let exceptions propagate
        var finalJson = await _httpClient.GetStringAsync(url, cancellationToken);
        var finalResponse = JsonSerializer.Deserialize<WikidataSparqlResponse>(finalJson);
        if (finalResponse == null)
        {
            throw new InvalidOperationException("Failed to deserialize Wikidata SPARQL response");
        }

        _logger.LogInformation(
            "Wikidata query returned {Count} results (final attempt)",
            finalResponse.Results?.Bindings?.Count ?? 0);

        return finalResponse;
    }

    /// <summary>
    /// Check if an exception is a transient network error worth retrying.
    /// </summary>
    private static bool IsTransientNetworkError(Exception ex)
    {
        // The check walks the InnerException chain recursively, so a wrapper exception whose root
        // cause is a socket or IO error also counts as transient. A caller cancellation also
        // surfaces as TaskCanceledException; its retry then ends at Task.Delay, which throws on
        // the cancelled token.
        return ex is HttpRequestException
            || ex is TaskCanceledException
            || ex is System.IO.IOException
            || ex is System.Net.Sockets.SocketException
            || (ex.InnerException != null && IsTransientNetworkError(ex.InnerException));
    }

    private List<PrototypeEquipment> ParseLocomotiveResults(WikidataSparqlResponse response)
    {
        var locomotives = new List<PrototypeEquipment>();
        // This set holds the item URIs of rows already turned into equipment. It is how one result
        // per Wikidata item is kept.
        var seenItems = new HashSet<string>();

        if (response.Results?.Bindings == null)
        {
            return locomotives;
        }

        foreach (var binding in response.Results.Bindings)
        {
            try
            {
                // Multi-valued properties yield several rows per item; keep only the first parsed row.
                var itemUri = binding.GetValue("item");
                // An item URI is recorded only after its row parses successfully. If the first row
                // for an item throws, a later row for the same item can still be used. Rows with
                // no item value are never deduplicated.
                if (itemUri != null && seenItems.Contains(itemUri))
                {
                    continue;
                }

                var label = binding.GetValue("itemLabel");
                // A missing description becomes an empty string, so the PRR fallback in
                // ExtractReportingMarkAndNumber simply finds nothing.
                var description = binding.GetValue("description") ?? "";

                // Try to extract North American reporting mark from label/description
                var (mark, number) = ExtractReportingMarkAndNumber(label, description);

                // Determine identification system
                var identSystem = DetermineIdentificationSystem(binding);

                // Every record is created with the equipment type "LOCOMOTIVE", whatever the
                // Wikidata model label says.
                var equipment = PrototypeEquipment.Create(identSystem, "LOCOMOTIVE");

                // Set AAR identification if North American
                if (identSystem == IdentificationSystem.NorthAmerica && !string.IsNullOrWhiteSpace(mark) && !string.IsNullOrWhiteSpace(number))
                {
                    // AAR identification is set only when both a mark and a number were extracted.
                    // A label that yields just a number leaves the record with no identification.
                    equipment.SetAarIdentification(mark, number, false);
                }
                // Set UIC identification if European
                else if (identSystem == IdentificationSystem.Europe)
                {
                    // The keeper marking comes from the operator's P5270 value and may be null
                    // when the operator has none.
                    var evn = binding.GetValue("evn");
                    if (!string.IsNullOrWhiteSpace(evn))
                    {
                        equipment.SetUicIdentification(
                            europeanVehicleNumber: evn,
                            vehicleKeeperMarking: binding.GetValue("vkm"));
                    }
                }

                // Set equipment details
                equipment.SetEquipmentDetails(
                    builder: binding.GetValue("manufacturerLabel"),
                    model: binding.GetValue("modelLabel"),
                    yearBuilt: ParseYear(binding.GetValue("inception")),
                    horsepower: null,
                    specificationsJson: null);

                // Set museum preservation details
                equipment.SetMuseumInformation(
                    museumSource: binding.GetValue("museumLabel") ?? "Wikidata",
                    museumLocation: binding.GetValue("locationLabel"),
                    museumCountry: GetCountryCode(binding.GetValue("countryLabel")),
                    currentStatus: "Preserved", // Wikidata museums typically preserve equipment
                    rosterUrl: binding.GetValue("item"),
                    photoAlbumUrl: binding.GetValue("image"));

                locomotives.Add(equipment);
                if (itemUri != null)
                {
                    seenItems.Add(itemUri);
                }
            }
            catch (Exception ex)
            {
                // A row that throws while being mapped is logged and skipped, and the loop
                // continues with the next row.
                _logger.LogWarning(ex,
                    "Failed to parse locomotive binding: {Label}",
                    binding.GetValue("itemLabel"));
            }
        }

        return locomotives;
    }

    private (string? mark, string? number) ExtractReportingMarkAndNumber(string? label, string? description)
    {
        // Example traces: "PRR 1361" splits into ["PRR","1361"], the last part parses as an int
        // and "PRR" is three uppercase letters, giving ("PRR","1361"). "Pennsylvania Railroad
        // 1361" fails the mark test on "Railroad". It gives ("PRR","1361") only if the description
        // contains "PRR", and otherwise (null,"1361"). "Big Boy" gives (null,null).
        if (string.IsNullOrWhiteSpace(label)) return (null, null);

        // Look for a reporting mark before a trailing number, or in the description
        // Several railroads: PRR, NKP, SP, WP, etc.
        var parts = label.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {
            var lastPart = parts[^1];
            // The trailing token must parse wholly as an int, so a label ending in "3985A" yields
            // no mark and no number.
            if (int.TryParse(lastPart, out _))
            {
                var numberPart = lastPart;
                var potentialMark = parts[^2];

                // Check if it's a known reporting mark format (2-4 uppercase letters)
                if (potentialMark.Length >= 2 && potentialMark.Length <= 4 && potentialMark.All(char.IsUpper))
                {
                    return (potentialMark, numberPart);
                }

                // Try to extract from description
                if (!string.IsNullOrWhiteSpace(description) && description.Contains("PRR"))
                {
                    return ("PRR", numberPart);
                }

                return (null, numberPart); // Number found but no mark
            }
        }

        return (null, null);
    }

    private IdentificationSystem DetermineIdentificationSystem(Dictionary<string, WikidataValue> binding)
    {
        // The presence of a European Vehicle Number alone selects Europe. Every other item, from
        // any country, is treated as North American.
        var evn = binding.GetValue("evn");
        if (!string.IsNullOrWhiteSpace(evn))
        {
            return IdentificationSystem.Europe;
        }

        return IdentificationSystem.NorthAmerica;
    }

    private int? ParseYear(string? dateString)
    {
        if (string.IsNullOrWhiteSpace(dateString)) return null;

        // The pattern takes the first four-digit run in the string. A SPARQL dateTime such as
        // "1941-01-01T00:00:00Z" yields 1941.
        var match = Regex.Match(dateString, @"[+-]?(\d{4})");
        if (match.Success && int.TryParse(match.Groups[1].Value, out var year))
        {
            return year;
        }

        return null;
    }

    private string? GetCountryCode(string? countryName)
    {
        // Simplified mapping of common country names
        if (string.IsNullOrWhiteSpace(countryName)) return null;
        // Only the listed English labels map to three-letter codes. Any other label that is
        // exactly three characters long is uppercased, and everything else becomes null. For
        // example, "Germany" gives "DEU" and "Switzerland" gives null.
        return countryName switch
        {
            "United States of America" => "USA",
            "United Kingdom" => "GBR",
            "Germany" => "DEU",
            "France" => "FRA",
            "Italy" => "ITA",
            "Japan" => "JPN",
            "China" => "CHN",
            "India" => "IND",
            "Russia" => "RUS",
            "Australia" => "AUS",
            "Canada" => "CAN",
            _ => countryName.Length == 3 ? countryName.ToUpper() : null
        };
    }
}

#region Wikidata SPARQL Response Models

/// <summary>
/// Root response structure from Wikidata SPARQL endpoint
/// </summary>
public class WikidataSparqlResponse
{
    /// <summary>
    /// System.Text.Json matches property names case-sensitively by default, so these attributes
    /// bind the lowercase keys of the SPARQL JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("results")]
    public WikidataResults? Results { get; set; }
}

/// <summary>
/// Results container for SPARQL query
/// </summary>
public class WikidataResults
{
    /// <summary>
    /// Each row maps SPARQL variable names to values. Variables left unbound by an OPTIONAL clause
    /// are absent from that row's dictionary.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("bindings")]
    public List<Dictionary<string, WikidataValue>>? Bindings { get; set; }
}

/// <summary>
/// A single value in a SPARQL result binding
/// </summary>
public class WikidataValue
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string? Type { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public string? Value { get; set; }
}

/// <summary>
/// Extension methods for WikidataValue dictionary access
/// </summary>
public static class WikidataExtensions
{
    public static string? GetValue(this Dictionary<string, WikidataValue> binding, string key)
    {
        // A variable missing from the row, or present with no value text, returns null. Callers
        // therefore treat null as "not supplied".
        return binding.TryGetValue(key, out var value) ? value.Value : null;
    }
}

#endregion
