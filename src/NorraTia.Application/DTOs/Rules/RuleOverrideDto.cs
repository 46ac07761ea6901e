/*
 * Describes one organization's override of a system rule as an immutable record: the rule it
 * targets, the session it belongs to, optional layout-to-element scope, an expression or disabled
 * flag, and an optional date range.
 */
namespace NorraTia.Application.DTOs.Rules;

public sealed record RuleOverrideDto
{
    public Guid Id { get; init; }
    public Guid OrganizationId { get; init; }
    public Guid SystemRuleId { get; init; }
    public string RuleName { get; init; } = string.Empty;
    public string RuleNumber { get; init; } = string.Empty;
    public string ActionType { get; init; } = string.Empty;
    public Guid SessionId { get; init; }
    public string SessionType { get; init; } = string.Empty;
    /// <summary>
    /// Each scope level has separate nullable Id and name members, so an Id may be present while
    /// its display name is null.
    /// </summary>
    public Guid? LayoutId { get; init; }
    public string? LayoutName { get; init; }
    public Guid? DivisionId { get; init; }
    public string? DivisionName { get; init; }
    public Guid? SubdivisionId { get; init; }
    public string? SubdivisionName { get; init; }
    public Guid? DistrictId { get; init; }
    public string? DistrictName { get; init; }
    public Guid? CellId { get; init; }
    public Guid? ElementInstanceId { get; init; }
    public string? ElementClass { get; init; }
    public string OverrideExpression { get; init; } = string.Empty;
    public bool IsDisabled { get; init; }
    public DateOnly? EffectiveFrom { get; init; }
    public DateOnly? EffectiveTo { get; init; }
    public string? Description { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
    /// <summary>
    /// Stays "System-wide" unless an initializer sets it. Nothing in this record derives it from
    /// the scope Ids.
    /// </summary>
    public string ScopeSummary { get; init; } = "System-wide";
}
