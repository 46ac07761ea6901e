using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

/// <summary>
/// Population-center loader sourced from <b>Natural Earth</b>
/// (<c>https://www.naturalearthdata.com</c>), public domain and global. Implements
/// <see cref="IEconomyDataLoader"/>.
///
/// <para>Natural Earth's <c>10m populated places</c> layer is a point dataset of named cities and
/// towns. The GeoJSON form (<c>ne_10m_populated_places_simple.geojson</c>) carries <c>name</c>,
/// <c>adm0_a3</c> (ISO alpha-3 country), <c>latitude</c>/<c>longitude</c> (also present as Point
/// coordinates) and <c>pop_max</c> (<c>-99</c> = no data, <c>0</c> = abandoned).</para>
///
/// <para>This loader yields only <c>PopulationCenters</c> batches. The response body is buffered
/// once into a <see cref="MemoryStream"/> and parsed as one <see cref="JsonDocument"/>
/// (<c>features → [ properties, geometry ]</c>).</para>
///
/// <para><b>Coordinates.</b> <c>latitude</c>/<c>longitude</c> properties are read first; the GeoJSON
/// Point coordinates (<c>lon,lat</c> order) are the fallback. A feature without usable coordinates
/// is dropped.</para>
///
/// <para><b>pop_max ≤ 0 is skipped.</b> Abandoned or unknown-population places carry <c>0</c> or
/// <c>-99</c> and have no value to anchor the era figures.</para>
///
/// <para><b>Historical eras.</b> Natural Earth publishes one snapshot, so the five-era set
/// (<c>EarlySteam/LateSteam/Transition/Modern/Current</c>) is synthesized: <c>Current</c> is
/// <c>pop_max</c>, the other eras are scaled from it by fixed ratios. Rows are stamped with
/// <c>Synthesis:world-pop-scaled</c> provenance.</para>
///
/// <para><b>Reliability.</b> Transient HTTP statuses (429/500/502/503/504), transport failures and
/// timeouts retry with exponential backoff (2ⁿ seconds, up to 5 attempts). Rows yield in
/// <see cref="BatchSize"/> chunks. Malformed features are skipped.</para>
/// </summary>
public sealed class NaturalEarthPopulationEconomyDataLoader : IEconomyDataLoader
{
    public const string Key = "natural-earth-population";

    /// <summary>
    /// Natural Earth populated-places GeoJSON (1:10m scale) on a raw-content GitHub mirror; no auth,
    /// no key. Property names (<c>name</c>/<c>adm0_a3</c>/<c>latitude</c>/<c>longitude</c>/
    /// <c>pop_max</c>) are lower-case in this file.
    /// </summary>
    public const string PopulatedPlacesGeoJsonUrl =
        "https://raw.githubusercontent.com/nvkelso/natural-earth-vector/master/geojson/ne_10m_populated_places_simple.geojson";

    private const int BatchSize = 1000;

    /// <summary>
    /// Era ratios relative to the Natural Earth <c>Current</c> anchor (<c>pop_max</c>), used to
    /// synthesize the four historical-era columns.
    /// </summary>
    private static readonly (string Era, double Scale)[] EraScale =
    [
        ("EarlySteam", 0.17),
        ("LateSteam", 0.24),
        ("Transition", 0.38),
        ("Modern", 0.78),
        ("Current", 1.00)
    ];

