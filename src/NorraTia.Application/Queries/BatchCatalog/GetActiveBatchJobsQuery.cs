/*
 * Describes a request for a tenant's batch catalog jobs, with optional mode and status filters, a
 * look-back window in hours for finished jobs, a result cap of 20 by default and an item-count
 * flag.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.BatchCatalog;

public class GetActiveBatchJobsQuery : IQuery<Result<List<BatchCatalogJobDto>>>
{
    public Domain.Enums.CatalogMode? Mode { get; set; }
    public List<Domain.Enums.BatchCatalogStatus>? Statuses { get; set; }
    public int IncludeCompletedWithinHours { get; set; }
    public int MaxResults { get; set; } = 20;
    public bool IncludeItemCounts { get; set; } = true;
    
    /// <summary>
    /// Preset for pending, queued and processing jobs, with a zero look-back window so the handler
    /// adds no recent jobs.
    /// </summary>
    public static GetActiveBatchJobsQuery ActiveOnly() => new()
    {
        Statuses = new List<Domain.Enums.BatchCatalogStatus>
        {
            Domain.Enums.BatchCatalogStatus.Pending,
            Domain.Enums.BatchCatalogStatus.Queued,
            Domain.Enums.BatchCatalogStatus.Processing
        },
        IncludeCompletedWithinHours = 0
    };
    
    /// <summary>
    /// Leaves Statuses null and sets only the look-back window, 24 hours unless given.
    /// </summary>
    public static GetActiveBatchJobsQuery WithRecentCompleted(int hours = 24) => new()
    {
        IncludeCompletedWithinHours = hours
    };
}
