using System.Collections.Generic;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Legal posture of a source corpus.
/// </summary>
public record EconomyDataSourceDescriptor(
    string SourceName,
    string? SourceUrl,
    string? License,
    bool AttributionRequired,
    bool NonCommercial,
    bool AssembledProprietary);

/// <summary>One loader's validated rows for the underlying table.</summary>
public record EconomyDataBatch(string Table, IReadOnlyList<object> Rows);

/// <summary>Outcome of persisting one batch.</summary>
public record EconomyTableLoadResult(string Table, int Inserted, int Skipped);

/// <summary>Outcome of a full ingestion run.</summary>
public record EconomyIngestionResult(
    string SourceName,
    IReadOnlyList<EconomyTableLoadResult> Tables,
    DateTimeOffset RanAt);
