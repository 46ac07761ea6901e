/*
 * Carries the input for creating an exhibit: the target organization, the user whose membership is
 * checked, the exhibit's fields, and optional items, notes and thumbnail.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

public class CreateExhibitCommand : ICommand<Common.Result<DTOs.Museums.CreateExhibitResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ExhibitStatus Status { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// Defaults to an empty list, which creates the exhibit with no items added.
    /// </summary>
    public List<Guid> ItemIds { get; set; } = new();
    public string? CuratorNotes { get; set; }
    public string? PublicNotes { get; set; }
    public Guid? ThumbnailPhotoId { get; set; }
}
