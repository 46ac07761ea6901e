/*
 * Flat records describing exported rows: a causal rule override with its scope and optional
 * overrides, and an accumulator value keyed by name and scope, with optional owner ids and
 * history.
 */
using System;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

public record CausalRuleOverrideExport(
    Guid Id,
    Guid TenantId,
    Guid BaseCausalRuleId,
    string ScopeKindCode,
    Guid? ScopeRefId,
    string? BehaviorTreeJsonOverride,
    decimal? ProbabilityOverride,
    bool DisabledFlag,
    string? Note
);

public record AccumulatorStateExport(
    Guid Id,
    Guid? OrganizationId,
    string Key,
    string Scope,
    Guid? EntityId,
    string? EntityType,
    Guid? LayoutId,
    Guid? CarrierId,
    decimal Value,
    DateTime LastUpdatedSimTime,
    string? HistoryJson
);
