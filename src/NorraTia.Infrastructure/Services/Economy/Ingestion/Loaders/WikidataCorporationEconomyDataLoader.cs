using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

/// <summary>
/// Public-domain corporation loader for the Operational-Economy lane — the parent
/// companies of railroad operators, pulled from the Wikidata SPARQL endpoint.
///
/// Source: the Wikidata SPARQL query endpoint (<c>https://query.wikidata.org/sparql</c>,
/// result format <c>application/sparql-results+json</c>). One SELECT enumerates the
/// DISTINCT parent organizations of the railway-company subtree together with each
/// parent's English label, inception (P571), dissolution (P576), and country (P17
/// resolved to its ISO-3166-1 alpha-3 code via P298):
/// <code>
/// SELECT DISTINCT ?company ?companyLabel ?inception ?dissolved ?countryCode WHERE {
///   ?rail wdt:P31/wdt:P279* wd:Q249556 .   # instance/subclass of railway company
///   ?rail wdt:P749 ?company .               # ... operated by / owned by parent
///   OPTIONAL { ?company wdt:P571 ?inception . }
///   OPTIONAL { ?company wdt:P576 ?dissolved . }
///   OPTIONAL { ?company wdt:P17 ?country . ?country wdt:P298 ?countryCode . }
///   SERVICE wikibase:label { bd:serviceParam wikibase:language "en". }
/// }
/// ORDER BY ?company
/// LIMIT 1000 OFFSET {OFFSET}
/// </code>
/// It paginates with LIMIT/OFFSET. The Wikidata QID is retained as its
/// ExternalSourceId (ExternalSourceCode = <c>WIKIDATA</c>) so the corporations are
/// identifiable end-to-end and re-runs are idempotent (the same QID maps back to the same
/// row every time).
///
/// No API key required — Wikidata query APIs are open (CC0 public-domain source).
/// </summary>
public sealed partial class WikidataCorporationEconomyDataLoader : IEconomyDataLoader
{
    /// <summary>Stable source key.</summary>
    public const string Key = "wikidata-corporations";

    private const string SparqlEndpoint = "https://query.wikidata.org/sparql";
    private const string SparqlResultsMediaType = "application/sparql-results+json";

    /// <summary>Rows returned per SPARQL query (the LIMIT clause).</summary>
    private const int PageSize = 1000;

    /// <summary>
    /// Hard ceiling on the number of paginated SPARQL calls a single run will make.
    /// Keeps a runaway pagination loop (e.g. a misbehaving endpoint that keeps returning
    /// a full page forever) from spinning indefinitely; 200 pages × 1000 rows would be
    /// 200K parent organizations.
    /// </summary>
    private const int MaxPages = 200;

