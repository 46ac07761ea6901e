namespace NorraTia.Application.Services.RulebookEngine.Migration;

/// <summary>
/// Migrates layout rulesets into the rulebook engine.
/// </summary>
public interface ILayoutRulesetMigrationService
{
    Task<MigrationResult> MigrateOneAsync(Guid layoutRulesetId, CancellationToken ct);
    /// <summary>
    /// Migrates every layout ruleset; a failure is recorded in the outcomes.
    /// </summary>
    Task<MigrationBatchResult> MigrateAllAsync(CancellationToken ct);
}

public enum MigrationOutcome
{
    /// <summary>
    /// Numbering starts at 1, so an unset value of 0 is not a valid outcome.
    /// </summary>
    Migrated = 1,
    Skipped = 2,
    Failed = 3,
}
