/*
 * Request for metadata about one ruleset, identified by its id together with the owning
 * organization's id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Rules;

public sealed record GetRulesetMetadataQuery : IQuery<RulesetMetadataDto>
{
    public System.Guid RulesetId { get; init; }

    public System.Guid OrganizationId { get; init; }
}
