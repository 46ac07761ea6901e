/*
 * Carries the input for changing an existing exhibit: which exhibit and organization, the user
 * whose membership is checked, and the full set of fields, items, notes and thumbnail.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

public class UpdateExhibitCommand : ICommand<Common.Result<DTOs.Museums.UpdateExhibitResult>>
{
    public Guid ExhibitId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ExhibitStatus Status { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// Defaults to an empty list when no item ids are supplied.
    /// </summary>
    public List<Guid> ItemIds { get; set; } = new();
    public string? CuratorNotes { get; set; }
    public string? PublicNotes { get; set; }
    public Guid? ThumbnailPhotoId { get; set; }
}
