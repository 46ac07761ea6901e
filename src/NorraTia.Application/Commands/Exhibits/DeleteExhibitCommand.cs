/*
 * Identifies one exhibit to soft-delete within an organization, plus the user whose membership is
 * checked.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

public class DeleteExhibitCommand : ICommand<Common.Result<bool>>
{
    public Guid ExhibitId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
}
