/*
 * Carries the organization ID used to request that organization's settings.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Organizations;

namespace NorraTia.Application.Queries.Organizations;

public class GetOrganizationSettingsQuery : IQuery<Result<OrganizationSettingsDto>>
{
    public Guid OrganizationId { get; set; }
}
