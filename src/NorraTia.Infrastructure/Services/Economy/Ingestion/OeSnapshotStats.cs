namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Row counts of one OE snapshot export or import, keyed by table name. An export counts every
/// written row as inserted and skips none.
/// </summary>
public sealed record OeSnapshotStats(IReadOnlyDictionary<string, (int Inserted, int Skipped)> Tables)
{
    public int TotalInserted => Tables.Values.Sum(t => t.Inserted);

    public int TotalSkipped => Tables.Values.Sum(t => t.Skipped);

    public static OeSnapshotStats FromExport(IReadOnlyDictionary<string, int> counts) =>
        new(counts.ToDictionary(c => c.Key, c => (c.Value, 0), StringComparer.Ordinal));

    public static OeSnapshotStats FromImport(IReadOnlyDictionary<string, (int Inserted, int Skipped)> stats) => new(stats);
}
