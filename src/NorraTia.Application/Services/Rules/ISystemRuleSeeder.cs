namespace NorraTia.Application.Services.Rules;

/// <summary>
/// Seeds system rules into a system rulebook from JSON.
/// </summary>
public interface ISystemRuleSeeder
{
    /// <summary>
    /// Reads the file and then seeds its rules into the system rulebook.
    /// </summary>
    Task<SystemRuleSeederBatchResult> SeedFromJsonFileAsync(string jsonFilePath, Guid systemRulebookId, CancellationToken ct);
    Task<SystemRuleSeederBatchResult> SeedFromJsonStringAsync(string json, Guid systemRulebookId, CancellationToken ct);
}

/// <summary>
/// Outcome of a single rule's seeding attempt.
/// </summary>
public enum SystemRuleSeederOutcome
{
    /// <summary>
    /// Each rule gets its own outcome, so one batch can mix created, failed and skipped rules.
    /// </summary>
    Created = 1,
    Updated = 2,
    ValidationFailed = 3,
    HardFailed = 4,
    /// <summary>
    /// Duplicate rules are skipped instead of failing.
    /// </summary>
    SkippedDuplicate = 5,
}
