using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

/// <summary>
/// Open Economy live loader for the FRA / BTS **North American Rail Network
/// (NARN)**, published by the Bureau of Transportation Statistics as ArcGIS
/// feature services.
///
/// NARN ships nodes and edges as two separate layers:
///
/// <list type="bullet">
///   <item><b>Lines</b> — <c>NTAD_North_American_Rail_Network_Lines</c>. Every
///   feature is a <c>LineString</c> edge with its two endpoint node ids in the
///   attributes, so the FROM→TO edge topology is explicit.</item>
///   <item><b>Nodes</b> — <c>NTAD_North_American_Rail_Network_Nodes</c>. Every
///   feature is a <c>Point</c> station / junction / yard / crossing with its
///   stable node id and functional class.</item>
/// </list>
///
/// Both layers are ingested via one shared code path: the ArcGIS REST
/// <c>query</c> endpoint is called with <c>f=geojson</c> and paged with
/// <c>resultOffset</c> / <c>resultRecordCount</c>.
///
/// PROVENANCE: BTS/NTAD data is U.S. Government work (public domain).
///
/// The edge distance is computed here from the <c>LineString</c> geometry, and
/// <c>ValidFromEra</c> is fixed <c>"Modern"</c> (NARN is the modern network).
/// </summary>
public sealed class NarnRailEconomyDataLoader : IEconomyDataLoader
{
    /// <summary>Stable <see cref="IEconomyDataLoader.Key"/> for rail overlay (NARN).</summary>
    public const string Key = "fra-narn";

    /// <summary>External source tag stamped onto every ingested node.</summary>
    public const string ExternalSourceCode = "NARN";

    /// <summary>Default ArcGIS REST query endpoint for the NARN node layer (point features).</summary>
    public const string DefaultNodesUrl =
        "https://services.arcgis.com/xOi1kZaI0eWDREZv/arcgis/rest/services/NTAD_North_American_Rail_Network_Nodes/FeatureServer/0/query";

    /// <summary>Default ArcGIS REST query endpoint for the NARN line layer (LineString features with from/to endpoint ids).</summary>
    public const string DefaultLinesUrl =
        "https://services.arcgis.com/xOi1kZaI0eWDREZv/arcgis/rest/services/NTAD_North_American_Rail_Network_Lines/FeatureServer/0/query";

    private const decimal AverageRailKph = 35m;

