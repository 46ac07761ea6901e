namespace NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;

public sealed class OurAirportsEconomyDataLoader : IEconomyDataLoader
{
    public const string Key = "ourairports";
    public const string ExternalSourceCode = "OURAIRPORTS";
    public const string AirportsCsvUrl = "https://davidmegginson.github.io/ourairports-data/airports.csv";
    private const int BatchSize = 1000;

    private readonly HttpClient _httpClient;

    public EconomyDataSourceDescriptor Descriptor { get; } = new()
    {
        SourceKey = Key,
        DisplayName = "OurAirports — Global Airport Directory",
        Publisher = "OurAirports (David Megginson et al.)",
        License = "Unlicense",
        LicenseUrl = "https://unlicense.org/",
        AttributionText = "Airport locations from OurAirports (https://ourairports.com), released into the public domain under the Unlicense. No attribution required; credited voluntarily.",
        SourceUrl = "https://ourairports.com/data/",
        IsPersistable = true,
        AccessNotes = "Canonical CSV " + AirportsCsvUrl + ". Included types: large_airport, medium_airport, small_airport "
            + "(heliports / seaplane bases / balloonports / closed skipped). iso_country is ISO-3166 alpha-2 and is stored "
            + "as-is in the alpha-3 CountryCode column (≤3 chars; no alpha-2→alpha-3 expansion applied) — flagged for later "
            + "normalization. regionCode = iso_region. gps_code/iata_code/icao captured into Notes.",
    };

    public OurAirportsEconomyDataLoader(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        if (!_httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            // Some CDNs throttle requests without a UA.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "NorraTia/1.0 OE Ingestion");
        }
    }

    private static readonly HashSet<string> IncludedAirportTypes
        = new(StringComparer.OrdinalIgnoreCase) { "large_airport", "medium_airport", "small_airport" };

    public async IAsyncEnumerable<EconomyDataBatch> LoadAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // We materialise the CSV stream in batches of BatchSize. CsvReader streams row-by-row, so memory
        // is bounded. StreamReader+CsvReader own the response stream.
        using var response = await _httpClient.GetAsync(AirportsCsvUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var textReader = new StreamReader(stream);
        using var csv = new CsvHelper.CsvReader(textReader, new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            // OurAirports adds columns over time; tolerate extra columns (we read by header name).
            MissingFieldFound = null,
            BadDataFound = null,
            HeaderValidated = null,
        });

        // The first read moves onto the header row and ReadHeader stores it, so later fields are
        // looked up by column name. If either step is left out, every lookup by name fails.
        await csv.ReadAsync().ConfigureAwait(false);
        csv.ReadHeader();

        var batch = new List<NorraTia.Domain.Entities.Economy.EconomyNode>(BatchSize);
        while (await csv.ReadAsync().ConfigureAwait(false))
        {
            // The token is checked on each row, so a cancelled load stops within one row instead
            // of at the next network read.
            cancellationToken.ThrowIfCancellationRequested();
            var node = TryMapRow(csv);
            if (node is null) continue;

            batch.Add(node);
            if (batch.Count >= BatchSize)
            {
                // ToArray copies the list so the batch just handed out is unaffected when the list
                // is cleared and filled again.
                yield return new EconomyDataBatch { Nodes = batch.ToArray() };
                batch.Clear();
            }
        }

