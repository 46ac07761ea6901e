/*
 * Carries edits to a location; IsActive defaults to true, so an update that leaves it unset does
 * not deactivate the location.
 */
using System;

namespace NorraTia.Application.DTOs.Locations;

public class UpdateLocationDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int Type { get; set; }
    public string? Code { get; set; }
    public Guid? ParentLocationId { get; set; }
    public bool IsActive { get; set; } = true;
    public int DisplayOrder { get; set; }
    public int? Capacity { get; set; }
}
