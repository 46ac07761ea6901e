using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Vision;

/// <summary>
/// Query to get pending photos that need analysis
/// </summary>
public class GetPendingPhotosQuery : IQuery<GetPendingPhotosResult>
{
    /// <summary>
    /// Filter by organization (null = all organizations for system background service)
    /// </summary>
    public Guid? OrganizationId { get; set; }

    /// <summary>
    /// Maximum number of photos to return per batch
    /// </summary>
    public int Limit { get; set; } = 10;

    /// <summary>
    /// Whether to include temp inventory photos (Layup/Storage) in the results.
    /// Temp inventory photos are hidden by default to avoid polluting operational analysis.
    /// </summary>
    public bool IncludeTempInventory { get; set; } = false;

    public GetPendingPhotosQuery()
    {
    }
    
    /// <summary>
    /// Lets a caller set organization, batch size and temp-inventory opt-in in one call; the
    /// defaults match the property initializers.
    /// </summary>
    public GetPendingPhotosQuery(Guid? organizationId, int limit = 10, bool includeTempInventory = false)
    {
        OrganizationId = organizationId;
        Limit = limit;
        IncludeTempInventory = includeTempInventory;
    }
}

/// <summary>
/// Result containing list of pending photos
/// </summary>
public class GetPendingPhotosResult
{
    public List<PendingPhotoInfo> PendingPhotos { get; set; } = new();
    public int TotalCount { get; set; }
}

/// <summary>
/// Information about a pending photo
/// </summary>
public class PendingPhotoInfo
{
    public Guid PhotoId { get; set; }
    public Guid OrganizationId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? FileName { get; set; }
}

/// <summary>
/// Handler for GetPendingPhotosQuery
/// Returns photos with no AI analysis results
/// </summary>
public class GetPendingPhotosQueryHandler : IQueryHandler<GetPendingPhotosQuery, GetPendingPhotosResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPendingPhotosQueryHandler> _logger;

    public GetPendingPhotosQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPendingPhotosQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetPendingPhotosResult> HandleAsync(GetPendingPhotosQuery query, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Getting pending photos - OrganizationId: {OrgId}, Limit: {Limit}", 
            query.OrganizationId?.ToString() ?? "All", 
            query.Limit);

        // A photo leaves this queue only once AnalysisResults is set, so a photo whose analysis
        // never stores a result comes back in every batch.
        var pendingQuery = _context.Photos
            .Where(p => p.AnalysisResults == null); // No analysis results yet
        
        // Filter by organization if specified
        if (query.OrganizationId.HasValue)
        {
            pendingQuery = pendingQuery.Where(p => p.OrganizationId == query.OrganizationId.Value);
        }
        
        // Filter to only include relevant photos for vision analysis
        // This excludes temporary setup photos (Unknown source) and historical bulk imports
        // 
        // TempInventory (Layup/Storage) photos are only included when explicitly requested
        pendingQuery = pendingQuery.Where(p => 
            p.UploadSource == PhotoUploadSource.Mobile ||           // Mobile app capture
            p.UploadSource == PhotoUploadSource.BulkImport ||       // Web UI bulk imports
            p.UploadSource == PhotoUploadSource.PaperLens ||        // PaperLens inventory scans
            (p.UploadSource == PhotoUploadSource.TempInventory && query.IncludeTempInventory)); // Layup/Storage bulk photo upload

        // Oldest first, so photos are analysed in upload order and old ones do not wait behind new
        // ones.
        pendingQuery = pendingQuery.OrderBy(p => p.CreatedAt);

        // The count runs before Take, so TotalCount is the whole backlog. For example, 37 pending
        // with Limit 10 returns 10 photos and a total of 37.
        var totalCount = await pendingQuery.CountAsync(cancellationToken);

        var pendingPhotos = await pendingQuery
            .Take(query.Limit)
            .Select(p => new PendingPhotoInfo
            {
                PhotoId = p.Id,
                OrganizationId = p.OrganizationId,
                CreatedAt = p.CreatedAt,
                FileName = p.FileName
            })
            .ToListAsync(cancellationToken);

        _logger.LogInformation("Found {Count} pending photos (total: {TotalCount})", 
            pendingPhotos.Count, totalCount);

        return new GetPendingPhotosResult
        {
            PendingPhotos = pendingPhotos,
            TotalCount = totalCount
        };
    }
}
