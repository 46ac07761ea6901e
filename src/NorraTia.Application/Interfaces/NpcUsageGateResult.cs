/*
 * Outcome of a usage check made before an NPC interaction, built through two factory methods:
 * Allow fills the granted tier, credit figures and remaining daily and monthly counts, while Deny
 * sets only a reason.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of a usage gate check before an NPC interaction.
/// </summary>
public record NpcUsageGateResult
{
    public bool Allowed { get; init; }
    public string? DenialReason { get; init; }
    public NpcModelTier AllowedTier { get; init; }
    public int CreditsRequired { get; init; }
    public int CreditsAvailable { get; init; }
    public int DailyInteractionsRemaining { get; init; }
    public int MonthlyInteractionsRemaining { get; init; }

    public static NpcUsageGateResult Allow(NpcModelTier tier, int creditsRequired,
        int creditsAvailable, int dailyRemaining, int monthlyRemaining) =>
        new()
        {
            Allowed = true,
            AllowedTier = tier,
            CreditsRequired = creditsRequired,
            CreditsAvailable = creditsAvailable,
            DailyInteractionsRemaining = dailyRemaining,
            MonthlyInteractionsRemaining = monthlyRemaining
        };

    /// <summary>
    /// Every other property keeps its default, so on a denial the tier is the enum's zero value and
    /// all counts are zero.
    /// </summary>
    public static NpcUsageGateResult Deny(string reason) =>
        new() { Allowed = false, DenialReason = reason };
}
