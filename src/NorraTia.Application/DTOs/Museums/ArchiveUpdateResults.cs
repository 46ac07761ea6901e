/*
 * Results of updating an exhibit or archive item: the item's ID and its update time.
 */
namespace NorraTia.Application.DTOs.Museums;

public class UpdateExhibitResult
{
    public Guid ExhibitId { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class UpdateArchiveResult
{
    public Guid ArchiveId { get; set; }
    public DateTime UpdatedAt { get; set; }
}
