using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.PrototypeResearch;

/// <summary>
/// Query to get rolling stock records that are pending prototype enrichment
/// </summary>
public class GetPendingPrototypeEnrichmentQuery : IQuery<GetPendingPrototypeEnrichmentResult>
{
    /// <summary>
    /// Maximum number of records to return (default 5)
    /// </summary>
    public int Limit { get; set; } = 5;

    /// <summary>
    /// Only include records created within the last N days (default 7)
    /// </summary>
    public int RecencyDays { get; set; } = 7;

    /// <summary>
    /// Parameterless constructor for use as controller parameter
    /// </summary>
    public GetPendingPrototypeEnrichmentQuery() { }

    /// <summary>
    /// Sets the same defaults as the property initializers, so both construction paths agree: 5
    /// records, 7 days.
    /// </summary>
    public GetPendingPrototypeEnrichmentQuery(
        int limit = 5,
        int recencyDays = 7)
    {
        Limit = limit;
        RecencyDays = recencyDays;
    }
}

/// <summary>
/// Handler for GetPendingPrototypeEnrichmentQuery
/// </summary>
public class GetPendingPrototypeEnrichmentQueryHandler : IQueryHandler<GetPendingPrototypeEnrichmentQuery, GetPendingPrototypeEnrichmentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPendingPrototypeEnrichmentQueryHandler> _logger;

    public GetPendingPrototypeEnrichmentQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPendingPrototypeEnrichmentQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns up to Limit recent rolling stock records that have a road number and a reporting
    /// mark or road name, but no prototype check or link yet.
    /// </summary>
    public async Task<GetPendingPrototypeEnrichmentResult> HandleAsync(
        GetPendingPrototypeEnrichmentQuery query,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Getting assets pending prototype enrichment - Limit: {Limit}, RecencyDays: {RecencyDays}",
            query.Limit,
            query.RecencyDays);

        // Example: RecencyDays 7, run at noon UTC on day 10, gives a cutoff of noon on day 3. A
        // zero value keeps only records created from now on, so nothing matches.
        var recencyCutoff = DateTime.UtcNow.AddDays(-query.RecencyDays);

        // Find assets that have reporting mark + road number but no prototype match
        var pendingQuery = _context.RollingStocks
            .IgnoreQueryFilters()
            .Where(rs =>
                // Must not have been checked for a prototype match yet (null = not yet checked)
                rs.PrototypeMatchedAt == null &&
                // Must have no prototype already linked
                rs.PrototypeId == null &&
                // Must not be deleted
                rs.DeletedAt == null &&
                // Must have road number
                rs.RoadNumber != null &&
                rs.RoadNumber != string.Empty &&
                // Must have reporting mark OR railroad name
                (
                    (rs.ReportingMark != null && rs.ReportingMark != string.Empty) ||
                    (rs.RoadName != null && rs.RoadName != string.Empty)
                ) &&
                // Must be within recency window
                rs.CreatedAt >= recencyCutoff
            )
            .OrderByDescending(rs => rs.CreatedAt);

        // Get total count before limiting
        var totalCount = await pendingQuery.CountAsync(cancellationToken);

        // Get the limited results
        var pendingAssets = await pendingQuery
            .Take(query.Limit)
            .Select(rs => new PendingPrototypeEnrichmentInfo
            {
                AssetId = rs.Id,
                OrganizationId = rs.OrganizationId,
                ReportingMark = rs.ReportingMark!,
                RailroadName = rs.RoadName!,
                RoadNumber = rs.RoadNumber!,
                CreatedBy = rs.CreatedBy
            })
            .ToListAsync(cancellationToken);

        _logger.LogInformation(
            "Found {Count} assets pending prototype enrichment (total: {TotalCount})",
            pendingAssets.Count,
            totalCount);

        return new GetPendingPrototypeEnrichmentResult
        {
            PendingAssets = pendingAssets,
            TotalCount = totalCount
        };
    }
}

/// <summary>
/// Result for GetPendingPrototypeEnrichmentQuery
/// </summary>
public class GetPendingPrototypeEnrichmentResult
{
    /// <summary>
    /// List of assets pending prototype enrichment (limited to Limit parameter)
    /// </summary>
    public List<PendingPrototypeEnrichmentInfo> PendingAssets { get; set; } = new();

    /// <summary>
    /// Total count of all pending assets (before applying limit)
    /// </summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// DTO for asset pending prototype enrichment
/// </summary>
public class PendingPrototypeEnrichmentInfo
{
    public Guid AssetId { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Reporting mark (e.g., "UP", "BNSF", "UTMX")
    /// </summary>
    public string ReportingMark { get; set; } = null!;

    /// <summary>
    /// Full railroad name (e.g., "Union Pacific", "BNSF Railway")
    /// </summary>
    public string RailroadName { get; set; } = null!;

    /// <summary>
    /// Road number on the equipment
    /// </summary>
    public string RoadNumber { get; set; } = null!;

    /// <summary>
    /// User who created this asset
    /// </summary>
    public string? CreatedBy { get; set; }
}
