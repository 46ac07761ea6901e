namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Describes one data source together with the licence and attribution that must travel with its
/// data.
/// </summary>
public sealed record EconomyDataSourceDescriptor
{
    public required string SourceKey { get; init; }

    public required string DisplayName { get; init; }

    // Upstream publisher of the data. AttributionText remains the required user-facing
    // attribution string; Publisher identifies who operationally provides the dataset.
    public string? Publisher { get; init; }

    public required string License { get; init; }

    public string? LicenseUrl { get; init; }

    public required string AttributionText { get; init; }

    public string? SourceUrl { get; init; }

    // A rights/permission flag, not a rendering concern: whether data from this source may be persisted.
    public bool IsPersistable { get; init; }

    public string? AccessNotes { get; init; }
}
