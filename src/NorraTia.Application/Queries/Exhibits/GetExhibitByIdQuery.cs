using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Application.DTOs.Museums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Exhibits;

/// <summary>
/// Query to get an exhibit by ID
/// </summary>
public class GetExhibitByIdQuery : IQuery<Result<ExhibitDto>>
{
    public Guid ExhibitId { get; set; }
    /// <summary>
    /// Carries the organization and the requesting user alongside the exhibit ID, so a handler can
    /// scope the lookup to both.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
}
