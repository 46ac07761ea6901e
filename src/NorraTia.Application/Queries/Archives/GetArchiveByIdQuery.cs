using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Archives;

/// <summary>
/// One archive record of an organisation, read by a member of that organisation.
/// </summary>
public class GetArchiveByIdQuery : IQuery<Result<ArchiveDto>>
{
    public Guid ArchiveId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
}
