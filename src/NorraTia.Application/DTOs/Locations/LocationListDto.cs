/*
 * Describes a location for list views, with its full path, item counts and optional capacity.
 */
using System;

namespace NorraTia.Application.DTOs.Locations;

public class LocationListDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public int Type { get; set; }
    public string LocationType { get; set; } = string.Empty;
    public Guid? ParentLocationId { get; set; }
    public string FullPath { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int ItemCount { get; set; }
    public int StoredItemCount { get; set; }
    public int? Capacity { get; set; }
    /// <summary>
    /// True once ItemCount reaches 90% of Capacity: a capacity of 50 gives 45.0, so 45 items counts
    /// as near. With no capacity it is false.
    /// </summary>
    public bool IsNearCapacity => Capacity.HasValue && ItemCount >= (Capacity.Value * 0.9);
    public DateTime CreatedAt { get; set; }
}
