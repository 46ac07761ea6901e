/*
 * Carries input for a new location; Type is a plain int, and the parent, code and capacity are
 * optional.
 */
using System;

namespace NorraTia.Application.DTOs.Locations;

public class CreateLocationDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid? ParentLocationId { get; set; }
    public int Type { get; set; }
    public string? Code { get; set; }
    public int? Capacity { get; set; }
}
