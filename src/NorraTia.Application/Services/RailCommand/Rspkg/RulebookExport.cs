/*
 * Immutable positional records carrying exported rule data: a manifest of schema version and
 * counts, a session, layout-to-rulebook bindings and the rulebooks themselves. They hold values
 * only, with no behavior or validation.
 */
namespace NorraTia.Application.Services.RailCommand.Rspkg;

public sealed record ManifestExport(
    int SchemaVersion,
    DateTime GeneratedAt,
    int RuleEngineMinVersion,
    int RulebookCount,
    int RuleCount,
    int BindingCount,
    int OverrideCount,
    bool HasOrgSystemSession);

public sealed record SessionExport(
    Guid Id,
    Guid OrganizationId,
    string SessionType,
    string Name,
    DateTime StartedAt);

/// <summary>
/// Both effective dates are nullable, so a binding may leave either end of its range unset.
/// </summary>
public sealed record BindingExport(
    Guid Id,
    Guid LayoutId,
    Guid SystemRulebookId,
    int Order,
    DateOnly? EffectiveFrom,
    DateOnly? EffectiveTo,
    string? Reason);

/// <summary>
/// Unlike a binding, a rulebook must have EffectiveFrom; only EffectiveTo may be null.
/// </summary>
public sealed record RulebookExport(
    Guid Id,
    Guid OrganizationId,
    string Name,
    string Edition,
    string Citation,
    string Era,
    string Jurisdiction,
    string AspectParadigm,
    DateOnly EffectiveFrom,
    DateOnly? EffectiveTo,
    string Status);
