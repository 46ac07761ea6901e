/*
 * Copies eight economy reference tables to a directory as newline-delimited JSON and loads them
 * back into a database. Export streams each table through a mapper into a flat record class,
 * writes one JSON object per line and then writes a manifest of row counts. Import reads each file
 * line by line, rebuilds entities through their domain factories, restores the stored ids, and
 * inserts only ids not already present. Inserts are saved in batches, and the change tracker is
 * cleared after each save. Both directions visit the tables in the same fixed order, and import
 * runs the whole sequence inside one system-content scope.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Streaming NDJSON export / import of the OE reference corpus (spec 34g §6). Eight files, stable ordering,
/// so a Version bump can be snapshot and re-imported on a fresh database without the (very large) source
/// downloads. Export reads every row with query filters ignored; import runs under the <c>system-content</c>
/// scope. Import is idempotent: records whose <c>Id</c> already exists are skipped; restored ids keep ordering
/// and joins stable.
/// </summary>
public sealed class OeSnapshotService
{
    /// <summary>
    /// Default number of added entities between SaveChanges calls during import. Each save is
    /// followed by clearing the change tracker, so this also bounds how many entities are tracked
    /// at once.
    /// </summary>
    private const int BatchSize = 1000;

    /// <summary>
    /// Shared by export and import; import also saves changes and clears the change tracker through
    /// it.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly ILogger<OeSnapshotService> _logger;

    /// <summary>
    /// Export and import use these same names, so renaming one makes an older snapshot's file look
    /// missing, and that table is then imported as empty with only a warning.
    /// </summary>
    private const string DataSourceRegistrationsFile = "DataSourceRegistrations.ndjson";
    private const string CorporationsFile = "Corporations.ndjson";
    private const string EconomyNodesFile = "EconomyNodes.ndjson";
    private const string EconomyEdgesFile = "EconomyEdges.ndjson";
    private const string TransferArcsFile = "TransferArcs.ndjson";
    private const string PopulationCentersFile = "PopulationCenters.ndjson";
    private const string EconomyIndustriesFile = "EconomyIndustries.ndjson";
    private const string CarriersFile = "Carriers.ndjson";
    /// <summary>
    /// Written only by export; import never reads it.
    /// </summary>
    private const string ManifestFile = "manifest.json";

    /// <summary>
    /// With JsonIgnoreCondition.Never, null properties are written explicitly rather than omitted.
    /// Property names are the record properties as declared, and reading matches them
    /// case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// A null db throws at once. A missing logger falls back to the null logger, so logging calls
    /// never need a null check.
    /// </summary>
    public OeSnapshotService(IApplicationDbContext db, ILogger<OeSnapshotService>? logger = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _logger = logger ?? NullLogger<OeSnapshotService>.Instance;
    }

    /// <summary>
    /// Writes the eight tables one after another, each to its own file, then the manifest. Each
    /// file is fully written and flushed before the next query starts. Rows are returned in
    /// whatever order the database yields them.
    /// </summary>
    public async Task<OeSnapshotStats> ExportAsync(string directory, DateTime exportedAtUtc, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Directory required", nameof(directory));
        }

        // Creates the directory if needed, and does nothing if it already exists. Files already in
        // it are overwritten by the per-table writes below.
        Directory.CreateDirectory(directory);

        // The keys here become the manifest's RowCounts keys and the per-table entries of the
        // returned stats.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        counts["DataSourceRegistrations"] = await WriteFileAsync<DataSourceRegistration, RegistrationRecord>(directory, DataSourceRegistrationsFile,
            _db.Set<DataSourceRegistration>(), MapRegistration, ct).ConfigureAwait(false);
        counts["Corporations"] = await WriteFileAsync<Corporation, CorporationRecord>(directory, CorporationsFile,
            _db.Set<Corporation>(), MapCorporation, ct).ConfigureAwait(false);
        counts["EconomyNodes"] = await WriteFileAsync<EconomyNode, NodeRecord>(directory, EconomyNodesFile,
            _db.Set<EconomyNode>(), MapNode, ct).ConfigureAwait(false);
        counts["EconomyEdges"] = await WriteFileAsync<EconomyEdge, EdgeRecord>(directory, EconomyEdgesFile,
            _db.Set<EconomyEdge>(), MapEdge, ct).ConfigureAwait(false);
        counts["TransferArcs"] = await WriteFileAsync<TransferArc, TransferArcRecord>(directory, TransferArcsFile,
            _db.Set<TransferArc>(), MapTransferArc, ct).ConfigureAwait(false);
        counts["PopulationCenters"] = await WriteFileAsync<PopulationCenter, PopulationCenterRecord>(directory, PopulationCentersFile,
            _db.Set<PopulationCenter>(), MapPopulationCenter, ct).ConfigureAwait(false);
        counts["EconomyIndustries"] = await WriteFileAsync<EconomyIndustry, IndustryRecord>(directory, EconomyIndustriesFile,
            _db.Set<EconomyIndustry>(), MapIndustry, ct).ConfigureAwait(false);
        counts["Carriers"] = await WriteFileAsync<Carrier, CarrierRecord>(directory, CarriersFile,
            _db.Set<Carrier>(), MapCarrier, ct).ConfigureAwait(false);

        var manifest = new OeSnapshotManifest { ExportedAtUtc = exportedAtUtc, RowCounts = counts };
        // Uses its own indented options, unlike the compact one-line-per-row data files.
        await File.WriteAllTextAsync(Path.Combine(directory, ManifestFile), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), ct).ConfigureAwait(false);

        // For example, eight tables of 10, 20, 30, 40, 50, 60, 70 and 80 rows are logged as 360
        // rows.
        var stats = OeSnapshotStats.FromExport(counts);
        _logger.LogInformation("OE snapshot EXPORT to '{Directory}' complete: {Total} rows across 8 tables.", directory, stats.TotalInserted);
        return stats;
    }

    /// <summary>
    /// Streams one table into one file and returns the number of lines written. The map delegate
    /// turns each tracked-free entity into its record type before serialization, so the file layout
    /// follows the record class, not the entity.
    /// </summary>
    private static async Task<int> WriteFileAsync<TEntity, TRecord>(string directory, string fileName, DbSet<TEntity> set, Func<TEntity, TRecord> map, CancellationToken ct) where TEntity : class
    {
        var path = Path.Combine(directory, fileName);
        var count = 0;
        // FileMode.Create truncates an existing file, so a re-export into the same directory
        // replaces rather than appends.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // UTF-8 without a byte-order mark. The reader opens files with Encoding.UTF8, which also
        // accepts a marked file.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // AsNoTracking keeps exported rows out of the change tracker. IgnoreQueryFilters includes
        // rows that any global query filter would otherwise hide. WithCancellation passes ct into
        // the database enumeration.
        await foreach (var entity in set.AsNoTracking().IgnoreQueryFilters().AsAsyncEnumerable().WithCancellation(ct).ConfigureAwait(false))
        {
            var json = JsonSerializer.Serialize(map(entity), JsonOptions);
            await writer.WriteLineAsync(json.AsMemory(), ct).ConfigureAwait(false);
            count++;
        }

        // Flushes buffered text while ct still applies, before the writer and stream are disposed.
        await writer.FlushAsync(ct).ConfigureAwait(false);
        return count;
    }

    /// <summary>
    /// Loads the eight files in export order and returns per-table inserted and skipped counts. The
    /// directory must exist, but any single file may be absent. Rows saved before a failure stay
    /// saved, and a rerun skips them by id.
    /// </summary>
    public async Task<OeSnapshotStats> ImportAsync(string directory, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Directory required", nameof(directory));
        }

        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("Snapshot directory not found: " + directory);
        }

        // The scope is disposed when the method returns or throws, so it covers all eight table
        // imports and no code after them.
        using var scope = _db.BeginSystemContentScope();
        var stats = new Dictionary<string, (int Inserted, int Skipped)>(StringComparer.Ordinal);

        // Tables referenced by later ones come earlier: for example, nodes are loaded before the
        // edges, transfer arcs and population centers that hold node ids.
        stats["DataSourceRegistrations"] = await ImportFileAsync<DataSourceRegistration, RegistrationRecord>(directory, DataSourceRegistrationsFile,
            record => BuildRegistration(record), ct).ConfigureAwait(false);
        // With batchSize at int.MaxValue the in-loop save is never reached, so all corporations
        // from the file are added first and then saved in one call at the end. This includes rows
        // whose ParentId points at another corporation in the same file.
        stats["Corporations"] = await ImportFileAsync<Corporation, CorporationRecord>(directory, CorporationsFile,
            record => BuildCorporation(record), ct, batchSize: int.MaxValue).ConfigureAwait(false);
        stats["EconomyNodes"] = await ImportFileAsync<EconomyNode, NodeRecord>(directory, EconomyNodesFile,
            record => BuildNode(record), ct).ConfigureAwait(false);
        stats["EconomyEdges"] = await ImportFileAsync<EconomyEdge, EdgeRecord>(directory, EconomyEdgesFile,
            record => BuildEdge(record), ct).ConfigureAwait(false);
        stats["TransferArcs"] = await ImportFileAsync<TransferArc, TransferArcRecord>(directory, TransferArcsFile,
            record => BuildTransferArc(record), ct).ConfigureAwait(false);
        stats["PopulationCenters"] = await ImportFileAsync<PopulationCenter, PopulationCenterRecord>(directory, PopulationCentersFile,
            record => BuildPopulationCenter(record), ct).ConfigureAwait(false);
        stats["EconomyIndustries"] = await ImportFileAsync<EconomyIndustry, IndustryRecord>(directory, EconomyIndustriesFile,
            record => BuildIndustry(record), ct).ConfigureAwait(false);
        stats["Carriers"] = await ImportFileAsync<Carrier, CarrierRecord>(directory, CarriersFile,
            record => BuildCarrier(record), ct).ConfigureAwait(false);

        var result = OeSnapshotStats.FromImport(stats);
        _logger.LogInformation("OE snapshot IMPORT from '{Directory}' complete: {Inserted} inserted, {Skipped} skipped.", directory, result.TotalInserted, result.TotalSkipped);
        return result;
    }

    /// <summary>
    /// Imports one file into one table. It returns (0, 0) for a missing file, and otherwise how
    /// many rows were added and how many were skipped because their id was already known.
    /// </summary>
    private async Task<(int Inserted, int Skipped)> ImportFileAsync<TEntity, TRecord>(string directory, string fileName, Func<TRecord, TEntity> build, CancellationToken ct, int batchSize = BatchSize)
        where TEntity : BaseEntity
    {
        var path = Path.Combine(directory, fileName);
        // A missing file is not an error; the table simply contributes zero rows.
        if (!File.Exists(path))
        {
            _logger.LogWarning("OE snapshot file missing (treated as empty): {Path}", path);
            return (0, 0);
        }

        // Loads every existing id once, including rows hidden by query filters, so hidden rows
        // also count as present. The set grows as rows are added below.
        var existingIds = await _db.Set<TEntity>().IgnoreQueryFilters().Select(e => e.Id).ToHashSetAsync(ct).ConfigureAwait(false);
        var set = _db.Set<TEntity>();
        var inserted = 0;
        var skipped = 0;
        var sinceFlush = 0;
        await foreach (var line in ReadLinesAsync(path, ct).ConfigureAwait(false))
        {
            // Checked per line as well as inside the reader, so cancellation stops between rows
            // even when no I/O is pending.
            ct.ThrowIfCancellationRequested();
            // Blank or whitespace-only lines are skipped and counted neither as inserted nor
            // skipped.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // A line holding the JSON literal null deserializes to null and aborts the file with
            // this exception. Malformed JSON throws from the serializer itself.
            var record = JsonSerializer.Deserialize<TRecord>(line, JsonOptions)
                ?? throw new InvalidOperationException($"Failed to deserialize a row in {fileName}.");
            // The entity is built before the duplicate check, so a row whose enum text cannot be
            // parsed throws even if its id would have been skipped.
            var entity = build(record);
            // HashSet.Add returns false both for ids already in the database and for ids repeated
            // within the file. For example, with A in the database and lines A, B, B, the result
            // is 1 inserted and 2 skipped.
            if (!existingIds.Add(entity.Id))
            {
                skipped++;
                continue;
            }

            await set.AddAsync(entity, ct).ConfigureAwait(false);
            inserted++;
            // With the default 1000 and 2500 new rows, saves happen after rows 1000 and 2000, and
            // the final block below saves the last 500.
            if (++sinceFlush >= batchSize)
            {
                await _db.SaveChangesAsync(ct).ConfigureAwait(false);
                // Clearing after each save keeps memory bounded for large files. Entities added
                // earlier are no longer tracked, which is why ids are deduplicated through
                // existingIds rather than the tracker.
                _db.ClearChangeTracker();
                sinceFlush = 0;
            }
        }

        // Saves the remainder; it is skipped when the row count was an exact multiple of the batch
        // size or nothing was added.
        if (sinceFlush > 0)
        {
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            _db.ClearChangeTracker();
        }

        _logger.LogInformation("OE snapshot {File}: {Inserted} inserted, {Skipped} skipped.", fileName, inserted, skipped);
        return (inserted, skipped);
    }

    /// <summary>
    /// Yields the file one line at a time without loading it whole. The EnumeratorCancellation
    /// attribute lets a token supplied through WithCancellation reach ReadLineAsync.
    /// </summary>
    private static async IAsyncEnumerable<string> ReadLinesAsync(string path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Encoding.UTF8 detects and drops a leading byte-order mark if one is present.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (true)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            yield return line;
        }
    }

    /// <summary>
    /// Applies the snapshot's identity and provenance to an entity fresh from a domain factory.
    /// setProvenance is the entity's own SetProvenance method, passed as a delegate so one helper
    /// serves every record type.
    /// </summary>
    private static T Restore<T>(T entity, ISnapshotRecord record, Action<ProvenanceConfidence, string?, Guid?> setProvenance)
        where T : BaseEntity
    {
        // Replaces the ids the factory generated with the stored ones, so references between
        // tables still resolve after import.
        entity.OverrideId(record.Id, record.PublicId);
        // When the confidence text is null or blank, SetProvenance is not called at all, so
        // ProvenanceSource and SourceCitationId are also left as the factory set them.
        if (!string.IsNullOrWhiteSpace(record.ProvenanceConfidence))
        {
            // Unrecognised confidence text falls back to Unknown instead of throwing, unlike the
            // Enum.Parse calls on mode and node type in the builders.
            var confidence = Enum.TryParse<ProvenanceConfidence>(record.ProvenanceConfidence, out var parsed) ? parsed : ProvenanceConfidence.Unknown;
            setProvenance(confidence, record.ProvenanceSource, record.SourceCitationId);
        }

        return entity;
    }

    /// <summary>
    /// Each Map method copies an entity into its record field by field. A new entity property is
    /// absent from snapshots until it is added both to the record class and here.
    /// </summary>
    private static RegistrationRecord MapRegistration(DataSourceRegistration r) => new()
    {
        Id = r.Id,
        PublicId = r.PublicId,
        OrganizationId = r.OrganizationId,
        SourceKey = r.SourceKey,
        DisplayName = r.DisplayName,
        Publisher = r.Publisher,
        License = r.License,
        LicenseUrl = r.LicenseUrl,
        AttributionText = r.AttributionText,
        SourceUrl = r.SourceUrl,
        IsPersistable = r.IsPersistable,
        AccessNotes = r.AccessNotes,
    };

    private static CorporationRecord MapCorporation(Corporation c) => new()
    {
        Id = c.Id,
        PublicId = c.PublicId,
        OrganizationId = c.OrganizationId,
        Name = c.Name,
        ParentId = c.ParentId,
        FoundedYear = c.FoundedYear,
        DissolvedYear = c.DissolvedYear,
        HeadquartersCountryCode = c.HeadquartersCountryCode,
        ExternalSourceCode = c.ExternalSourceCode,
        ExternalSourceId = c.ExternalSourceId,
        IsSynthesized = c.IsSynthesized,
        ProvenanceSource = c.ProvenanceSource,
        ProvenanceConfidence = c.ProvenanceConfidence,
        SourceCitationId = c.SourceCitationId,
    };

    private static NodeRecord MapNode(EconomyNode n) => new()
    {
        Id = n.Id,
        PublicId = n.PublicId,
        OrganizationId = n.OrganizationId,
        Mode = n.Mode,
        NodeType = n.NodeType,
        Name = n.Name,
        Latitude = n.Latitude,
        Longitude = n.Longitude,
        CountryCode = n.CountryCode,
        RegionCode = n.RegionCode,
        ValidFromEra = n.ValidFromEra,
        ValidToEra = n.ValidToEra,
        OperatingCarrierId = n.OperatingCarrierId,
        ExternalSourceCode = n.ExternalSourceCode,
        ExternalSourceId = n.ExternalSourceId,
        IsSynthesized = n.IsSynthesized,
        ProvenanceSource = n.ProvenanceSource,
        ProvenanceConfidence = n.ProvenanceConfidence,
        SourceCitationId = n.SourceCitationId,
    };

    private static EdgeRecord MapEdge(EconomyEdge e) => new()
    {
        Id = e.Id,
        PublicId = e.PublicId,
        OrganizationId = e.OrganizationId,
        FromNodeId = e.FromNodeId,
        ToNodeId = e.ToNodeId,
        Mode = e.Mode,
        DistanceKm = e.DistanceKm,
        TypicalTransitHours = e.TypicalTransitHours,
        CapacityPerDay = e.CapacityPerDay,
        ValidFromEra = e.ValidFromEra,
        ValidToEra = e.ValidToEra,
        IsSynthesized = e.IsSynthesized,
        ProvenanceSource = e.ProvenanceSource,
        ProvenanceConfidence = e.ProvenanceConfidence,
        SourceCitationId = e.SourceCitationId,
    };

    private static TransferArcRecord MapTransferArc(TransferArc a) => new()
    {
        Id = a.Id,
        PublicId = a.PublicId,
        OrganizationId = a.OrganizationId,
        NodeId = a.NodeId,
        FromMode = a.FromMode,
        ToMode = a.ToMode,
        TransitHours = a.TransitHours,
        CapacityPerDay = a.CapacityPerDay,
        ValidFromEra = a.ValidFromEra,
        ValidToEra = a.ValidToEra,
        IsSynthesized = a.IsSynthesized,
        ProvenanceSource = a.ProvenanceSource,
        ProvenanceConfidence = a.ProvenanceConfidence,
        SourceCitationId = a.SourceCitationId,
    };

    private static PopulationCenterRecord MapPopulationCenter(PopulationCenter p) => new()
    {
        Id = p.Id,
        PublicId = p.PublicId,
        OrganizationId = p.OrganizationId,
        Name = p.Name,
        CountryCode = p.CountryCode,
        RegionCode = p.RegionCode,
        Latitude = p.Latitude,
        Longitude = p.Longitude,
        PopulationByEraJson = p.PopulationByEraJson,
        NearestStationNodeId = p.NearestStationNodeId,
        NearestAirportNodeId = p.NearestAirportNodeId,
        IsSynthesized = p.IsSynthesized,
        ProvenanceSource = p.ProvenanceSource,
        ProvenanceConfidence = p.ProvenanceConfidence,
        SourceCitationId = p.SourceCitationId,
    };

    private static IndustryRecord MapIndustry(EconomyIndustry i) => new()
    {
        Id = i.Id,
        PublicId = i.PublicId,
        OrganizationId = i.OrganizationId,
        Name = i.Name,
        IndustryType = i.IndustryType,
        OwnerCorporationId = i.OwnerCorporationId,
        NearestNodeId = i.NearestNodeId,
        Latitude = i.Latitude,
        Longitude = i.Longitude,
        CountryCode = i.CountryCode,
        RegionCode = i.RegionCode,
        FoundedYear = i.FoundedYear,
        ClosedYear = i.ClosedYear,
        ValidFromEra = i.ValidFromEra,
        ValidToEra = i.ValidToEra,
        IsSynthesized = i.IsSynthesized,
        ProvenanceSource = i.ProvenanceSource,
        ProvenanceConfidence = i.ProvenanceConfidence,
        SourceCitationId = i.SourceCitationId,
    };

    private static CarrierRecord MapCarrier(Carrier c) => new()
    {
        Id = c.Id,
        PublicId = c.PublicId,
        OrganizationId = c.OrganizationId,
        Name = c.Name,
        ReportingMark = c.ReportingMark,
        IataCode = c.IataCode,
        ImoCode = c.ImoCode,
        ModesOperatedJson = c.ModesOperatedJson,
        FoundedYear = c.FoundedYear,
        DissolvedYear = c.DissolvedYear,
        ParentCorporationId = c.ParentCorporationId,
        PlayerLayoutId = c.PlayerLayoutId,
        IsNpc = c.IsNpc,
        IsSynthesized = c.IsSynthesized,
        ProvenanceSource = c.ProvenanceSource,
        ProvenanceConfidence = c.ProvenanceConfidence,
        SourceCitationId = c.SourceCitationId,
    };

    /// <summary>
    /// Registrations have no provenance fields, so the stored ids are restored directly instead of
    /// through Restore.
    /// </summary>
    private static DataSourceRegistration BuildRegistration(RegistrationRecord r)
    {
        var entity = DataSourceRegistration.Create(r.SourceKey, r.DisplayName, r.License, r.AttributionText, r.IsPersistable, r.Publisher, r.LicenseUrl, r.SourceUrl, r.AccessNotes, r.OrganizationId);
        entity.OverrideId(r.Id, r.PublicId);
        return entity;
    }

    /// <summary>
    /// Each Build method recreates the entity through its domain factory from the record's values,
    /// then hands it to Restore. Record values absent from the factory call are not restored by it.
    /// </summary>
    private static Corporation BuildCorporation(CorporationRecord r)
    {
        var entity = Corporation.Create(r.Name, r.ParentId, r.FoundedYear, r.DissolvedYear, r.HeadquartersCountryCode, r.ExternalSourceCode, r.ExternalSourceId, r.OrganizationId);
        return Restore(entity, r, entity.SetProvenance);
    }

    private static EconomyNode BuildNode(NodeRecord r)
    {
        // Enum.Parse throws on a name the enum lacks, which aborts the whole import of this file
        // at that row.
        var entity = EconomyNode.Create(Enum.Parse<EconomyMode>(r.Mode), Enum.Parse<EconomyNodeType>(r.NodeType), r.Name, r.Latitude, r.Longitude, r.CountryCode, r.RegionCode, r.ValidFromEra, r.ValidToEra, r.OperatingCarrierId, r.ExternalSourceCode, r.ExternalSourceId, r.IsSynthesized, r.OrganizationId);
        return Restore(entity, r, entity.SetProvenance);
    }

    private static EconomyEdge BuildEdge(EdgeRecord r)
    {
        var entity = EconomyEdge.Create(r.FromNodeId, r.ToNodeId, Enum.Parse<EconomyMode>(r.Mode), r.DistanceKm, r.TypicalTransitHours, r.CapacityPerDay, r.ValidFromEra, r.ValidToEra, r.IsSynthesized, r.OrganizationId);
        return Restore(entity, r, entity.SetProvenance);
    }

    private static TransferArc BuildTransferArc(TransferArcRecord r)
    {
        var entity = TransferArc.Create(r.NodeId, Enum.Parse<EconomyMode>(r.FromMode), Enum.Parse<EconomyMode>(r.ToMode), r.TransitHours, r.CapacityPerDay, r.ValidFromEra, r.ValidToEra, r.OrganizationId);
        return Restore(entity, r, entity.SetProvenance);
    }

    private static PopulationCenter BuildPopulationCenter(PopulationCenterRecord r)
    {
        var entity = PopulationCenter.Create(r.Name, r.CountryCode, r.RegionCode, r.Latitude, r.Longitude, r.PopulationByEraJson, r.NearestStationNodeId, r.NearestAirportNodeId, r.OrganizationId);
        return Restore(entity, r, entity.SetProvenance);
    }

    private static EconomyIndustry BuildIndustry(IndustryRecord r)
    {
        var entity = EconomyIndustry.Create(r.Name, r.IndustryType, r.OwnerCorporationId, r.NearestNodeId, r.Latitude, r.Longitude, r.CountryCode, r.RegionCode, r.FoundedYear, r.ClosedYear, r.ValidFromEra, r.ValidToEra, r.IsSynthesized, r.OrganizationId);
        return Restore(entity, r, entity.SetProvenance);
    }

    private static Carrier BuildCarrier(CarrierRecord r)
    {
        var entity = Carrier.CreateNpc(r.Name, r.ReportingMark, r.IataCode, r.ImoCode, r.ModesOperatedJson, r.FoundedYear, r.DissolvedYear, r.ParentCorporationId, r.OrganizationId);
        // When the record carries a player layout id, the NPC carrier from CreateNpc is passed to
        // ClaimByPlayer with that id before ids and provenance are restored.
        if (r.PlayerLayoutId.HasValue)
        {
            entity.ClaimByPlayer(r.PlayerLayoutId.Value);
        }

        return Restore(entity, r, entity.SetProvenance);
    }

    /// <summary>
    /// The members Restore reads from every record type that carries provenance. RegistrationRecord
    /// does not implement it.
    /// </summary>
    private interface ISnapshotRecord
    {
        Guid Id { get; }

        string PublicId { get; }

        string? ProvenanceSource { get; }

        string? ProvenanceConfidence { get; }

        Guid? SourceCitationId { get; }
    }

    /// <summary>
    /// Serialized to manifest.json as the export time plus one row count per table name.
    /// </summary>
    private sealed class OeSnapshotManifest
    {
        public DateTime ExportedAtUtc { get; set; }

        public Dictionary<string, int> RowCounts { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Flat serialization shape of a registration. Its property names are the JSON keys, so
    /// renaming one makes older snapshot lines leave that property at its default on import.
    /// </summary>
    private sealed class RegistrationRecord
    {
        public Guid Id { get; set; }

        public string PublicId { get; set; } = string.Empty;

        public Guid? OrganizationId { get; set; }

        public string SourceKey { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string? Publisher { get; set; }

        public string License { get; set; } = string.Empty;

        public string? LicenseUrl { get; set; }

        public string AttributionText { get; set; } = string.Empty;

        public string? SourceUrl { get; set; }

        public bool IsPersistable { get; set; }

        public string? AccessNotes { get; set; }
    }

    /// <summary>
    /// Property names are the JSON keys here as well. A key absent from a line leaves the
    /// initializer value, such as an empty string for PublicId.
    /// </summary>
    private sealed class CorporationRecord : ISnapshotRecord
    {
        public Guid Id { get; set; }

        public string PublicId { get; set; } = string.Empty;

        public Guid? OrganizationId { get; set; }

        public string Name { get; set; } = string.Empty;

        public Guid? ParentId { get; set; }

        public int? FoundedYear { get; set; }

        public int? DissolvedYear { get; set; }

        public string? HeadquartersCountryCode { get; set; }

        public string? ExternalSourceCode { get; set; }

        public string? ExternalSourceId { get; set; }

        public bool IsSynthesized { get; set; }

        public string? ProvenanceSource { get; set; }

        public string? ProvenanceConfidence { get; set; }

        public Guid? SourceCitationId { get; set; }
    }

    private sealed class NodeRecord : ISnapshotRecord
    {
        public Guid Id { get; set; }

        public string PublicId { get; set; } = string.Empty;

        public Guid? OrganizationId { get; set; }

        /// <summary>
        /// Stored as enum name text and parsed back with Enum.Parse during import.
        /// </summary>
        public string Mode { get; set; } = string.Empty;

        public string NodeType { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }

        public string CountryCode { get; set; } = string.Empty;

        public string? RegionCode { get; set; }

        /// <summary>
        /// Non-nullable text defaulting to empty, while ValidToEra may be null.
        /// </summary>
        public string ValidFromEra { get; set; } = string.Empty;

        public string? ValidToEra { get; set; }

        public Guid? OperatingCarrierId { get; set; }

        public string? ExternalSourceCode { get; set; }

        public string? ExternalSourceId { get; set; }

        public bool IsSynthesized { get; set; }

        public string? ProvenanceSource { get; set; }

        public string? ProvenanceConfidence { get; set; }

        public Guid? SourceCitationId { get; set; }
    }

    private sealed class EdgeRecord : ISnapshotRecord
    {
        public Guid Id { get; set; }

        public string PublicId { get; set; } = string.Empty;

        public Guid? OrganizationId { get; set; }

        public Guid FromNodeId { get; set; }

        public Guid ToNodeId { get; set; }

        public string Mode { get; set; } = string.Empty;

        public decimal DistanceKm { get; set; }

        public decimal TypicalTransitHours { get; set; }

        public int? CapacityPerDay { get; set; }

        public string ValidFromEra { get; set; } = string.Empty;

        public string? ValidToEra { get; set; }

        public bool IsSynthesized { get; set; }

        public string? ProvenanceSource { get; set; }

        public string? ProvenanceConfidence { get; set; }

        public Guid? SourceCitationId { get; set; }
    }

    private sealed class TransferArcRecord : ISnapshotRecord
    {
        public Guid Id { get; set; }

        public string PublicId { get; set; } = string.Empty;

        public Guid? OrganizationId { get; set; }

        public Guid NodeId { get; set; }

        public string FromMode { get; set; } = string.Empty;

        public string ToMode { get; set; } = string.Empty;

        public decimal TransitHours { get; set; }

        public int? CapacityPerDay { get; set; }

        public string ValidFromEra { get; set; } = string.Empty;

        public string? ValidToEra { get; set; }

        public bool IsSynthesized { get; set; }

        public string? ProvenanceSource { get; set; }

        public string? ProvenanceConfidence { get; set; }

        public Guid? SourceCitationId { get; set; }
    }

    private sealed class PopulationCenterRecord : ISnapshotRecord
    {
        public Guid Id { get; set; }

        public string PublicId { get; set; } = string.Empty;

        public Guid? OrganizationId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string CountryCode { get; set; } = string.Empty;

        public string? RegionCode { get; set; }

        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }

        /// <summary>
        /// Carried as a plain string, so the nested JSON is written escaped inside a JSON string
        /// rather than as an object.
        /// </summary>
        public string PopulationByEraJson { get; set; } = string.Empty;

        public Guid? NearestStationNodeId { get; set; }

        public Guid? NearestAirportNodeId { get; set; }

        public bool IsSynthesized { get; set; }

        public string? ProvenanceSource { get; set; }

        public string? ProvenanceConfidence { get; set; }

        public Guid? SourceCitationId { get; set; }
    }

    private sealed class IndustryRecord : ISnapshotRecord
    {
        public Guid Id { get; set; }

        public string PublicId { get; set; } = string.Empty;

        public Guid? OrganizationId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string IndustryType { get; set; } = string.Empty;

        public Guid? OwnerCorporationId { get; set; }

        public Guid? NearestNodeId { get; set; }

        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }

        public string CountryCode { get; set; } = string.Empty;

        public string? RegionCode { get; set; }

        public int? FoundedYear { get; set; }

        public int? ClosedYear { get; set; }

        public string ValidFromEra { get; set; } = string.Empty;

        public string? ValidToEra { get; set; }

        public bool IsSynthesized { get; set; }

        public string? ProvenanceSource { get; set; }

        public string? ProvenanceConfidence { get; set; }

        public Guid? SourceCitationId { get; set; }
    }

    private sealed class CarrierRecord : ISnapshotRecord
    {
        public Guid Id { get; set; }

        public string PublicId { get; set; } = string.Empty;

        public Guid? OrganizationId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string? ReportingMark { get; set; }

        public string? IataCode { get; set; }

        public string? ImoCode { get; set; }

        /// <summary>
        /// Like PopulationByEraJson, a raw JSON string passed to CreateNpc unchanged.
        /// </summary>
        public string ModesOperatedJson { get; set; } = string.Empty;

        public int? FoundedYear { get; set; }

        public int? DissolvedYear { get; set; }

        public Guid? ParentCorporationId { get; set; }

        /// <summary>
        /// When set, BuildCarrier calls ClaimByPlayer with this id during import.
        /// </summary>
        public Guid? PlayerLayoutId { get; set; }

        public bool IsNpc { get; set; }

        public bool IsSynthesized { get; set; }

        public string? ProvenanceSource { get; set; }

        public string? ProvenanceConfidence { get; set; }

        public Guid? SourceCitationId { get; set; }
    }
}
