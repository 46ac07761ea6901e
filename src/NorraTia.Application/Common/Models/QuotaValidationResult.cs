namespace NorraTia.Application.Common.Models;

/// <summary>
/// Whether a plan quota allows an action, with the usage it was checked against and, when denied,
/// the reason and the tier to upgrade to.
/// </summary>
public class QuotaValidationResult
{
    public bool IsAllowed { get; private init; }
    public string QuotaName { get; private init; } = string.Empty;
    public string? DenialReason { get; private init; }
    public int CurrentUsage { get; private init; }
    public int Limit { get; private init; }
    public string? SuggestedUpgradeTier { get; private init; }

    public static QuotaValidationResult Allowed(string quotaName, int currentUsage, int limit) =>
        new() { IsAllowed = true, QuotaName = quotaName, CurrentUsage = currentUsage, Limit = limit };

    public static QuotaValidationResult Denied(string quotaName, string reason, int currentUsage, int limit, string? suggestedUpgradeTier) =>
        new()
        {
            IsAllowed = false,
            QuotaName = quotaName,
            DenialReason = reason,
            CurrentUsage = currentUsage,
            Limit = limit,
            SuggestedUpgradeTier = suggestedUpgradeTier
        };

    public static QuotaValidationResult FeatureNotAvailable(string featureName, string suggestedUpgradeTier) =>
        Denied(featureName, $"{featureName} is not available on your current plan.", 0, 0, suggestedUpgradeTier);
}
