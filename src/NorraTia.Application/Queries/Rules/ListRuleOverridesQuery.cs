/*
 * Immutable request object for a query whose result type is a list of rule override DTOs.
 */
using NorraTia.Application.DTOs.Rules;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Rules;

public sealed class ListRuleOverridesQuery : IQuery<List<RuleOverrideDto>>
{
    public Guid OrganizationId { get; init; }
    public bool IncludeLiveSessions { get; init; }
    /// <summary>
    /// Both optional ids stay null unless the caller sets them at construction.
    /// </summary>
    public Guid? SystemRuleId { get; init; }
    public Guid? LayoutId { get; init; }
}
