namespace NorraTia.Application.DTOs.Maintenance;

/// <summary>
/// A photo document attached to a restoration project.
/// </summary>
public class RestorationPhotoDto
{
    public Guid Id { get; set; }
    public Guid RestorationProjectId { get; set; }
    public Guid DocumentId { get; set; }
    public string PhotoType { get; set; } = string.Empty;
    public string? Caption { get; set; }
    public int DisplayOrder { get; set; }
    public string? Phase { get; set; }
    public DateTime CreatedAt { get; set; }
}
