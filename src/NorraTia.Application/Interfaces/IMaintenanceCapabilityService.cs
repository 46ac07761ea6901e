/*
 * Declares the contract for a maintenance check on a layout, optionally limited to one locomotive.
 * It also declares the result records returned: a list of per-locomotive issue items with check
 * and issue counts, a narrative and the credits charged.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Autonomous robotic capability managing locomotive repair and fueling.
/// </summary>
public interface IMaintenanceCapabilityService
{
    Task<MaintenanceCheckResult> PerformCheckupsAsync(Guid layoutId, Guid? locomotiveId = null, int credits = 10, CancellationToken ct = default);
}

public record MaintenanceCheckResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public int LocomotivesChecked { get; init; }
    public int IssuesFound { get; init; }
    public List<MaintenanceItem> Items { get; init; } = new();
    public string? NarrativeSummary { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Failure shortcut that sets only Success and ErrorMessage, so counts and CreditsCharged stay
    /// zero and Items is an empty list.
    /// </summary>
    public static MaintenanceCheckResult Error(string message) => new() { Success = false, ErrorMessage = message };
}

public record MaintenanceItem
{
    public string LocomotiveId { get; init; } = string.Empty;
    public string Issue { get; init; } = string.Empty;
    public string Priority { get; init; } = string.Empty;
    public string RecommendedAction { get; init; } = string.Empty;
}
