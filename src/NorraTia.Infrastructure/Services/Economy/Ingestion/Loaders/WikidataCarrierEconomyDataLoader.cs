using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

/// <summary>
/// CC0 carrier-roster loader that harvests railway-company entities from
/// the Wikidata SPARQL endpoint (<c>https://query.wikidata.org/sparql</c>)
/// and maps each one onto a persistable
/// <see cref="NorraTia.Domain.Entities.Economy.Carrier"/>. Wikidata
/// does not carry US DOT operating authority, so the carriers are keyed
/// on <c>Name</c>.
/// </summary>
/// <remarks>
/// <para>
/// Source is Wikidata, governed by CC0. Implements the
/// <see cref="IEconomyDataLoader"/> contract (an
/// <see cref="System.Collections.Generic.IAsyncEnumerable{T}"/> yielding
/// <see cref="EconomyDataBatch"/>).
/// </para>
/// <para>
/// A row that cannot be mapped onto a carrier is skipped; the other
/// carriers in the same page still persist.
/// </para>
/// </remarks>
public sealed class WikidataCarrierEconomyDataLoader : IEconomyDataLoader
{
    /// <summary>Stable registration / lookup key for this loader.</summary>
    public const string Key = "wikidata-carriers";

    private const string SparqlEndpoint = "https://query.wikidata.org/sparql";
    private const string SparqlResultsMediaType = "application/sparql-results+json";
    private const int PageSize = 1000;
    private const int MaxPages = 200;

    private readonly HttpClient _httpClient;

