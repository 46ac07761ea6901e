/*
 * Holds one exhibit list row as plain properties. Status uses the ExhibitStatus type from the
 * imported entities namespace, and StatusName and DateRangeDisplay are carried alongside it as
 * text.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.Museums;

/// <summary>
/// An exhibit as one row of a museum's exhibit list.
/// </summary>
public class ExhibitListDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ExhibitStatus Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    /// <summary>
    /// Both dates are nullable, so an exhibit may have an open start or end.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? DateRangeDisplay { get; set; }
    public int ItemCount { get; set; }
    public int PhotoCount { get; set; }
    public string? ThumbnailUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
