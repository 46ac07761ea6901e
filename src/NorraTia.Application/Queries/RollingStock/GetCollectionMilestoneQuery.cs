/*
 * Defines the request and result shapes for a collection milestone query. The query carries only
 * MilestoneCount, which is set after the parameterless constructor. The result bundles item and
 * photo counts, manufacturer totals, the top manufacturer, estimated value and a list of photo
 * references.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class GetCollectionMilestoneQuery : IQuery<CollectionMilestoneResult>
{
    public int MilestoneCount { get; set; }

    public GetCollectionMilestoneQuery()
    {
    }
}

public class CollectionMilestoneResult
{
    public int TotalItems { get; set; }
    public int MilestoneReached { get; set; }
    public List<MilestonePhotoDto> TopPhotos { get; set; } = new();
    public string UserDisplayName { get; set; } = string.Empty;
    
    public int TotalPhotos { get; set; }
    public int TotalManufacturers { get; set; }
    public string? TopManufacturer { get; set; }
    public decimal TotalEstimatedValue { get; set; }
}

public class MilestonePhotoDto
{
    public Guid PhotoId { get; set; }
    public string? ItemName { get; set; }
}
