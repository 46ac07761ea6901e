/*
 * Holds the insert and skip counts from one ingestion run, per table, and sums them either overall
 * or for a single table picked by the name of an EconomyDataBatch member.
 */
using System.Collections.Generic;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

// EconomyDataSourceDescriptor and EconomyDataBatch stand in their own files.

/// <summary>Outcome of persisting one batch.</summary>
public record EconomyTableLoadResult(string Table, int Inserted, int Skipped);

/// <summary>Outcome of a full ingestion run.</summary>
public record EconomyIngestionResult(
    string SourceName,
    IReadOnlyList<EconomyTableLoadResult> Tables,
    DateTimeOffset RanAt)
{
    public int TotalInserted => Tables.Sum(t => t.Inserted);

    public int TotalSkipped => Tables.Sum(t => t.Skipped);

    /// <summary>
    /// The table name matched is the member name itself, such as "Nodes".
    /// </summary>
    public int NodesInserted => InsertedInto(nameof(EconomyDataBatch.Nodes));

    public int EdgesInserted => InsertedInto(nameof(EconomyDataBatch.Edges));

    public int IndustriesInserted => InsertedInto(nameof(EconomyDataBatch.Industries));

    public int CarriersInserted => InsertedInto(nameof(EconomyDataBatch.Carriers));

    /// <summary>
    /// Adds up every entry with that name, so repeated entries are summed and a missing table gives
    /// zero.
    /// </summary>
    private int InsertedInto(string table) => Tables.Where(t => t.Table == table).Sum(t => t.Inserted);
}
