using Microsoft.Extensions.Logging;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Rules.Resolution;

/// <summary>
/// Input shape for the override resolver — captures "what scope is this engine call running in?".
/// Callers that originate in HTTP context (Validate endpoint) populate OrganizationId + FacilityId
/// + DepartmentId from JWT claims. Background jobs (cactus ingestion, GTFS replay) populate
/// ScopeChain directly from the asset's typed FKs. Tests construct context directly.
/// </summary>
public sealed class RuleResolutionContext
{
    /// <summary>
    /// OrganizationId is not nullable and is always part of the chain as the Tenant scope.
    /// </summary>
    public Guid OrganizationId { get; init; }
    public Guid? FacilityId { get; init; }
    public Guid? DepartmentId { get; init; }
    public Guid? ProductionLineId { get; init; }
    public Guid? StationId { get; init; }
    public Guid? AssetId { get; init; }

    /// <summary>
    /// Walk the parent chain returning (ScopeType, ScopeKey) tuples ordered leaf-most first.
    /// Always includes Tenant scope. Includes parent scopes only when their Guid is set.
    /// </summary>
    public IEnumerable<(RuleScopeType Scope, Guid Key)> ChainLeafFirst()
    {
        // The order of checks is the order of resolution: asset, station, production line,
        // department, facility, tenant. For example, with only FacilityId set the chain is
        // (Facility, id) and then (Tenant, OrganizationId).
        if (AssetId.HasValue) yield return (RuleScopeType.Asset, AssetId.Value);
        if (StationId.HasValue) yield return (RuleScopeType.Station, StationId.Value);
        if (ProductionLineId.HasValue) yield return (RuleScopeType.ProductionLine, ProductionLineId.Value);
        if (DepartmentId.HasValue) yield return (RuleScopeType.Department, DepartmentId.Value);
        if (FacilityId.HasValue) yield return (RuleScopeType.Facility, FacilityId.Value);
        // Tenant is always last, so even an empty context yields one entry.
        yield return (RuleScopeType.Tenant, OrganizationId);
    }
}

/// <summary>
/// Resolves the effective outcome of a rule across the scope override chain.
/// </summary>
public interface IRuleOverrideResolver
{
    /// <summary>
    /// Resolve the effective outcome for a rule under a scope context and evaluation context.
    /// Returns RuleResolverResult with the Outcome reflecting which composition step applied.
    /// </summary>
    Task<RuleResolverResult> ResolveAsync(
        SystemRule rule,
        RuleResolutionContext scopeContext,
        RuleEvaluationContext evaluationContext,
        CancellationToken ct = default);
}

/// <summary>
/// NoMatch is 0 and so the default outcome.
/// </summary>
public enum RuleResolverOutcome
{
    /// <summary>Rule did not match (no ThenResult). Engine continues; no override applied.</summary>
    NoMatch,

    /// <summary>OverrideType == Disable somewhere in chain; rule did not fire.</summary>
    Suppressed,

    /// <summary>At least one Override provided a weight or severity replacement.</summary>
    Composed
}
