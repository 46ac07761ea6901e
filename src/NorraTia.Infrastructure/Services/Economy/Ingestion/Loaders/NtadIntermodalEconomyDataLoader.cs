using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Economy.Ingestion;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

/// <summary>
/// U.S. (US): official federal intermodal freight facility locations from the BTS / National Transportation Atlas
/// Database (NTAD). Each row is a truck↔rail facility (intermodal yard) with a point geometry.
/// Emits nodes only: <b>intermodal yards</b>.
///
/// <para>Source: the published ArcGIS REST feature service (no key/token/account).</para>
///
/// <para>Parsing approach: fetch the service in <c>PageSize</c> pages via
/// <c>resultOffset</c> + <c>resultRecordCount</c>, each page requested as GeoJSON (<c>f=geojson</c>) so the
/// feature points carry real WGS84 coordinates. Each feature becomes an <see cref="EconomyNode"/> with
/// <c>EconomyNodeType.IntermodalYard</c>, a deterministic id derived from the NTAD facility identifier (so a re-ingest
/// converges rather than inserting duplicates), the facility name, and the lat/lon from the geometry.</para>
///
/// <para>Rail-served vs truck-only is decided by the NTAD <c>RAIL_SERVED</c> field: truck-only rows get
/// <c>EconomyMode.Truck</c>; everything else is rail-servable <c>EconomyMode.Rail</c>.</para>
/// </summary>
public sealed class NtadIntermodalEconomyDataLoader : IEconomyDataLoader
{
    /// <summary>Stable source key.</summary>
    public const string Key = "ntad-intermodal";

    private const string UserAgent = "NorraTia/1.0 OE Ingestion";

    /// <summary>ArcGIS REST feature-service query endpoint (NTAD Intermodal Freight Facilities).</summary>
    public const string BaseQueryUrl =
        "https://services.arcgis.com/xOi1kZaI0eWDREZv/arcgis/rest/services/" +
        "NTAD_Intermodal_Freight_Facilities_Rail_TOFC_COFC/FeatureServer/0/query";

    /// <summary>Page size for the ArcGIS paging.</summary>
    private const int PageSize = 1000;

    /// <summary>Page cap; paging normally stops on a short or empty page.</summary>
    private const int MaxPages = 10000;