    private readonly HttpClient _httpClient;

    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey = Key,
        DisplayName = "Natural Earth — Populated Places (1:10m)",
        Publisher = "Natural Earth (Jane Example, John Sample, et al.)",
        License = "Public Domain",
        LicenseUrl = "https://www.naturalearthdata.com/about/terms-of-use/",
        AttributionText = "Population-center locations from Natural Earth (https://www.naturalearthdata.com), in the public domain. No attribution required; credited voluntarily.",
        SourceUrl = "https://www.naturalearthdata.com/downloads/10m-cultural-vectors/10m-populated-places/",
        IsPersistable = true,
        AccessNotes = "Canonical GeoJSON https://raw.githubusercontent.com/nvkelso/natural-earth-vector/master/geojson/ne_10m_populated_places_simple.geojson. " +
            "Property names (validated live 2026-05-30) are lower-case: name, adm0_a3 (ISO alpha-3 country), adm1name (region), latitude, longitude, pop_max. " +
            "Rows with pop_max <= 0 (0 = abandoned, -99 = no-data sentinel) or unparseable coordinates are skipped. " +
            "Country code routed through CountryCodeHelper.ToAlpha3 for join-consistency. " +
            "PopulationByEraJson carries all 5 eras: pop_max anchors Current; EarlySteam→Modern are world-population-scaled estimates (synthesized).",
    };

    /// <summary>Inject the shared typed <see cref="HttpClient"/>.</summary>
    public NaturalEarthPopulationEconomyDataLoader(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // The header is only added when none is set, so a User-Agent configured for the shared
        // client is kept. Note that this changes the injected client for every other user of it.
        if (!_httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 OE Ingestion");
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using Stream stream = await FetchGeoJsonStreamAsync(cancellationToken).ConfigureAwait(false);

        // One structural check on the whole FeatureCollection up front.
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        // A wrong top-level shape is a hard failure, unlike a bad single feature, which is
        // skipped.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("features", out JsonElement features) || features.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Natural Earth response missing the GeoJSON FeatureCollection 'features' array (unexpected shape).");
        }

        var batchItems = new List<PopulationCenter>(BatchSize);
        foreach (JsonElement feature in features.EnumerateArray())
        {
            // The body is already in memory, so this per-feature check is the only point where
            // cancellation can stop the mapping work.
            cancellationToken.ThrowIfCancellationRequested();

            PopulationCenter? outcome = TryMapFeature(feature);
            if (outcome is null)
            {
                continue;
            }

            batchItems.Add(outcome);
            if (batchItems.Count >= BatchSize)
            {
                // Each batch gets its own array copy, so clearing the list afterwards cannot alter
                // a batch already handed to the consumer.
                yield return new EconomyDataBatch
                {
                    PopulationCenters = batchItems.ToArray(),
                };
                batchItems.Clear();
            }
        }

        // Every batch but the last holds exactly BatchSize rows. If no feature maps, nothing is
        // yielded at all.
        if (batchItems.Count > 0)
        {
            yield return new EconomyDataBatch
            {
                PopulationCenters = batchItems.ToArray(),
            };
        }
    }

    /// <summary>
    /// Fetches the GeoJSON body fully into a <see cref="MemoryStream"/> under the transient-retry
    /// policy (see <see cref="IsTransient"/>). The caller owns the returned <see cref="Stream"/>.
    /// </summary>
    private async Task<Stream> FetchGeoJsonStreamAsync(CancellationToken cancellationToken)
    {
        const int maxAttempts = 5;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // ResponseHeadersRead defers the body; copy the raw bytes into memory.
                using var response = await _httpClient.GetAsync(PopulatedPlacesGeoJsonUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // The buffer is returned unread from the start and ownership passes to the
                    // caller. The response is disposed when it leaves the using block, so the body
                    // must be fully copied before returning.
                    var buffer = new MemoryStream();
                    Stream network = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    await using (network)
                    {
                        await network.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
                    }
                    // Without rewinding, the parser would start at the end of the copied data and
                    // see an empty body.
                    buffer.Position = 0;
                    return buffer;
                }

                if (IsTransient(response.StatusCode) && attempt < maxAttempts)
                {
                    // The delay is 2^attempt seconds: 2, 4, 8 and 16 seconds after attempts 1 to
                    // 4, for at most 30 seconds of waiting. The fifth failure throws without
                    // waiting.
                    await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // A non-success status that is not transient fails on the first attempt with no
                // retry.
                throw new HttpRequestException($"Natural Earth GeoJSON request failed: {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
            catch (HttpRequestException) when (attempt < maxAttempts)
            {
                await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < maxAttempts)
            {
                // HttpClient timeout surfaces as TaskCanceledException with the token not cancelled;
                // it is retried like a transient failure. A real cancellation is not retried.
                await BackoffAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }

        throw new HttpRequestException("Natural Earth GeoJSON request failed: retry policy exhausted."); // Unreachable; the loop throws/returns before this.
    }

    private static bool IsTransient(System.Net.HttpStatusCode status) =>
        status is System.Net.HttpStatusCode.TooManyRequests
            or System.Net.HttpStatusCode.InternalServerError
            or System.Net.HttpStatusCode.BadGateway
            or System.Net.HttpStatusCode.ServiceUnavailable
            or System.Net.HttpStatusCode.GatewayTimeout;

    private static Task BackoffAsync(int attempt, CancellationToken cancellationToken) =>
        Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);

    /// <summary>
    /// Maps one GeoJSON <c>Feature</c> to a <see cref="PopulationCenter"/>. Returns <c>null</c> for
    /// no-name / no-pop_max / unparseable-coordinate rows and for features whose values fail
    /// entity creation (soft skip).
    /// </summary>
    private static PopulationCenter? TryMapFeature(JsonElement feature)
    {
        try
        {
            // GeoJSON Feature: { "type":"Feature", "properties":{ name, adm0_a3, adm1name, latitude,
            // longitude, pop_max }, "geometry":{ "type":"Point", "coordinates":[lon,lat] } }.
            if (feature.ValueKind != JsonValueKind.Object ||
                !feature.TryGetProperty("properties", out JsonElement props) || props.ValueKind != JsonValueKind.Object)
            {
                return null; // Not a parseable GeoJSON Feature with attributes — skip (soft).
            }

            string? name = ReadString(props, "name");
            if (string.IsNullOrWhiteSpace(name))
            {
                return null; // Unnamed is not a usable population centre — skip (soft).
            }

            string resolvedName = name.Trim();
            if (resolvedName.Length > 200)
            {
                // The name is capped at 200 characters after trimming. The cut is by UTF-16 code
                // units, so it can split a surrogate pair.
                resolvedName = resolvedName[..200];
            }

            // pop_max: 0 = abandoned, -99 = no-data. A no-value row cannot anchor the era figures, so skip.
            long? popMax = ReadLong(props, "pop_max");
            // The pattern "is not > 0" also catches null, so a missing or non-numeric pop_max is
            // skipped the same way as 0 and -99.
            if (popMax is not > 0)
            {
                return null;
            }

            if (!TryReadCoordinates(feature, props, out decimal latitude, out decimal longitude))
            {
                return null; // No usable point — skip.
            }

            // This comes from adm0_a3 alone. If the property is missing or not a string,
            // ReadString passes null to the helper.
            string? countryCode = CountryCodeHelper.ToAlpha3(ReadString(props, "adm0_a3"));
            string? region = null;

            // Five-era storage: scale the present-day population by the era ratios.
            string populationJson = BuildPopulationJson(popMax.Value);

            var entity = PopulationCenter.Create(
                name: resolvedName,
                countryCode: countryCode,
                regionCode: region,
                latitude: latitude,
                longitude: longitude,
                populationByEraJson: populationJson,
                nearestStationNodeId: null,
                nearestAirportNodeId: null);

            // The id depends on the truncated name, so two places longer than 200 characters that
            // share a prefix and a point would collide. Truncation must stay ahead of this call to
            // keep ids stable.
            entity.OverrideId(DeterministicId(resolvedName, latitude, longitude));

            // The historical eras are scaled estimates, not measured counts; the provenance says so.
            entity.SetProvenance(ProvenanceConfidence.CurrentSynthesis, "NaturalEarth-PD;historical-eras=Synthesis:world-pop-scaled");

            return entity;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidOperationException or ArgumentException)
        {
            return null; // Malformed feature — skip (soft).
        }
    }

    /// <summary>
    /// Reads the point coordinates for a feature. <c>properties.latitude</c>/<c>properties.longitude</c>
    /// are the primary source; the GeoJSON Point <c>geometry.coordinates</c> (<c>[lon,lat]</c>) is the
    /// fallback. Returns <c>false</c> if either axis is missing or out of range.
    /// </summary>
    private static bool TryReadCoordinates(JsonElement feature, JsonElement props, out decimal lat, out decimal lon)
    {
        lat = 0;
        lon = 0;

        decimal? propLat = ReadDecimal(props, "latitude");
        decimal? propLon = ReadDecimal(props, "longitude");
        // Both properties must be present and in range together. If only one is usable, the pair
        // from geometry is used instead, so latitude and longitude are never mixed across the two
        // sources.
        if (propLat.HasValue && propLon.HasValue && InRange(propLat.Value, -90, 90) && InRange(propLon.Value, -180, 180))
        {
            lat = propLat.Value;
            lon = propLon.Value;
            return true;
        }

        // Fallback: GeoJSON geometry.coordinates = [lon,lat] (RFC 7946 axis order).
        if (feature.TryGetProperty("geometry", out JsonElement geometry) &&
            geometry.ValueKind == JsonValueKind.Object &&
            geometry.TryGetProperty("type", out JsonElement geometryType) &&
            geometryType.ValueKind == JsonValueKind.String &&
            string.Equals(geometryType.GetString(), "Point", StringComparison.OrdinalIgnoreCase) &&
            geometry.TryGetProperty("coordinates", out JsonElement coordinates) &&
            coordinates.ValueKind == JsonValueKind.Array &&
            coordinates.GetArrayLength() >= 2)
        {
            // Element 0 is longitude and element 1 is latitude, the reverse of the property pair.
            // Swapping them would let many points pass the range check with the axes transposed.
            JsonElement lonElement = coordinates[0];
            JsonElement latElement = coordinates[1];
            if (lonElement.ValueKind == JsonValueKind.Number && latElement.ValueKind == JsonValueKind.Number
                && lonElement.TryGetDecimal(out decimal coordLon)
                && latElement.TryGetDecimal(out decimal coordLat)
                && InRange(coordLat, -90, 90) && InRange(coordLon, -180, 180))
            {
                lat = coordLat;
                lon = coordLon;
                return true;
            }
        }

        return false;
    }

    private static bool InRange(decimal value, decimal min, decimal max) => value >= min && value <= max;

    /// <summary>
    /// Writes the five-era JSON object <c>{"EarlySteam":N,"LateSteam":N,"Transition":N,"Modern":N,"Current":N}</c>.
    /// Keys are fixed literals; values are integers.
    /// </summary>
    private static string BuildPopulationJson(long population)
    {
        var sb = new StringBuilder("{");
        for (int i = 0; i < EraScale.Length; i++)
        {
            (string era, double scale) = EraScale[i];
            // The product is computed as a double and then rounded half away from zero. For
            // example, pop_max 1,000,003 gives EarlySteam 170,001 (170,000.51 rounded up), Modern
            // 780,002 and Current 1,000,003.
            long scaled = (long)Math.Round(population * scale, MidpointRounding.AwayFromZero);
            // Floor at 1 for any non-zero present-day snapshot so no era reads as a misleading 0.
            if (population > 0 && scaled < 1)
            {
                // With a positive pop_max the smallest scale is 0.17, so any pop_max of 2 or less
                // rounds EarlySteam to 0 (2 × 0.17 = 0.34) and is lifted here to 1. A place of 1
                // therefore reads 1 in every era.
                scaled = 1;
            }

            if (i > 0)
            {
                sb.Append(',');
            }

            // Invariant culture keeps the digits free of group separators, so the output stays
            // valid JSON in any locale.
            sb.Append('"').Append(era).Append("\":").Append(scaled.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        sb.Append('}');
        return sb.ToString();
    }

    private static string? ReadString(JsonElement obj, string name)
    {
        // A property that is present but non-string, such as a number or null, reads as absent
        // rather than throwing.
        return obj.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static long? ReadLong(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // Try the integral path first; fall back to a truncated long from a floating value.
        if (element.TryGetInt64(out long integral))
        {
            return integral;
        }

        if (element.TryGetDouble(out double floating))
        {
            // The cast truncates toward zero, so 0.9 becomes 0 and is then rejected by the pop_max
            // > 0 check. A value outside the long range does not throw here; it yields an
            // unspecified long.
            return (long)floating;
        }

        return null;
    }

    private static decimal? ReadDecimal(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // A number that does not fit a decimal reads as absent, so that axis falls back to
        // geometry.
        return element.TryGetDecimal(out decimal value) ? value : null;
    }

    /// <summary>
    /// Derives a stable per-place <see cref="Guid"/> from <c>{Key}:{NAME}|{LAT}|{LON}</c> so repeated
    /// refreshes produce the same id. The 16-byte MD5 digest is used as the Guid bytes; it is an
    /// identifier, not a secret.
    /// </summary>
    public static Guid DeterministicId(string name, decimal latitude, decimal longitude)
    {
        // The id basis is "{Key}:{NAME}|{LAT}|{LON}" with the name trimmed and upper-cased and
        // coordinates rounded to six decimals in invariant culture, so casing and trailing zeros
        // never change the id. For example, "Paris" at 48.8667, 2.3333 and "PARIS " at 48.866700,
        // 2.333300 hash to the same Guid. Changing this format changes every id already stored.
        string basis = string.Create(CultureInfo.InvariantCulture, $"{Key}:{name.Trim().ToUpperInvariant()}|{latitude:0.######}|{longitude:0.######}");
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(basis));
        return new Guid(hash);
    }
}
