using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Archives;

/// <summary>
/// Command to soft-delete an archive record
/// </summary>
public class DeleteArchiveCommand : ICommand<Result<bool>>
{
    /// <summary>
    /// OrganizationId is checked both for the caller's membership and for the archive's owner, so
    /// an archive of another organization counts as not found.
    /// </summary>
    public Guid ArchiveId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
}
