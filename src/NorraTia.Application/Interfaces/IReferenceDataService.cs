/*
 * Declares read-only queries that return a stats summary and the full manufacturer and railroad
 * lists as immutable records, each call taking an optional cancellation token. The interface is
 * partial, so more members can be declared in other parts of it.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for accessing pre-populated reference data.
/// This data is scraped from manufacturer sites and community forums.
/// </summary>
public partial interface IReferenceDataService
{
    /// <summary>
    /// Gets statistics about the reference data we have.
    /// </summary>
    Task<ReferenceDataStats> GetStatsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all manufacturers.
    /// </summary>
    Task<IReadOnlyList<ManufacturerReference>> GetManufacturersAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all railroads.
    /// </summary>
    Task<IReadOnlyList<RailroadReference>> GetRailroadsAsync(CancellationToken cancellationToken = default);
}

public record ReferenceDataStats
{
    public int TotalPrototypeEquipment { get; init; }
    public int TotalMasterProducts { get; init; }
    public int TotalCommunityProducts { get; init; }
    public int VerifiedCommunityProducts { get; init; }
    public int TotalConfirmations { get; init; }
    /// <summary>
    /// Both timestamps are nullable, so a stats value may carry no time for the last scrape or the
    /// last contribution.
    /// </summary>
    public DateTime? LastScrapedAt { get; init; }
    public DateTime? LastContributionAt { get; init; }
    public int TotalManufacturers { get; init; }
    public int TotalRailroads { get; init; }
    public int TotalMarketPriceRecords { get; init; }
}

public record ManufacturerReference
{
    /// <summary>
    /// Id is not required, so an instance built without setting it holds Guid.Empty.
    /// </summary>
    public Guid Id { get; init; }
    
    /// <summary>
    /// Name is the only member a caller must set; every other property may be left at its default.
    /// </summary>
    public required string Name { get; init; }
    
    public string? Code { get; init; }
    
    public string? Country { get; init; }
    
    public string? Website { get; init; }
    
    public string? LogoUrl { get; init; }

    public bool IsVerified { get; init; }
}

public record RailroadReference
{
    public Guid Id { get; init; }
    
    public required string Name { get; init; }
    
    public string? ShortName { get; init; }
    
    public string? ReportingMark { get; init; }
    
    public string? Country { get; init; }
    
    public int? StartYear { get; init; }
    
    public int? EndYear { get; init; }
    
    /// <summary>
    /// IsActive is set on its own and is not computed from EndYear.
    /// </summary>
    public bool IsActive { get; init; }
}
