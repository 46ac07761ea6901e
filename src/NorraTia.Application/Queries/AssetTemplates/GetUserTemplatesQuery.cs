/*
 * Request for one user's asset templates in an organization, with shared templates included unless
 * IncludeShared is turned off.
 */
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.AssetTemplates;

public class GetUserTemplatesQuery : IQuery<List<AssetTemplateDto>>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public bool IncludeShared { get; set; } = true;
}
