/*
 * Represents a storage location as a recursive tree node, since ChildLocations holds further
 * LocationDto instances and one object can carry a whole subtree. Metadata maps string keys to
 * values of any type, including null.
 */
namespace NorraTia.Application.DTOs.Locations;

/// <summary>
/// A storage location with its place in the location tree and how many items it holds.
/// </summary>
public class LocationDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid? ParentLocationId { get; set; }
    public int Type { get; set; }
    public string? Code { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; }
    public int? Capacity { get; set; }
    public Dictionary<string, object?> Metadata { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int StoredItemCount { get; set; }
    public string? ParentLocationName { get; set; }
    public string LocationType { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public string FullPath { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a leaf location has zero children rather than null; only the
    /// data put in limits how deep the nesting goes.
    /// </summary>
    public List<LocationDto> ChildLocations { get; set; } = new();
}
