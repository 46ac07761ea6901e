using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;

namespace NorraTia.Application.Queries.BatchCatalog;

/// <summary>
/// Query to get a single batch catalog job by ID
/// </summary>
public class GetBatchCatalogJobQuery : IQuery<Result<BatchCatalogJobDto>>
{
    /// <summary>
    /// The job ID or PublicId
    /// </summary>
    public string JobId { get; set; } = string.Empty;
    
    /// <summary>
    /// Include items in the response
    /// </summary>
    public bool IncludeItems { get; set; } = true;
    
    /// <summary>
    /// Include photo URLs in item results
    /// </summary>
    public bool IncludePhotoUrls { get; set; }

    /// <summary>
    /// The parameterless constructor lets model binding fill in the properties.
    /// </summary>
    public GetBatchCatalogJobQuery() { }

    /// <summary>
    /// JobId holds a text id that may be either the internal Guid or the PublicId.
    /// </summary>
    public GetBatchCatalogJobQuery(string jobId, bool includeItems = true)
    {
        JobId = jobId;
        IncludeItems = includeItems;
    }

    /// <summary>
    /// A Guid is stored in its default string form so it can share the same text field with a
    /// PublicId.
    /// </summary>
    public GetBatchCatalogJobQuery(Guid jobId, bool includeItems = true)
    {
        JobId = jobId.ToString();
        IncludeItems = includeItems;
    }

    /// <summary>
    /// MaxItems and Skip page the job's items; a null MaxItems sets no page size.
    /// </summary>
    public int? MaxItems { get; set; }
    public int Skip { get; set; }
}
