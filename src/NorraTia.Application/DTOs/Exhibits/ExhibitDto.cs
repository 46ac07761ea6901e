/*
 * Carries one exhibit in two groups of fields. The first group holds stored values such as status,
 * dates, item ids and notes. The second holds display values such as StatusName, DateRangeDisplay,
 * ItemCount, ThumbnailUrl and PhotoCount, which other code fills in.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.Exhibits;

/// <summary>
/// A museum exhibit: the items it shows, its dates and its publication status.
/// </summary>
public class ExhibitDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid MuseumId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ExhibitStatus Status { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public List<Guid> ItemIds { get; set; } = new();
    public string? CuratorNotes { get; set; }
    public string? PublicNotes { get; set; }
    /// <summary>
    /// ThumbnailPhotoId and ThumbnailUrl are separate fields, so either can be set without the
    /// other.
    /// </summary>
    public Guid? ThumbnailPhotoId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public string? DateRangeDisplay { get; set; }
    /// <summary>
    /// ItemCount is held apart from ItemIds, and nothing here keeps it equal to ItemIds.Count.
    /// </summary>
    public int ItemCount { get; set; }
    public string? ThumbnailUrl { get; set; }
    public int PhotoCount { get; set; }
}
