using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

/// <summary>
/// Industrial-facility loader. Queries the **Wikidata Query Service** for freight-relevant facility
/// classes and emits <c>EconomyIndustry</c> rows with Wikidata provenance. Wikidata is <c>CC0 1.0</c>.
///
/// <para>Each industrial-facility class (a <c>QID</c> + the <c>IndustryType</c> it maps to) is walked with
/// its own SPARQL queries, and every page that yields facilities is emitted as its own batch.</para>
///
/// <para>Each binding returns a coordinate (<c>P625</c>), an optional <c>P17</c>→<c>P298</c> ISO alpha-3
/// country, an English <c>rdfs:label</c>, and an optional inception year (<c>P571</c>, a <c>+YYYY-…</c>
/// literal). Deduped per facility QID.</para>
///
/// <para><b>Keyset pagination, not OFFSET.</b> Pages are walked in <c>ORDER BY ?f</c> with a
/// <c>FILTER(STR(?f) &gt; "lastSeen")</c> cursor; the last row of each page becomes the cursor of the
/// next one, so deep pages do not have to skip over all earlier rows.</para>
/// </summary>
public sealed class WikidataIndustryEconomyDataLoader : IEconomyDataLoader
{
    public const string Key = "wikidata-industries";

    private const string SparqlEndpoint = "https://query.wikidata.org/sparql";
    private const string SparqlResultsMediaType = "application/sparql-results+json";

    /// <summary>
    /// Industrial facilities per Wikidata query page.
    /// </summary>
    private const int PageSize = 250;

    /// <summary>
    /// Safety ceiling on pages per class, so a pathological cursor cannot spin forever.
    /// 500 pages × <see cref="PageSize"/> 250 = 125,000 facilities per class.
    /// </summary>
    private const int MaxPagesPerType = 500;

