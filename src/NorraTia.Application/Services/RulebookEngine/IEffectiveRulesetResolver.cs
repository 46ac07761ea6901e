namespace NorraTia.Application.Services.RulebookEngine;

/// <summary>
/// Where an effective rule came from.
/// </summary>
public enum EffectiveRuleOrigin
{
    /// <summary>
    /// The numbers start at 1, so a default of 0 never stands for a real origin.
    /// </summary>
    System = 1,
    LayoutOverride = 2,
    LayoutLocal = 3,
}

/// <summary>
/// Caches resolved rulesets per layout and date.
/// </summary>
public interface IEffectiveRulesetCache
{
    bool TryGet(Guid layoutId, DateOnly asOf, out IReadOnlyList<EffectiveRule> cached);
    void Set(Guid layoutId, DateOnly asOf, IReadOnlyList<EffectiveRule> ruleset);
    /// <summary>
    /// Drops every cached date for the layout.
    /// </summary>
    void InvalidateLayout(Guid layoutId);
    /// <summary>
    /// A system rulebook can back many layouts, so changing it must invalidate all of their cached
    /// entries.
    /// </summary>
    void InvalidateSystemRulebook(Guid systemRulebookId);
    void Clear();
}

/// <summary>
/// Resolves the effective ruleset of a layout as of a date.
/// </summary>
public interface IEffectiveRulesetResolver
{
    /// <summary>
    /// Goes through the cache, keyed by layout and date.
    /// </summary>
    Task<IReadOnlyList<EffectiveRule>> ResolveAsync(Guid layoutId, DateOnly asOf, CancellationToken ct);
    /// <summary>
    /// Skips the cache.
    /// </summary>
    Task<IReadOnlyList<EffectiveRule>> ResolveFreshAsync(Guid layoutId, DateOnly asOf, CancellationToken ct);
}
