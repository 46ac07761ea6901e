using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Museums;

/// <summary>
/// An archive record as one row of an organisation's archive list, with its photo and document
/// counts.
/// </summary>
public class ArchiveListDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? CatalogNumber { get; set; }
    public ArchiveType ArchiveType { get; set; }
    public string ArchiveTypeName { get; set; } = string.Empty;
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string? DateRangeDisplay { get; set; }
    public string? Railroad { get; set; }
    public bool IsDigitized { get; set; }
    public string? ThumbnailUrl { get; set; }
    public bool IsPubliclyVisible { get; set; }
    public int PhotoCount { get; set; }
    public int DocumentCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