    private readonly HttpClient _httpClient;

    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey = Key,
        DisplayName = "Wikidata — Industrial Facilities",
        Publisher = "Wikimedia Foundation / Wikidata contributors",
        License = "CC0",
        LicenseUrl = "https://creativecommons.org/publicdomain/zero/1.0/",
        AttributionText = "Industrial-facility data (mines, power stations, factories, refineries, steel mills, sawmills, grain elevators) from Wikidata (https://www.wikidata.org), dedicated to the public domain under CC0 1.0. No attribution required; provided for transparency.",
        SourceUrl = SparqlEndpoint,
        IsPersistable = true,
        AccessNotes = "Curated freight-relevant facility classes (verified QIDs) queried per type with P625 coordinate, P17→P298 ISO alpha-3 country, P571 inception, inline rdfs:label (en); deduped per facility QID. KEYSET pagination (FILTER STR(?f) > lastSeen + ORDER BY ?f, no OFFSET) so deep pages stay fast; inline label (not the wikibase:label SERVICE) keeps each page under the 60s query timeout. Generic 'mine' (Q820477) excluded (would mis-type non-coal mines as CoalMine).",
    };

    public WikidataIndustryEconomyDataLoader(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

        if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("NorraTia/1.0 OE Ingestion");
        }

        if (!_httpClient.DefaultRequestHeaders.Accept.Any(a => string.Equals(a.MediaType, SparqlResultsMediaType, StringComparison.OrdinalIgnoreCase)))
        {
            _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(SparqlResultsMediaType));
        }
    }

    // One SPARQL query per facility class and page. `{LASTSEEN}` is the keyset cursor (the `?f` of the
    // previous page's last row); page 1 uses the empty string, which every entity IRI sorts after.
    private const string SparqlQueryTemplate = """
SELECT ?f ?fLabel ?coord ?iso3 ?inception WHERE {
  ?f wdt:P31/wdt:P279* wd:{QID} .
  ?f wdt:P625 ?coord .
  FILTER(STR(?f) > "{LASTSEEN}")
  OPTIONAL { ?f wdt:P17 ?c . ?c wdt:P298 ?iso3 . }
  OPTIONAL { ?f wdt:P571 ?inception . }
  OPTIONAL { ?f rdfs:label ?fLabel . FILTER(LANG(?fLabel) = "en") }
}
ORDER BY ?f
LIMIT {LIMIT}
""";

    // Walks every facility class page by page and yields one batch per page that mapped at least one
    // facility. A class ends when a page is empty or not full, or when the cursor stops advancing.
    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Dedup by facility QID across classes and pages.
        var seenQids = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (qid, industryType, _) in TypeMap)
        {
            // Cursor starts at the empty string so the first page matches the very first entity.
            var lastSeen = string.Empty;
            for (var page = 0; page < MaxPagesPerType; page++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var bindings = await FetchPageAsync(qid, lastSeen, cancellationToken).ConfigureAwait(false);
                if (bindings.Count == 0)
                {
                    break;
                }

                // The page is ordered by ?f, so its last row is the next page's cursor.
                var nextCursor = bindings[^1].TryGetValue("f", out var lastUri) ? lastUri : null;

                var industries = new List<EconomyIndustry>(bindings.Count);
                foreach (var binding in bindings)
                {
                    var facilityUri = binding.TryGetValue("f", out var uri) ? uri : null;
                    var facilityQid = ExtractQid(facilityUri);
                    // A QID already emitted under an earlier class or page is skipped, so a
                    // facility matching several classes keeps the first class in TypeMap order;
                    // rows with no parsable QID are never deduped.
                    if (facilityQid is not null && !seenQids.Add(facilityQid))
                    {
                        continue;
                    }

                    var mapped = TryMapIndustry(binding, industryType);
                    if (mapped is not null)
                    {
                        industries.Add(mapped);
                    }
                }

                if (industries.Count > 0)
                {
                    yield return new EconomyDataBatch { Industries = industries };
                }

                // A page that isn't full means the class is exhausted; a stalled cursor ends it too.
                if (bindings.Count < PageSize || string.IsNullOrEmpty(nextCursor) || nextCursor == lastSeen)
                {
                    break;
                }

                lastSeen = nextCursor;
            }
        }
    }

    private async Task<IReadOnlyList<IReadOnlyDictionary<string, string>>> FetchPageAsync(string qid, string lastSeen, CancellationToken cancellationToken)
    {
        // The cursor is spliced into a quoted SPARQL string literal, so backslashes are escaped
        // before quotes; reversing the order would double-escape the backslashes added for quotes.
        var escapedLastSeen = lastSeen.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var query = SparqlQueryTemplate.Replace("{QID}", qid).Replace("{LASTSEEN}", escapedLastSeen).Replace("{LIMIT}", PageSize.ToString(CultureInfo.InvariantCulture));
        var requestUri = SparqlEndpoint + "?format=json&query=" + Uri.EscapeDataString(query);

        // Attempts per page: transient failures (429 rate-limit, 500/502/503/504, request/JSON faults) are
        // retried with exponential backoff (2s, 4s, 8s, 16s) before the page is given up on.
        const int MaxAttempts = 5;

        // The loop only exits by returning parsed bindings or by an exception; every catch filter
        // stops matching on the fifth attempt, so the last failure propagates to the caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the status check below runs
                // before the body is downloaded.
                using var response = await _httpClient.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    return ParseBindings(json);
                }

                // A non-transient status, or a transient one on the last attempt, falls through to
                // the throw below.
                if (IsTransient(response.StatusCode) && attempt < MaxAttempts)
                {
                    await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                throw new HttpRequestException($"Wikidata SPARQL request failed (type {qid}, after {lastSeen}): {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
            catch (HttpRequestException) when (attempt < MaxAttempts)
            {
                // The HttpRequestException thrown above for a failed status is caught here too, so
                // it is retried like a network fault until the attempts run out.
                await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < MaxAttempts)
            {
                // Per-request timeout (not host cancellation) — treat as transient and retry.
                await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException) when (attempt < MaxAttempts)
            {
                // Empty bodies and bodies without results.bindings are raised as JsonException by
                // ParseBindings, so they are retried the same way as malformed JSON.
                await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// HTTP 429 (throttled), 500, 502, 503 and 504 are worth retrying; everything else
    /// is a hard failure surfaced immediately.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status)
    {
        return status is HttpStatusCode.TooManyRequests
            or HttpStatusCode.InternalServerError
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;
    }

    private static Task BackoffAsync(int attempt, CancellationToken cancellationToken)
    {
        // attempt 1 waits 2s and attempt 4 waits 16s; attempt 5 never backs off because every
        // retry path requires attempt < MaxAttempts.
        var seconds = Math.Pow(2, attempt); // 2s, 4s, 8s, 16s
        return Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);
    }

    private static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseBindings(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new JsonException("Wikidata SPARQL response was empty.");
        }

        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("results", out var results)
            || !results.TryGetProperty("bindings", out var bindings)
            || bindings.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Wikidata SPARQL response missing results.bindings array.");
        }

        var rows = new List<IReadOnlyDictionary<string, string>>(bindings.GetArrayLength());
        foreach (var binding in bindings.EnumerateArray())
        {
            if (binding.ValueKind != JsonValueKind.Object)
            {
                // Non-object bindings are dropped, so the row count can be lower than the raw page
                // size; this can end a class early when compared with PageSize.
                continue;
            }

            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in binding.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (property.Value.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String)
                {
                    var text = value.GetString();
                    // Blank values are left out of the row, so callers see blank and absent fields
                    // alike as a missing key.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        row[property.Name] = text;
                    }
                }
            }

            rows.Add(row);
        }

        return rows;
    }

    private static EconomyIndustry? TryMapIndustry(IReadOnlyDictionary<string, string> binding, IndustryType type)
    {
        var name = binding.TryGetValue("fLabel", out var label) ? label.Trim() : null;
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // An entity without an English label echoes its QID as the label; skip it.
        var facilityQid = ExtractQid(binding.TryGetValue("f", out var uri) ? uri : null);
        // The label is compared to the QID taken from ?f with an ordinal match, so only an exact
        // echo such as "Q123" for entity Q123 is rejected.
        if (facilityQid is not null && string.Equals(name, facilityQid, StringComparison.Ordinal))
        {
            return null;
        }

        if (name.Length > 200)
        {
            // Names are cut to at most 200 characters before Create is called.
            name = name.Substring(0, 200);
        }

        if (!binding.TryGetValue("coord", out var coord) || ParsePoint(coord) is not { } point)
        {
            return null;
        }

        var (latitude, longitude) = point;
        // Coordinates outside the WGS84 ranges are dropped rather than clamped.
        if (latitude < -90m || latitude > 90m || longitude < -180m || longitude > 180m)
        {
            return null;
        }

        var countryCode = CountryCodeHelper.ToAlpha3(binding.TryGetValue("iso3", out var iso3) ? iso3 : null);
        var inceptionYear = ParseYear(binding.TryGetValue("inception", out var inception) ? inception : null);

        EconomyIndustry industry;
        try
        {
            // Create rejecting the values with an ArgumentException drops only this facility
            // instead of failing the whole page.
            industry = EconomyIndustry.Create(name, type.ToString(), null, null, latitude, longitude, countryCode, null, inceptionYear, null, "Modern", null, false, null);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // Provenance carries the facility QID when one was extracted, e.g. "Wikidata-CC0:Q42";
        // otherwise it carries only the source tag.
        industry.SetProvenance(ProvenanceConfidence.Medium, facilityQid is null ? "Wikidata-CC0" : "Wikidata-CC0:" + facilityQid, null);
        return industry;
    }

    // WKT "Point(longitude latitude)" -> (latitude, longitude).
    private static (decimal Latitude, decimal Longitude)? ParsePoint(string wkt)
    {
        if (string.IsNullOrWhiteSpace(wkt))
        {
            return null;
        }

        // The regex takes only plain decimals with no exponent; any other form returns null and
        // the facility is skipped.
        var match = WktPoint.Match(wkt);
        if (!match.Success)
        {
            return null;
        }

        // WKT puts longitude first, so group 1 is longitude and group 2 is latitude, e.g.
        // "Point(13.4 52.5)" gives (52.5, 13.4).
        if (!decimal.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)
            || !decimal.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude))
        {
            return null;
        }

        return (latitude, longitude);
    }

    private static string? ExtractQid(string? entityUri)
    {
        if (string.IsNullOrWhiteSpace(entityUri))
        {
            return null;
        }

        var slash = entityUri.LastIndexOf('/');
        // A value with no slash, or one ending in a slash, is returned whole instead of an empty
        // QID.
        if (slash < 0 || slash >= entityUri.Length - 1)
        {
            return entityUri;
        }

        return entityUri.Substring(slash + 1);
    }

    private static int? ParseYear(string? dateLiteral)
    {
        if (string.IsNullOrWhiteSpace(dateLiteral))
        {
            return null;
        }

        // Leading signs are stripped, so a BCE date such as "-0500-…" reads as year 500 and is
        // then dropped by the range check below.
        var trimmed = dateLiteral.TrimStart('+', '-');
        if (trimmed.Length < 4)
        {
            return null;
        }

        // Only the first four digits are read, e.g. "+1923-00-00T00:00:00Z" gives 1923; a
        // five-digit year like "+12000" reads as 1200.
        if (!int.TryParse(trimmed.AsSpan(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var year))
        {
            return null;
        }

        // Years outside 1700–2100 are treated as unknown rather than rejecting the facility.
        if (year < 1700 || year > 2100)
        {
            return null;
        }

        return year;
    }

    // Industrial-facility classes walked in order, each mapped to its IndustryType.
    private static readonly (string QID, IndustryType IndustryType, string Description)[] TypeMap =
    [
        ("Q959309", IndustryType.CoalMine, "coal mine"),
        ("Q12353044", IndustryType.ChemicalPlant, "oil refinery"),
        ("Q905286", IndustryType.ChemicalPlant, "chemical plant"),
        ("Q2069494", IndustryType.SteelMill, "steel mill"),
        ("Q505213", IndustryType.Sawmill, "sawmill"),
        ("Q1520009", IndustryType.GrainElevator, "grain elevator"),
        ("Q11689547", IndustryType.Factory, "cement plant"),
        ("Q131734", IndustryType.Factory, "brewery"),
        ("Q159719", IndustryType.Factory, "power station"),
        ("Q83405", IndustryType.Factory, "factory"),
    ];

    private static readonly Regex WktPoint = new(@"Point\(\s*(-?\d+(?:\.\d+)?)\s+(-?\d+(?:\.\d+)?)\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