        // A final short batch carries the leftover rows. With no mapped rows at all, nothing is
        // yielded.
        if (batch.Count > 0)
            yield return new EconomyDataBatch { Nodes = batch.ToArray() };
    }

    private static NorraTia.Domain.Entities.Economy.EconomyNode? TryMapRow(CsvHelper.CsvReader csv)
    {
        // Mapping by header name keeps us resilient against column re-ordering and additions in the upstream CSV.
        // Each finished row yields zero or one EconomyNode; rows we can't normalize are silently skipped.
        try
        {
            var ident = Field(csv, "ident");
            if (string.IsNullOrWhiteSpace(ident)) return null;

            var type = Field(csv, "type");
            // Matching ignores case, so "Large_Airport" is accepted. Heliports, seaplane bases,
            // balloonports and closed sites have other type values and are dropped.
            if (string.IsNullOrWhiteSpace(type) || !IncludedAirportTypes.Contains(type!)) return null;

            // Bounds are inclusive: 90 and -180 pass, 90.0001 fails. A missing or unparsable
            // coordinate drops the row instead of placing the airport at zero.
            if (!TryParseCoordinate(Field(csv, "latitude_deg"), -90m, 90m, out var lat)) return null;
            if (!TryParseCoordinate(Field(csv, "longitude_deg"), -180m, 180m, out var lon)) return null;

            var name = Field(csv, "name");
            // A blank name falls back to the ident, so every node still gets a display name.
            var displayName = string.IsNullOrWhiteSpace(name) ? ident : name!.Trim();
            // Schema-bound max is 200 chars; OurAirports names occasionally exceed that (rare).
            if (displayName.Length > 200) displayName = displayName.Substring(0, 200);

            var iso = Field(csv, "iso_country");
            // OurAirports stores ISO-3166 alpha-2; our schema column is a 3-char Code (nominally ISO-3166 alpha-3).
            // Normalise alpha-2 → alpha-3 via ISO3166-1 at load time (e.g. US→USA), leaving known alpha-3 values
            // as-is. Unresolvable codes fall back to a trimmed, upper-cased alpha-2 (still ≤3 chars), never truncated.
            var countryCode = CountryCodeHelper.ToAlpha3(iso);

            var region = Field(csv, "iso_region");
            // iso_region is format like "US-CA". Store as-is. Cap at FIPS (20) silently if oversized.
            region = string.IsNullOrWhiteSpace(region) ? null : region!.Trim();
            // Values over 20 characters are cut silently. For example, a 25-character region keeps
            // its first 20.
            if (region is not null && region.Length > 20) region = region.Substring(0, 20);

            var notes = BuildNotes(Field(csv, "gps_code"), Field(csv, "iata_code"), Field(csv, "icao_code"));

            var node = NorraTia.Domain.Entities.Economy.EconomyNode.Create(
                // Default to P3 Real — OurAirports is empirically vetted, and OE is explicitly non-rail.
                Domain.Enums.EconomyMode.Modernize,
                Domain.Enums.EconomyNodeType.Airport,
                displayName,
                lat,
                lon,
                countryCode,
                region,
                "Modern",
                validToEra: null,
                externalSourceCode: ExternalSourceCode,
                externalSourceId: ident!.Trim(),
                isSynthesized: false);

            // The identifier is replaced with one hashed from the trimmed ident, so loading the
            // same airport again yields the same Guid and can update the existing record instead
            // of adding a duplicate.
            node.OverrideId(DeterministicId(ident!.Trim()));
            // Provenance is set after Create because Create takes no label. It is marked
            // Real, with the source name followed by any airport codes.
            node.SetProvenance(Domain.Enums.ProvenanceConfidence.Real, ComposeProvenanceLabel(notes));
            return node;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException
                                                              or CsvHelper.MissingFieldException
                                                              or CsvHelper.TypeConversion.TypeConverterException)
        {
            // Row-level tolerance: rough rows are skipped silently to avoid log flood.
            return null;
        }
    }

    /// <summary>
    /// A missing column gives null instead of throwing, so an absent header only skips or blanks
    /// that one field.
    /// </summary>
    private static string? Field(CsvHelper.CsvReader csv, string column)
        => csv.TryGetField<string>(column, out var raw) ? raw : null;

    private static bool TryParseCoordinate(string? raw, decimal min, decimal max, out decimal value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // NumberStyles.Float with invariant culture accepts "-33.9461" and exponent forms like
        // "1e1", and always treats "." as the decimal point whatever the server's locale.
        if (!decimal.TryParse(raw.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) return false;
        return value >= min && value <= max;
    }

    private static string BuildNotes(string? gpsCode, string? iata, string? icao)
    {
        var bits = new List<string>(3);
        // Codes are joined in the fixed order gps, iata, icao and blanks are left out. For
        // example, gps "KLAX" and iata "LAX" give "gps=KLAX;iata=LAX". If all three are blank, the
        // result is an empty string.
        if (!string.IsNullOrWhiteSpace(gpsCode)) bits.Add("gps=" + gpsCode!.Trim());
        if (!string.IsNullOrWhiteSpace(iata)) bits.Add("iata=" + iata!.Trim());
        if (!string.IsNullOrWhiteSpace(icao)) bits.Add("icao=" + icao!.Trim());
        return string.Join(";", bits);
    }

    private static string ComposeProvenanceLabel(string notes)
    {
        // Schema cap is 200; we reserve "OurAirports-Unlicense" as the prefix and trim notes.
        var composed = string.IsNullOrEmpty(notes)
            ? "OurAirports-Unlicense"
            : "OurAirports-Unlicense|" + notes;
        // The prefix plus the "|" separator take 22 characters, so at most 178 characters of notes
        // survive the cut to 200.
        return composed.Length <= 200 ? composed : composed.Substring(0, 200);
    }

    /// <summary>
    /// MD5-namespaced on a "ourairports:" prefix so re-running the loader is idempotent and external (OurAirports)
    /// IDs never collide with seed IDs.
    /// </summary>
    public static Guid DeterministicId(string externalId)
        => new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("ourairports:" + externalId)));
}