    // Wikidata selection query (SPARQL 1.1, paged). Q249556 = Wikidata
    // "railway company" item; P31/P279* catches direct instances and
    // subclasses. P8671 = reporting mark; P749 = parent (seeds a future
    // Corporation-link pass); P571/P576 = inception/dissolution
    // point-in-time; P17 = country.
    private const string SparqlQueryTemplate =
        "SELECT ?company ?companyLabel ?inception ?dissolved ?reportingMark ?parent ?countryLabel WHERE {\r\n" +
        "  ?company wdt:P31/wdt:P279* wd:Q249556 .\r\n" +
        "  OPTIONAL { ?company wdt:P571 ?inception . }\r\n" +
        "  OPTIONAL { ?company wdt:P576 ?dissolved . }\r\n" +
        "  OPTIONAL { ?company wdt:P8671 ?reportingMark . }\r\n" +
        "  OPTIONAL { ?company wdt:P749 ?parent . }\r\n" +
        "  OPTIONAL { ?company wdt:P17 ?country . }\r\n" +
        "  SERVICE wikibase:label { bd:serviceParam wikibase:language \"en\". }\r\n" +
        "}\r\n" +
        "ORDER BY ?company\r\n" +
        "LIMIT {LIMIT} OFFSET {OFFSET}";

    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey = Key,
        DisplayName = "Wikidata — Railway Company Roster",
        Publisher = "Wikimedia Foundation / Wikidata contributors",
        License = "CC0",
        LicenseUrl = "https://creativecommons.org/publicdomain/zero/1.0/",
        AttributionText =
            "Carrier roster data from Wikidata (https://www.wikidata.org), " +
            "dedicated to the public domain under CC0 1.0. No attribution " +
            "required; provided for transparency.",
        SourceUrl = SparqlEndpoint,
        IsPersistable = true,
        AccessNotes =
            "Queried via the Wikidata SPARQL endpoint (Accept: " +
            $"{SparqlResultsMediaType}). Selects instances/subclasses " +
            "of railway company (wd:Q249556) with rdfs:label (en), " +
            "P571 inception, P576 dissolution, P8671 reporting mark, " +
            "P749 parent, P17 country. Paged with LIMIT/OFFSET. P749 " +
            "parent QID retained in notes for a later Corporation-link pass."
    };

    public WikidataCarrierEconomyDataLoader(HttpClient httpClient)
    {
        // The HttpClient is not disposed here. Its lifetime stays with the caller.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

        // Polite Wikidata usage: identifiable User-Agent + explicit
        // SPARQL results content negotiation.
        if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("NorraTia/1.0 OE Ingestion");
        }
        if (!_httpClient.DefaultRequestHeaders.Accept.Any(
                a => string.Equals(a.MediaType, SparqlResultsMediaType, StringComparison.OrdinalIgnoreCase)))
        {
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue(SparqlResultsMediaType));
        }
    }

    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Paging is capped at MaxPages; with PageSize 1000 that is at most 200,000 rows (offsets 0
        // through 199,000). Rows past the cap are never fetched, and no error is raised.
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        for (int page = 0; page < MaxPages; page++)
        {
            // The cancellation check runs before each page request. Cancellation is also passed to
            // the HTTP call and the backoff delay.
            cancellationToken.ThrowIfCancellationRequested();
            int offset = page * PageSize;

            EconomyDataBatch? pageBatch = null;

            IReadOnlyList<IReadOnlyDictionary<string, string>> bindings =
                await FetchPageAsync(offset, cancellationToken).ConfigureAwait(false);

            if (bindings.Count == 0)
            {
                // An empty page ends paging even when earlier pages were full. That covers an
                // offset past the end and a blank body from FetchPageAsync.
                yield break;
            }

            // Map every row; a row that fails to map is skipped and the
            // valid carriers in the page still persist.
            var carriers = new List<Carrier>(bindings.Count);
            foreach (IReadOnlyDictionary<string, string> b in bindings)
            {
                Carrier? c = TryMapCarrier(b);
                if (c is not null && seenNames.Add(c.Name)) { carriers.Add(c); }
            }

            // A page with raw rows but ZERO valid carriers yields nothing;
            // paging continues with the next page.
            if (carriers.Count > 0)
            {
                pageBatch = new EconomyDataBatch { Carriers = carriers };
                yield return pageBatch;
            }

            // A short page is the last one.
            if (bindings.Count < PageSize)
            {
                yield break;
            }
        }
    }

    private async Task<IReadOnlyList<IReadOnlyDictionary<string, string>>> FetchPageAsync(
        int offset, CancellationToken cancellationToken)
    {
        // The query text is rebuilt for every page. Only the {LIMIT} and {OFFSET} tokens change.
        // ORDER BY ?company keeps the offsets stable between requests.
        string query = SparqlQueryTemplate
            .Replace("{LIMIT}", PageSize.ToString(CultureInfo.InvariantCulture))
            .Replace("{OFFSET}", offset.ToString(CultureInfo.InvariantCulture));

        const int MaxAttempts = 5;
        // The loop has no exit condition. Each pass either returns, throws, or retries through
        // continue, and the attempt < MaxAttempts check bounds the retries.
        for (int attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using HttpResponseMessage response = await _httpClient
                .PostAsync(
                    SparqlEndpoint,
                    new StringContent(query, System.Text.Encoding.UTF8, "application/sparql-query"),
                    cancellationToken)
                .ConfigureAwait(false);

            // Transient status → bounded exponential backoff. A
            // non-transient non-success status throws
            // EnsureSuccessStatusCode to the caller.
            if (!response.IsSuccessStatusCode)
            {
                if (IsTransient(response.StatusCode) && attempt < MaxAttempts)
                {
                    await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                // This is reached on a non-transient status, or on a transient one once
                // MaxAttempts is used up. It throws HttpRequestException, and the
                // HttpRequestException ends the whole enumeration.
                response.EnsureSuccessStatusCode();
            }

            // Some proxies / CDNs return 200 OK with an empty body on a
            // transient error. Treat empty as exhausted (end of paging)
            // so a transient blank does not crash the load; a real SPARQL
            // response always carries its JSON envelope.
            string json = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            // A blank 200 body comes back as an empty list. LoadAsync takes that as the end of the
            // roster, so any later pages are not requested.
            return string.IsNullOrWhiteSpace(json)
                ? Array.Empty<IReadOnlyDictionary<string, string>>()
                : ParseBindings(json);
        }
    }

    private static bool IsTransient(HttpStatusCode status) =>
        status is HttpStatusCode.TooManyRequests
            or HttpStatusCode.InternalServerError
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// The delay is 2^attempt seconds. Attempts 1 to 4 wait 2, 4, 8 and 16 seconds, 30 s in total,
    /// before the fifth and final try. Cancellation during the wait throws TaskCanceledException.
    /// </summary>
    private static Task BackoffAsync(int attempt, CancellationToken cancellationToken) =>
        Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);

    // Parses a SPARQL "results.bindings" array into one
    // dictionary per row:
    //   - JsonElement.TryGetProperty returns a bool — use it instead of
    //     a bare indexer.
    //   - A non-string/empty value is skipped, never cast.
    //   - An empty or malformed-shape body throws JsonException.
    private static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseBindings(string json)
    {
        // Empty / whitespace body → treat as a SPARQL JSON-shape fault.
        if (string.IsNullOrWhiteSpace(json))
        {
            // FetchPageAsync already handles a blank body, so this only matters if ParseBindings
            // gets a new caller.
            throw new JsonException("Wikidata SPARQL response was empty.");
        }

        using JsonDocument doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out JsonElement results) ||
            !results.TryGetProperty("bindings", out JsonElement bindings) ||
            bindings.ValueKind != JsonValueKind.Array)
        {
            // Not the expected SPARQL JSON shape.
            throw new JsonException("Wikidata SPARQL response missing results.bindings array (unexpected shape).");
        }

        // One row dictionary is added per binding object. The OPTIONAL joins can produce several
        // rows for the same ?company when it has several marks, parents, countries or dates.
        var rows = new List<IReadOnlyDictionary<string, string>>(bindings.GetArrayLength());
        foreach (JsonElement b in bindings.EnumerateArray())
        {
            try
            {
                if (b.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                // Enumerate the object properties and read each "value" string.
                foreach (JsonProperty prop in b.EnumerateObject())
                {
                    // Each SPARQL binding value is an object such as {"type":..,"value":..}.
                    // Anything else is ignored rather than failing the row.
                    if (prop.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (prop.Value.TryGetProperty("value", out JsonElement valElem) &&
                        valElem.ValueKind == JsonValueKind.String)
                    {
                        string v = valElem.GetString()!;
                        // A blank value is left out of the row entirely. Downstream code therefore
                        // sees a missing key, never an empty string.
                        if (!string.IsNullOrWhiteSpace(v))
                        {
                            row[prop.Name] = v;
                        }
                    }
                }

                // A row with no usable values is still added as an empty dictionary. TryMapCarrier
                // then rejects it because it has no companyLabel.
                rows.Add(row);
            }
            catch (Exception ex) when (ex is
                InvalidOperationException or FormatException)
            {
                // A single malformed row is skipped; good rows in the
                // same page are still returned.
            }
        }

        return rows;
    }

    // Maps one binding [?company, ?companyLabel, ?inception,
    // ?dissolved, ?reportingMark, ?parent, ?countryLabel] onto a
    // Carrier, returning null when the label is blank, the label is only
    // the entity Qid, or the domain factory rejects the values. The
    // returned Carrier has its provenance stamp already applied
    // (ProvenanceConfidence.Attested).
    private static Carrier? TryMapCarrier(IReadOnlyDictionary<string, string> binding)
    {
        // The label is trimmed before the blank check and the Qid comparison, so surrounding
        // whitespace never reaches Carrier.Name.
        string? labelRaw = binding.TryGetValue("companyLabel", out string? lr)
            ? lr.Trim()
            : null;
        if (string.IsNullOrWhiteSpace(labelRaw))
        {
            return null;
        }

        // A label that is itself only the entity Qid (the SERVICE
        // wikibase:label fallback when no English label exists) would
        // break the natural-key merge, so the row is skipped.
        string? qidRaw = binding.TryGetValue("company", out string? qr)
            ? qr
            : null;
        // A company URI that cannot be reduced gives an unchanged string. The label comparison and
        // the notes then use that string as the key.
        string? company = ExtractQid(qidRaw);
        if (company is not null &&
            string.Equals(labelRaw, company, StringComparison.Ordinal))
        {
            return null;
        }

        string? reportingMark = binding.TryGetValue("reportingMark", out string? rm) &&
            !string.IsNullOrWhiteSpace(rm)
            ? rm.Trim()
            : null;

        // A date that fails to parse or falls outside the range becomes null, and the row is kept
        // without that year.
        int? inceptionYear = ParseYear(binding.TryGetValue("inception", out string? inc)
            ? inc
            : null);
        int? dissolvedYear = ParseYear(binding.TryGetValue("dissolved", out string? dis)
            ? dis
            : null);

        // Era-window invariant: InceptionYear ≤ DissolvedYear when both
        // present. A source inversion drops the dissolution year.
        if (inceptionYear.HasValue && dissolvedYear.HasValue &&
            dissolvedYear.Value < inceptionYear.Value)
        {
            dissolvedYear = null;
        }

        string? parentRef = ExtractQid(binding.TryGetValue("parent", out string? par) ? par : null);

        // A factory / invariant failure is a skipped row, not a crash.
        Carrier carrier;
        try
        {
            // Every mapped carrier is created as an NPC with the modes fixed at ["Rail"]. Fields
            // Wikidata does not carry (IATA, IMO and parent corporation) are passed as null.
            carrier = Carrier.CreateNpc(
                name: labelRaw!,
                reportingMark: reportingMark,
                iataCode: null,
                imoCode: null,
                modesOperatedJson: "[\"Rail\"]",
                foundedYear: inceptionYear,
                dissolvedYear: dissolvedYear,
                parentCorporationId: null);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // The parent-Qid linkage is recorded in the source notes (no FK
        // target until a later Corporation-link pass).
        string notes = company is null
            ? "Wikidata-CC0"
            : parentRef is null
                ? $"Wikidata-CC0:{company}"
                : $"Wikidata-CC0:{company};parent={parentRef}";
        carrier.SetProvenance(ProvenanceConfidence.Attested, notes);
        return carrier;
    }

    // Entity URIs come back as "http://www.wikidata.org/entity/Q31040".
    // Strip the namespace prefix to the bare Qid token; a malformed
    // (non-URI) value falls through unchanged. Null when absent.
    private static string? ExtractQid(string? entityUri)
    {
        if (string.IsNullOrWhiteSpace(entityUri)) { return null; }

        int slash = entityUri.LastIndexOf('/');
        if (slash < 0 || slash >= entityUri.Length - 1) { return entityUri; }
        return entityUri.Substring(slash + 1);
    }

    // xsd:date / xsd:gYear literal (e.g. "1997-10-14T00:00:00Z" or
    // "+1997-10-14-05:00") → year. A leading sign is stripped.
    // An unparseable prefix returns null rather than crashing; an
    // out-of-range year also returns null.
    private static int? ParseYear(string? dateLiteral)
    {
        if (string.IsNullOrWhiteSpace(dateLiteral)) { return null; }

        // Strip a leading +/- then take the first four digits.
        string trimmedSign = dateLiteral.TrimStart('+', '-');
        // Fewer than four characters after the sign cannot hold a year, so the literal returns
        // null.
        if (trimmedSign.Length < 4) { return null; }

        if (!int.TryParse(
                trimmedSign.AsSpan(0, 4),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int year))
        {
            return null;
        }

        // Plausibility guardrail: a year outside this range is treated
        // as a source artifact.
        if (year < 1800 || year > 2100) { return null; }

        return year;
    }
}