    // The railway-company subtree is rooted at wd:Q249556 (railway company); every
    // ?rail that is an instance/subclass instance of it contributes its P749 parent.
    //
    // DISTINCT ?company + OPTIONALs for label/dates/country keep one binding per
    // parent QID, preserving the 1:1 QID↔row mapping the ExternalSourceId lane depends
    // on for re-run idempotency.
    private const string SparqlQueryTemplate =
        """
SELECT DISTINCT ?company ?companyLabel ?inception ?dissolved ?countryCode WHERE {
  ?rail wdt:P31/wdt:P279* wd:Q249556 .
  ?rail wdt:P749 ?company .
  OPTIONAL { ?company wdt:P571 ?inception . }
  OPTIONAL { ?company wdt:P576 ?dissolved . }
  OPTIONAL { ?company wdt:P17 ?country . ?country wdt:P298 ?countryCode . }
  SERVICE wikibase:label { bd:serviceParam wikibase:language "en". }
}
ORDER BY ?company
LIMIT {LIMIT} OFFSET {OFFSET}
""";

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Create the Wikidata-corporation loader with an injected <see cref="HttpClient"/>
    /// scoped for the Wikidata SPARQL endpoint.
    ///
    /// - Default <c>User-Agent: NorraTia/1.0 OE Ingestion</c> when none is set.
    /// - Default <c>Accept: application/sparql-results+json</c> so the endpoint answers in
    ///   SPARQL-1.1 JSON-results format.
    /// </summary>
    public WikidataCorporationEconomyDataLoader(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

        // These header defaults mutate the injected client, so they affect every request sent
        // through that instance. A caller-set User-Agent or an existing SPARQL Accept entry is
        // left alone, and the case-insensitive match keeps the Accept value from being added
        // twice.
        if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("NorraTia/1.0 OE Ingestion");

        if (!_httpClient.DefaultRequestHeaders.Accept
            .Any(a => string.Equals(a.MediaType, SparqlResultsMediaType,
                     StringComparison.OrdinalIgnoreCase)))
        {
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(SparqlResultsMediaType));
        }
    }

    /// <summary>Source descriptor (licence, attribution and access notes) for this loader.</summary>
    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey            = Key,
        DisplayName          = "Wikidata — Railway Parent-Corporation Roster",
        Publisher            = "Wikimedia Foundation / Wikidata contributors",
        License              = "CC0",
        LicenseUrl           = "https://creativecommons.org/publicdomain/zero/1.0/",
        AttributionText      = "Corporation roster data from Wikidata " +
                               "(https://www.wikidata.org), dedicated to the public domain " +
                               "under CC0 1.0. No attribution required; provided for " +
                               "transparency.",
        SourceUrl            = SparqlEndpoint,
        IsPersistable        = true,
        AccessNotes          = "Queried via the Wikidata SPARQL endpoint " +
                               "(Accept: application/sparql-results+json). Selects the " +
                               "DISTINCT parent organization (P749) of every instance/subclass " +
                               "of railway company (wd:Q249556) with rdfs:label (en), P571 " +
                               "inception, P576 dissolution, and P17 country resolved to its " +
                               "ISO-3166-1 alpha-3 code via P298. Paged with LIMIT/OFFSET. The " +
                               "Wikidata QID is retained in ExternalSourceId " +
                               "(ExternalSourceCode=WIKIDATA) for carrier→parent linking. " +
                               "Live-validated 2026-05-30 (381 distinct parents).",
    };

    /// <summary>
    /// Iterates the LIMIT/OFFSET pages of the railway-parent-companies query and yields
    /// one <see cref="EconomyDataBatch"/> per non-empty page, streamed so peak memory is
    /// one 1000-row page. Stops at the first empty or short page (the ORDER BY on
    /// ?company makes OFFSET paging deterministic), or at the <see cref="MaxPages"/>
    /// runaway-loop guard.
    /// </summary>
    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        for (var page = 0; page < MaxPages; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Page 3 starts at OFFSET 3000. With MaxPages 200 the largest offset is 199000, which
            // stays well within int range.
            var offset = page * PageSize;

            // ---- SPARQL query ------------------------------------------------
            var rows = await FetchPageAsync(offset, cancellationToken)
                .ConfigureAwait(false);

            // An empty page ends the run without yielding a batch, so consumers never receive an
            // empty Corporations list.
            if (rows.Count == 0)
            {
                // No rows on this page — the railway-parent population (or our window
                // into it) is exhausted. Stop.
                yield break;
            }

            // ---- Map queried rows → EconomyDataBatch -------------------------
            // One Corporation row per DISTINCT Wikidata QID. Dedupe is scoped per page:
            // one QID can recur across OFFSET boundaries, but a repeat WITHIN a page is
            // the same tuple twice, not two companies.
            var seenOnPage = new HashSet<string>(StringComparer.Ordinal);
            var corporations = new List<Corporation>(rows.Count);

            foreach (var binding in rows)
            {
                var corporation = TryMapCorporation(binding, seenOnPage);
                if (corporation is not null)
                    corporations.Add(corporation);
            }

            // The short-page stop happens whether or not the page yielded a mappable
            // corporation.
            if (corporations.Count > 0)
            {
                // Nothing is yielded for a page whose every row was unnamed, a duplicate, or
                // invalid, but paging still continues when that page was full.
                yield return new EconomyDataBatch
                {
                    Corporations = corporations,
                };
            }

            // The page-size check uses the raw binding count, not the mapped count. Rows dropped
            // by mapping therefore never cut pagination short.
            if (rows.Count < PageSize)
            {
                // A short page means we have reached the end of the result set. (The
                // MaxPages guard backstops a misbehaving endpoint that keeps returning
                // full pages forever.)
                yield break;
            }
        }
    }

    /// <summary>
    /// Posts one page of the query, retrying a transient status with backoff (attempts 0 to 5,
    /// so at most six tries); any other failure status throws.
    /// </summary>
    private async Task<IReadOnlyList<IReadOnlyDictionary<string, string>>> FetchPageAsync(
        int offset, CancellationToken cancellationToken)
    {
        var query = SparqlQueryTemplate
            .Replace("{LIMIT}", PageSize.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{OFFSET}", offset.ToString(System.Globalization.CultureInfo.InvariantCulture));

        for (var attempt = 0; ; attempt++)
        {
            using var response = await _httpClient
                .PostAsync(SparqlEndpoint, new StringContent(query, Encoding.UTF8, "application/sparql-query"), cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode && IsTransient(response.StatusCode) && attempt < 5)
            {
                await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
                continue;
            }

            response.EnsureSuccessStatusCode();
            return ParseBindings(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// 500 is listed alongside 429, 502, 503 and 504. Any other status, including other 5xx codes,
    /// is not treated as transient.
    /// </summary>
    private static bool IsTransient(System.Net.HttpStatusCode status) =>
        status == System.Net.HttpStatusCode.TooManyRequests ||
        status == System.Net.HttpStatusCode.ServiceUnavailable ||
        status == System.Net.HttpStatusCode.BadGateway ||
        status == System.Net.HttpStatusCode.GatewayTimeout ||
        status == System.Net.HttpStatusCode.InternalServerError;

    /// <summary>
    /// Delays grow as powers of two: attempt 0 waits 1 s, attempt 3 waits 8 s, attempt 6 waits 64
    /// s. The cancellation token aborts the wait with a TaskCanceledException.
    /// </summary>
    private static Task BackoffAsync(int attempt, CancellationToken cancellationToken) =>
        Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);

    private static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseBindings(string json)
    {
        // An empty body and an unexpected shape both throw JsonException instead of returning no
        // rows. That keeps a broken response from looking like an exhausted result set, which
        // would otherwise stop the loop silently.
        if (string.IsNullOrWhiteSpace(json))
            throw new System.Text.Json.JsonException("Wikidata SPARQL response was empty.");

        using var doc = System.Text.Json.JsonDocument.Parse(json);

        if (!doc.RootElement.TryGetProperty("results", out var results) ||
            !results.TryGetProperty("bindings", out var bindings) ||
            bindings.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            throw new System.Text.Json.JsonException(
                "Wikidata SPARQL response missing results.bindings array (unexpected shape).");
        }

        // The list capacity is the raw array length, including any bindings that are later
        // skipped.
        var list = new List<IReadOnlyDictionary<string, string>>(bindings.GetArrayLength());
        foreach (var element in bindings.EnumerateArray())
        {
            try
            {
                // A binding or column that is not a JSON object, or whose "value" is missing, not
                // a string, or blank, is skipped. As a result, absent columns simply never appear
                // as dictionary keys, and the mapper's TryGetValue calls depend on that.
                if (element.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    if (!property.Value.TryGetProperty("value", out var valueElem) ||
                        valueElem.ValueKind != System.Text.Json.JsonValueKind.String) continue;

                    var s = valueElem.GetString();
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    row[property.Name] = s;
                }

                // A binding whose columns were all skipped is still added as an empty row. It
                // counts toward rows.Count, so the page-size check sees every binding the endpoint
                // returned, even when the mapper later drops some.
                list.Add(row);
            }
            catch (InvalidOperationException)
            {
                // Skip this binding, keep going.
            }
            catch (FormatException)
            {
                // Skip this binding, keep going.
            }
        }

        return list;
    }

    private static Corporation? TryMapCorporation(
        IReadOnlyDictionary<string, string> binding,
        HashSet<string> seenOnPage)
    {
        // A parent organization with no label is not a named corporation row — skip it
        // rather than fail the whole run.
        var label = binding.TryGetValue("companyLabel", out var l) ? l.Trim() : null;
        // The label is trimmed before this check, so a whitespace-only label counts as missing.
        if (string.IsNullOrWhiteSpace(label))
            return null;

        // The QID from the entity URI (in the ?company column). This is retained as the
        // ExternalSourceId so the ingested Corporation is still identifiable end-to-end
        // and expansion runs are idempotent (the same QID maps back to the same row).
        var externalId = ExtractQid(binding.TryGetValue("company", out var c) ? c : null);

        // When Wikidata supplied the label AS the QID (no English label on the item),
        // the value is an identifier, not a name; such anonymous rows are skipped.
        if (externalId is not null && string.Equals(label, externalId, StringComparison.Ordinal))
            return null;

        // Dedupe key: the QID when present, else the upper-cased label.
        var key = externalId ?? label.ToUpperInvariant();
        // HashSet.Add returns false on a repeat, so only the first binding for a key on this page
        // becomes a row. The set is new on each page, so a QID that spans an OFFSET boundary can
        // still appear in two batches.
        if (!seenOnPage.Add(key))
            return null;

        // Inception maps to FoundedYear, dissolution to ClosedYear; a dissolution that
        // pre-dates the inception is a contradiction and is dropped rather than stored.
        var foundedYear = ParseYear(binding.TryGetValue("inception", out var inc) ? inc : null);
        var closedYear = ParseYear(binding.TryGetValue("dissolved", out var dis) ? dis : null);
        // Keeps the founded year and discards only the closed year when they contradict: inception
        // 1990 with dissolution 1985 leaves FoundedYear 1990 and ClosedYear null. Equal years are
        // kept, since only a strictly earlier close is dropped.
        if (foundedYear is int founded && closedYear is int closed && closed < founded)
            closedYear = null;

        // P17 resolved to P298 (ISO-3166-1 alpha-3) in the query; normalize through the
        // shared resolver. An unknown or absent country → null CountryCode.
        string? countryCode = null;
        if (binding.TryGetValue("countryCode", out var code) && !string.IsNullOrWhiteSpace(code))
        {
            var normalized = CountryCodeHelper.ToAlpha3(code);
            // "ZZZ" is treated as the resolver's unknown-country result and is stored as null, as
            // is a missing countryCode column.
            countryCode = string.Equals(normalized, "ZZZ",
                                        StringComparison.Ordinal)
                ? null
                : normalized;
        }

        Corporation corporation;
        try
        {
            corporation = Corporation.Create(
                name:                    label,
                parentId:                null,
                foundedYear:             foundedYear,
                dissolvedYear:           closedYear,
                headquartersCountryCode: countryCode,
                externalSourceCode:      "WIKIDATA",
                externalSourceId:        externalId);
        }
        catch (ArgumentException)
        {
            // A domain validation failure drops only this row; any other exception type still ends
            // the whole load.
            return null;
        }

        // Published source; the reference carries the QID when one is known.
        corporation.SetProvenance(
            ProvenanceConfidence.Published,
            externalId is not null ? "Wikidata-CC0:" + externalId : "Wikidata-CC0");

        return corporation;
    }

    private static string? ExtractQid(string? entityUri)
    {
        if (string.IsNullOrWhiteSpace(entityUri)) return null;
        var idx = entityUri.LastIndexOf('/');
        return idx >= 0 && idx < entityUri.Length - 1 ? entityUri[(idx + 1)..] : entityUri;
    }

    private static int? ParseYear(string? dateLiteral)
    {
        if (string.IsNullOrWhiteSpace(dateLiteral)) return null;
        // Wikidata date literals are usually formatted as ISO datetime:
        //   "+1971-04-15T00:00:00Z".
        // Extract the leading 4-digit year.
        var trimmed = dateLiteral.TrimStart('+', '-');
        if (trimmed.Length < 4) return null;
        if (!int.TryParse(trimmed.AsSpan(0, 4), System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out var year))
            return null;
        // Reject years outside a plausible range.
        return year is < 1500 or > 2100 ? null : year;
    }
}