    private readonly HttpClient _http;
    private readonly ILogger<NarnRailEconomyDataLoader> _logger;
    private readonly string _nodesUrl;
    private readonly string _linesUrl;
    private readonly int _pageSize;

    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey = "fra-narn",
        DisplayName = "FRA / BTS North American Rail Network (NARN)",
        Publisher = "U.S. DOT — Federal Railroad Administration / Bureau of Transportation Statistics",
        License = "US-Gov-PD",
        LicenseUrl = "https://www.usa.gov/government-works",
        AttributionText = "North American Rail Network (NARN) Lines & Nodes. Source: U.S. Department of Transportation, Bureau of Transportation Statistics / Federal Railroad Administration (National Transportation Atlas Database). Public domain (U.S. Government work).",
        SourceUrl = "https://data-usdot.opendata.arcgis.com/search?q=North%20American%20Rail%20Network",
        IsPersistable = true,
        AccessNotes =
            "BTS/NTAD ArcGIS REST feature services queried as f=geojson, paged via resultOffset/resultRecordCount. " +
            "Node functional class mapped to EconomyNodeType; edge DistanceKm derived from the line LineString. " +
            "validFromEra=Modern (NARN is the modern network)."
    };

    public NarnRailEconomyDataLoader(
        HttpClient httpClient,
        ILogger<NarnRailEconomyDataLoader> logger,
        string? nodesQueryUrl = null,
        string? linesQueryUrl = null,
        int pageSize = 1000)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // An existing User-Agent on a shared HttpClient is left untouched.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            _http.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 OE Ingestion");
        }

        _nodesUrl = string.IsNullOrWhiteSpace(nodesQueryUrl) ? DefaultNodesUrl : nodesQueryUrl;
        _linesUrl = string.IsNullOrWhiteSpace(linesQueryUrl) ? DefaultLinesUrl : linesQueryUrl;
        // A page size below 1 falls back to 1000; with zero the offset would never advance.
        _pageSize = pageSize < 1 ? 1000 : pageSize;
    }

    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // NARN node id (string) -> deterministic EconomyNode.Id, so edges can be
        // stitched onto the ingested node ids. Nodes are streamed first so every
        // later edge page has its endpoints in memory.
        var nodeIdToGuid = new Dictionary<string, Guid>(StringComparer.Ordinal);

        // ---------- Pass 1: node points ----------
        await foreach (var doc in FetchPagesAsync(_nodesUrl, cancellationToken).ConfigureAwait(false))
        {
            // Checked per page and per feature so that a long page can be abandoned mid-way.
            cancellationToken.ThrowIfCancellationRequested();

            var nodesInPage = new List<EconomyNode>();
            foreach (var feature in EnumerateFeatures(doc))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var node = TryBuildNode(feature, nodeIdToGuid);
                if (node is not null)
                {
                    nodesInPage.Add(node);
                }
            }

            if (nodesInPage.Count > 0)
            {
                yield return new EconomyDataBatch { Nodes = nodesInPage };
            }
        }

        // ---------- Pass 2: line edges ----------
        await foreach (var doc in FetchPagesAsync(_linesUrl, cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var edgesInPage = new List<EconomyEdge>();
            foreach (var feature in EnumerateFeatures(doc))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var edge = TryBuildEdge(feature, nodeIdToGuid);
                if (edge is not null)
                {
                    edgesInPage.Add(edge);
                }
            }

            if (edgesInPage.Count > 0)
            {
                yield return new EconomyDataBatch { Edges = edgesInPage };
            }
        }
    }

    // ------------------------------------------------------------------
    //  Builders
    // ------------------------------------------------------------------

    /// <summary>
    ///   Builds an <see cref="EconomyNode"/> from a single node-layer GeoJSON
    ///   feature. Returns <c>null</c> for any malformed / unmappable feature
    ///   (missing id or geometry) so one bad record cannot abort the
    ///   whole ingest.
    /// </summary>
    private EconomyNode? TryBuildNode(JsonElement feature, Dictionary<string, Guid> nodeIdToGuid)
    {
        try
        {
            if (!feature.TryGetProperty("properties", out var props))
            {
                return null;
            }

            // Candidate fields are tried in order; a numeric id is kept as its raw JSON text, so
            // 123 and "123" map to the same key.
            var externalId = ReadString(props, "FRANODEID", "FRANODE", "NODEID", "OBJECTID");
            if (string.IsNullOrWhiteSpace(externalId))
            {
                return null;
            }

            // Representative point of the feature geometry via the shared helper.
            var rep = GeometryImportHelper.ParseRepresentativePoint(RawGeometryJson(feature));
            // Features without a usable geometry are skipped, so they never enter the id map and
            // their edges are dropped too.
            if (rep is null)
            {
                return null;
            }

            var (country, region) = ResolveCountryRegion(props);
            var nodeType = MapNodeType(props);
            var displayName = ReadString(props, "NODENAME", "STATION", "PLACENAME", "NAME")
                ?? $"NARN Node {externalId}";

            var node = EconomyNode.Create(
                mode: EconomyMode.Rail,
                nodeType: nodeType,
                name: displayName,
                latitude: rep.Value.Latitude,
                longitude: rep.Value.Longitude,
                countryCode: country,
                regionCode: region,
                validFromEra: "Modern",
                validToEra: null,
                externalSourceId: externalId,
                externalSourceCode: ExternalSourceCode);

            var id = DeterministicId(externalId);
            node.OverrideId(id);
            node.SetProvenance(ProvenanceConfidence.Curated, "NARN-USGovPD");

            // Later duplicates of the same NARN id overwrite the entry, but DeterministicId yields
            // the same Guid for them, so the edge lookup is unaffected.
            nodeIdToGuid[externalId] = id;

            return node;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException
            or InvalidOperationException or JsonException or KeyNotFoundException)
        {
            _logger.LogDebug(ex, "Skipping malformed NARN rail node feature.");
            return null;
        }
    }

    /// <summary>
    ///   Builds an <see cref="EconomyEdge"/> from a line-layer GeoJSON feature,
    ///   stitching its FROM/TO NARN node ids onto the nodes ingested in pass 1.
    /// </summary>
    private EconomyEdge? TryBuildEdge(JsonElement feature, Dictionary<string, Guid> nodeIdToGuid)
    {
        try
        {
            if (!feature.TryGetProperty("properties", out var props))
            {
                return null;
            }

            var fromExternalId = ReadString(props, "FRFRANODE", "FRNODE", "FROMNODE", "FRANODEID1");
            var toExternalId = ReadString(props, "TOFRANODE", "TONODE", "TONODEID", "FRANODEID2");

            if (string.IsNullOrWhiteSpace(fromExternalId) || string.IsNullOrWhiteSpace(toExternalId))
            {
                return null;
            }

            // Both endpoints must already be in the map from pass 1; an edge whose node was
            // skipped or never published is dropped rather than pointing at a missing node.
            if (!nodeIdToGuid.TryGetValue(fromExternalId, out var fromId)
                || !nodeIdToGuid.TryGetValue(toExternalId, out var toId))
            {
                return null;
            }

            // Self-loops are dropped, including two different NARN ids that happen to map to the
            // same Guid.
            if (fromId == toId)
            {
                return null;
            }

            var rawGeometry = RawGeometryJson(feature);

            // Derive the distance from the ordered vertices of the supplied
            // LineString, which is the source of record for the routed edge.
            var vertices = GeometryImportHelper.ParseLineVertices(rawGeometry);
            // With no vertices, both endpoints fall back to (0,0); the derived distance then
            // decides, and anything not above zero is rejected below.
            var firstVertex = vertices.Count > 0 ? vertices[0] : new GeometryImportHelper.LatLon(0m, 0m);
            var lastVertex = vertices.Count > 0 ? vertices[^1] : firstVertex;

            var kmRaw = GeometryImportHelper.DeriveEdgeDistanceKm(rawGeometry, firstVertex, lastVertex);
            if (kmRaw <= 0m)
            {
                return null;
            }

            // Edge weight is travel hours: length in km divided by the assumed average speed,
            // rounded to two places. Example: a 70 km line at 35 km/h gives 2.00, and 12.3 km
            // gives 0.35.
            var dist = decimal.Round(kmRaw / AverageRailKph, 2);
            var trackCount = ReadInt(props, "TRACKS");
            // Capacity is an estimate of 40 per track; no TRACKS value, zero or a negative count
            // leaves capacity unset. Example: 2 tracks gives 80.
            int? capacity = trackCount is > 0 ? trackCount.Value * 40 : null;

            var edge = EconomyEdge.Create(
                fromId,
                toId,
                EconomyMode.Rail,
                kmRaw,
                dist,
                capacityPerDay: capacity,
                validFromEra: "Modern",
                validToEra: null);
            edge.SetProvenance(ProvenanceConfidence.Estimated, "Derived:narn-line-length-km");

            return edge;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException
            or InvalidOperationException or JsonException or KeyNotFoundException)
        {
            _logger.LogDebug(ex, "Skipping malformed NARN rail line feature.");
            return null;
        }
    }

    // ------------------------------------------------------------------
    //  Classification & normalisation helpers
    // ------------------------------------------------------------------

    /// <summary>
    ///   Maps a NARN node's published functional class onto
    ///   <see cref="EconomyNodeType"/>.
    ///   Unknown classes default to <see cref="EconomyNodeType.Station"/>.
    /// </summary>
    private static EconomyNodeType MapNodeType(JsonElement props)
    {
        // The first present, non-blank field among the candidates wins, so field order sets
        // priority.
        var raw = ReadString(props, "NODESUBTYP", "NODETYPE", "FEATTYPE", "PASSNGR", "TYPE", "FUNCTION");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return EconomyNodeType.Station;
        }

        var upper = raw.Trim().ToUpperInvariant();

        // Order matters: the checks run from most to least specific, so a value such as
        // "INTERMODAL TERMINAL" becomes Intermodal, not Yard.
        if (upper.Contains("INTERMODAL") || upper.Contains("CONTAINER") || upper.Contains("IMX"))
        {
            return EconomyNodeType.Intermodal;
        }

        if (upper.Contains("YARD") || upper.Contains("CLASSIF") || upper.Contains("TERMINAL"))
        {
            return EconomyNodeType.Yard;
        }

        if (upper.Contains("BORDER") || upper.Contains("CROSSING") || upper.Contains("INTERCHANGE"))
        {
            return EconomyNodeType.Crossing;
        }

        // Junctions share the Crossing type with border and interchange points.
        if (upper.Contains("JUNCTION") || upper.Contains("JCT") || upper.Contains("DIAMOND"))
        {
            return EconomyNodeType.Crossing;
        }

        // "PASS" also matches any longer text containing it; the result is Station either way,
        // because every unmatched class falls back to Station too.
        if (upper.Contains("STATION") || upper.Contains("DEPOT") || upper.Contains("PASS"))
        {
            return EconomyNodeType.Station;
        }

        return EconomyNodeType.Station;
    }

    /// <summary>
    ///   Reads the country code and the separate state/province field. Returns a
    ///   canonical 3-char ISO-style country and a matching
    ///   <c>{ISO2}-{STATE}</c> region label.
    /// </summary>
    private static (string Country, string? Region) ResolveCountryRegion(JsonElement props)
    {
        var rawCountry = ReadString(props, "COUNTRY", "CNTRY", "CTRY", "ISO_CNTRY");
        var rawRegion = ReadString(props, "STATEAB", "STATE", "STUSPS", "PROVINCE", "STFIPS");

        var country = NormalizeCountry(rawCountry);
        string? region = null;

        if (!string.IsNullOrWhiteSpace(rawRegion))
        {
            var iso2 = country switch
            {
                "USA" => "US",
                "CAN" => "CA",
                "MEX" => "MX",
                _ => null
            };
            var statePiece = rawRegion.Trim().ToUpperInvariant();
            // Without a known ISO2 prefix the bare uppercased state text is used, e.g. "ON" stays
            // "ON" for an unrecognised country, while "tx" in the USA becomes "US-TX".
            region = iso2 is null ? statePiece : $"{iso2}-{statePiece}";
        }

        return (country, region);
    }

    /// <summary>Normalises the source's country code to a 3-char ISO country.</summary>
    private static string NormalizeCountry(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "USA";
        }

        var trimmed = raw.Trim().ToUpperInvariant();

        return trimmed switch
        {
            "US" or "USA" or "UNITED STATES" => "USA",
            "CA" or "CAN" or "CANADA" => "CAN",
            "MX" or "MEX" or "MEXICO" => "MEX",
            _ when trimmed.Length == 3 => trimmed,
            _ => "USA"
        };
    }

    // ------------------------------------------------------------------
    //  ArcGIS / GeoJSON helpers
    // ------------------------------------------------------------------

    /// <summary>
    ///   Sends repeated GET <c>query</c> requests to an NTAD / ArcGIS feature
    ///   service URL, advancing <c>resultOffset</c> by the rows returned until a
    ///   page comes back empty, or comes back short while the server does not
    ///   signal <c>exceededTransferLimit: true</c>.
    ///
    ///   The URL is parameterised so the same paging discipline serves both the
    ///   nodes layer and the lines layer without duplicating loop logic.
    /// </summary>
    private async IAsyncEnumerable<JsonDocument> FetchPagesAsync(
        string baseUrl,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var offset = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var requestUrl = BuildPageUrl(baseUrl, offset, _pageSize);

            string body;
            try
            {
                using var response = await _http.GetAsync(requestUrl, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException
                || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException(
                    $"NARN endpoint fetch failed at offset {offset} ({baseUrl}): {ex.Message}", ex);
            }

            // An empty body is taken as the end of the data, not as an error.
            if (string.IsNullOrWhiteSpace(body))
            {
                yield break;
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(body);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException(
                    $"NARN endpoint returned unparseable JSON at offset {offset} ({baseUrl}): {ex.Message}", ex);
            }

            var featureCount = CountFeatures(doc.RootElement);

            // ArcGIS signals a soft transfer-limit truncation rather than a hard
            // paging end via `exceededTransferLimit: true`.
            var softLimit = doc.RootElement.TryGetProperty("exceededTransferLimit", out var limitEl)
                && limitEl.ValueKind == JsonValueKind.True;

            // A page with no features array counts as zero and also ends paging.
            if (featureCount == 0)
            {
                doc.Dispose();
                yield break;
            }

            // The consumer owns the yielded document; only the empty final page is disposed here.
            yield return doc;

            // A short page ends paging unless the server flagged exceededTransferLimit, because
            // ArcGIS can cut a page below resultRecordCount and still have more rows at the next
            // offset.
            if (!softLimit && featureCount < _pageSize)
            {
                yield break;
            }

            // The offset moves by the number of features returned, so a capped page skips no rows.
            offset += featureCount;
        }
    }

    private static string BuildPageUrl(string baseUrl, int offset, int pageSize)
    {
        // Appends with '&' when the base URL already carries a query string.
        var sep = baseUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        // where=1=1 selects every row; outFields=* is needed because the readers probe several
        // alternative field names.
        return $"{baseUrl}{sep}where=1%3D1&outFields=*&f=geojson" +
               $"&resultOffset={offset}&resultRecordCount={pageSize}";
    }

    private static int CountFeatures(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("features", out var features)
            && features.ValueKind == JsonValueKind.Array)
        {
            return features.GetArrayLength();
        }

        return 0;
    }

    private static IEnumerable<JsonElement> EnumerateFeatures(JsonDocument doc)
    {
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("features", out var features)
            || features.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var f in features.EnumerateArray())
        {
            yield return f;
        }
    }

    private static string? RawGeometryJson(JsonElement feature)
    {
        if (feature.ValueKind != JsonValueKind.Object
            || !feature.TryGetProperty("geometry", out var geoEl)
            || geoEl.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return geoEl.GetRawText();
    }

    private static string? ReadString(JsonElement props, params string[] candidateNames)
    {
        foreach (var name in candidateNames)
        {
            if (!props.TryGetProperty(name, out var el))
            {
                continue;
            }

            switch (el.ValueKind)
            {
                case JsonValueKind.String:
                    {
                        var text = el.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // A blank string is skipped and the next candidate name is tried.
                            return text;
                        }

                        break;
                    }
                case JsonValueKind.Number:
                    // Numbers are returned as their raw JSON text, so 1.0 and 1 stay distinct
                    // strings.
                    return el.GetRawText();
            }
        }

        return null;
    }

    private static int? ReadInt(JsonElement props, params string[] candidateNames)
    {
        foreach (var name in candidateNames)
        {
            if (!props.TryGetProperty(name, out var el))
            {
                continue;
            }

            // A non-integer or out-of-range number falls through to the next candidate.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var asInt))
            {
                return asInt;
            }

            if (el.ValueKind == JsonValueKind.String
                && int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    ///   Deterministic GUID from the stable NARN external id, so re-ingesting
    ///   the same NARN id always resolves to the same <see cref="EconomyNode.Id"/>.
    /// </summary>
    private static Guid DeterministicId(string externalId)
    {
        // The key prefix keeps these ids apart from other loaders hashing the same external id;
        // MD5 is used only to spread bits, and its 16 bytes fill the Guid exactly.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes($"{Key}:{externalId}"));
        return new Guid(bytes);
    }
}
