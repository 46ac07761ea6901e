namespace NorraTia.Application.DTOs.Museums;

/// <summary>
/// Returns the new exhibit's identity, name and creation time.
/// </summary>
public class CreateExhibitResult
{
    public Guid ExhibitId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Returns the new archive item's identity, name and creation time.
/// </summary>
public class CreateArchiveResult
{
    public Guid ArchiveId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