    private readonly HttpClient _httpClient;
    private readonly ILogger<NtadIntermodalEconomyDataLoader>? _logger;

    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey = Key,
        DisplayName = "BTS / NTAD Intermodal Freight Facilities",
        Publisher = "U.S. DOT Bureau of Transportation Statistics (National Transportation Atlas Database)",
        License = "US-Gov-PD",
        LicenseUrl = "https://www.usa.gov/government-works",
        AttributionText =
            "Intermodal freight facility locations: U.S. DOT Bureau of Transportation Statistics, National " +
            "Transportation Atlas Database (NTAD) — Intermodal Freight Facilities. A work of the U.S. Government, " +
            "in the public domain.",
        SourceUrl = "https://www.bts.gov/ntad",
        IsPersistable = true,
        AccessNotes =
            "ArcGIS REST feature service (f=geojson), paged via resultOffset/resultRecordCount. Emits " +
            "IntermodalYard nodes only; rail-served = Rail, truck-only transfer = Truck. " +
            "Lat/Lon from feature geometry via GeometryImportHelper.ParseRepresentativePoint."
    };

    public NtadIntermodalEconomyDataLoader(HttpClient httpClient, ILogger<NtadIntermodalEconomyDataLoader>? logger = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger;

        // Identify with a User-Agent only when none was configured (e.g. when the loader is constructed
        // directly rather than through AddHttpClient).
        if (!_httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            // Headers set here apply to every request made through this shared HttpClient
            // instance.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        }
    }

    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        for (var page = 0; page < MaxPages; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With PageSize 1000, page 3 starts at offset 3000. The loop ends on a short page or
            // at MaxPages, whichever comes first.
            var offset = page * PageSize;

            var json = await FetchPageAsync(offset, cancellationToken).ConfigureAwait(false);
            var (nodes, recordCount) = BuildNodes(json);
            // A page where every feature was skipped yields no batch, so consumers never receive
            // an empty batch.
            if (nodes.Count > 0)
            {
                yield return new EconomyDataBatch { Nodes = nodes };
            }

            // Counts raw features, not built nodes, so a full page whose rows were all skipped
            // still fetches the next page. Example: 1000 features with 3 unusable rows gives 997
            // nodes and recordCount 1000, so paging continues.
            if (recordCount < PageSize)
            {
                break; // short (or empty) page = last page
            }
        }
    }

    /// <summary>Fetch one page of the service as GeoJSON.</summary>
    private async Task<string> FetchPageAsync(int offset, CancellationToken cancellationToken)
    {
        var url = $"{BaseQueryUrl}?where=1%3D1&outFields=*&f=geojson&returnGeometry=true" +
                  $"&resultOffset={offset}&resultRecordCount={PageSize}";

        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // Any non-success status aborts the whole enumeration. Batches already yielded stay with
        // the consumer.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"NTAD Intermodal endpoint returned {(int)response.StatusCode} {response.ReasonPhrase} " +
                $"at offset {offset} ({url}).");
        }

        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Pure parse step: GeoJSON FeatureCollection page -> nodes. Raw record count lets the paging loop stop.</summary>
    private (List<EconomyNode> Nodes, int RecordCount) BuildNodes(string json)
    {
        JsonDocument doc;
        try
        {
            // Parse errors are rethrown as InvalidOperationException so callers see one failure
            // type per page.
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("NTAD Intermodal page was not valid JSON.", ex);
        }

        using (doc)
        {
            var nodes = new List<EconomyNode>();
            var root = doc.RootElement;
            if (!root.TryGetProperty("features", out var features) || features.ValueKind != JsonValueKind.Array)
            {
                // A body without a features array counts as zero records, which ends paging in
                // LoadAsync rather than throwing.
                return (nodes, 0);
            }

            var recordCount = 0;
            foreach (var feature in features.EnumerateArray())
            {
                // Counted before TryBuildNode, so a skipped feature still counts toward the page
                // size.
                recordCount++;
                var node = TryBuildNode(feature);
                if (node is not null)
                {
                    nodes.Add(node);
                }
            }

            return (nodes, recordCount);
        }
    }

    /// <summary>Build one yard node from a GeoJSON feature; null when a required field cannot be read safely.</summary>
    private EconomyNode? TryBuildNode(JsonElement feature)
    {
        try
        {
            if (!feature.TryGetProperty("properties", out var props) || props.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var facilityId = ReadFacilityId(props);
            if (string.IsNullOrWhiteSpace(facilityId))
            {
                return null;
            }

            // A missing or null geometry drops the feature, because a yard node needs coordinates.
            if (!feature.TryGetProperty("geometry", out var geometry) || geometry.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            var point = GeometryImportHelper.ParseRepresentativePoint(geometry.GetRawText());
            if (point is null)
            {
                return null;
            }

            // Candidate names are tried in order and the first non-blank value wins. Without one,
            // the name falls back to the facility id, so name is never null.
            var name = ReadString(props, "TERMINAL", "TERM_NAME", "NAME", "FACILITY", "FAC_NAME", "FACILITYNAME", "SITE_NAME")
                ?? $"Intermodal Facility {facilityId}";
            var stateCode = NormalizeState(ReadString(props, "STATE", "STUSPS", "ST", "STATE_ABBR", "STATEAB"));

            // RAIL_SERVED decides rail-servable vs truck-only. Default is rail-servable when the field is
            // missing or unrecognized.
            var truckOnly = IsTruckOnly(props);

            var node = EconomyNode.Create(
                mode: truckOnly ? EconomyMode.Truck : EconomyMode.Rail,
                nodeType: EconomyNodeType.IntermodalYard,
                name: name.Trim(),
                latitude: point.Value.Latitude,
                longitude: point.Value.Longitude,
                countryCode: "USA",
                regionCode: stateCode,
                validFromEra: "Modern",
                validToEra: null,
                externalSourceCode: "NTAD",
                externalSourceId: facilityId);
            // Replaces the id from Create so that repeated ingests of one facility converge on the
            // same node.
            node.OverrideId(DeterministicId(facilityId));
            node.SetProvenance(ProvenanceConfidence.Official, "NTAD-Intermodal");
            return node;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
        {
            _logger?.LogDebug(ex, "Skipping malformed NTAD intermodal feature.");
            return null;
        }
    }

    /// <summary>Stable per-facility identifier. NTAD exposes several candidate keys across vintages.</summary>
    private static string? ReadFacilityId(JsonElement props)
    {
        // Order sets priority: the first candidate with a non-blank value is the id, so reordering
        // changes every derived node id.
        string[] candidates =
        {
            "FACILITYID", "FAC_ID", "INTERMODAL_ID", "SPLC", "ID", "GLOBALID", "OBJECTID"
        };
        foreach (var candidate in candidates)
        {
            var value = ReadString(props, candidate);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>Decide truck-only vs rail-servable from the NTAD attributes. RAIL_SERVED is the decisive field.</summary>
    private static bool IsTruckOnly(JsonElement props)
    {
        var rail = ReadString(props, "RAIL_SERVED", "RAILSERVED", "RAIL");
        // Only an explicit negative marks truck-only. An absent or unrecognized value falls
        // through to the mode text check.
        if (rail is not null && IsNegative(rail))
        {
            return true;
        }

        // Secondary: a facility that advertises only a truck mode (no rail token anywhere) is truck-only too.
        var modeText = ReadString(props, "MODE", "MODES", "FAC_TYPE", "FACILITY_TYPE", "TYPE");
        if (modeText is not null)
        {
            var upper = modeText.ToUpperInvariant();
            // Needs TRUCK and no RAIL anywhere in the text. For example, "TRUCK/RAIL" stays
            // rail-servable and "TRUCK" alone is truck-only.
            if (upper.Contains("TRUCK", StringComparison.Ordinal) && !upper.Contains("RAIL", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsNegative(string value)
    {
        var upper = value.Trim().ToUpperInvariant();
        // The comparison is case-insensitive and ignores surrounding whitespace, so " no " counts
        // as negative. "0" matches only a numeric zero read as raw text.
        return upper is "N" or "NO" or "FALSE" or "0" or "F";
    }

    /// <summary>Returns the first candidate property holding a non-blank string, or a number as its raw text.</summary>
    private static string? ReadString(JsonElement props, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (props.TryGetProperty(candidate, out var prop))
            {
                switch (prop.ValueKind)
                {
                    case JsonValueKind.String:
                    {
                        var text = prop.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text;
                        }
                        // A blank string does not end the search; the next candidate is tried.
                        break;
                    }
                    // Numeric values are tolerated as text too.
                    case JsonValueKind.Number:
                        // Raw text keeps the number's JSON form, so 12 and 12.0 give different
                        // ids. Other kinds, such as booleans, are skipped.
                        return prop.GetRawText();
                }
            }
        }

        return null;
    }

    private static string? NormalizeState(string? state)
    {
        if (string.IsNullOrWhiteSpace(state))
        {
            return null;
        }

        var upper = state.Trim().ToUpperInvariant();
        if (upper.StartsWith("US-", StringComparison.Ordinal))
        {
            return upper;
        }
        // Two-letter codes get the "US-" prefix, so "tx" becomes "US-TX". Already-prefixed or
        // longer values are returned upper-cased as they are.
        return upper.Length == 2 ? $"US-{upper}" : upper;
    }

    /// <summary>Deterministic id from the facility id so a re-ingest converges rather than inserting duplicates.</summary>
    private static Guid DeterministicId(string facilityId)
    {
        // The "ntad-intermodal:" prefix keeps these ids apart from other sources that hash the
        // same facility id. The same facility id always yields the same 16 MD5 bytes, so a
        // re-ingest reproduces the node id.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes("ntad-intermodal:" + facilityId));
        return new Guid(bytes);
    }
}
