/*
 * Maps a free-text role name to an OfflineTier by a case-insensitive substring search over an
 * ordered rule table, then derives the operate and view permissions from that tier.
 */
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Unified offline scope policy (spec p.74). Tiers: Full (lead/engineer/dispatcher/tower — operate
/// locally from the synced briefcase), Limited (conductor/crew/yardmaster), ReviewOnly (executive — review
/// only). Unknown roles default to None.
/// </summary>
internal sealed class OfflineScopePolicy : IOfflineScopePolicy
{
    /// <summary>
    /// Order matters because the first term found anywhere in the role wins: "Lead Conductor" hits
    /// "conductor" before "lead" and gets Limited, and "Crew Lead" likewise gets Limited through
    /// "crew".
    /// </summary>
    private static readonly (string Term, OfflineTier Tier)[] Rules =
    {
        ("dispatcher", OfflineTier.Full),
        ("tower", OfflineTier.Full),
        ("engineer", OfflineTier.Full),
        ("hump", OfflineTier.Full),
        ("conductor", OfflineTier.Limited),
        ("crew", OfflineTier.Limited),
        ("yardmaster", OfflineTier.Limited),
        ("station", OfflineTier.Limited),
        ("brakeman", OfflineTier.Limited),
        ("maintenance", OfflineTier.Limited),
        ("mechanic", OfflineTier.Limited),
        ("ceo", OfflineTier.ReviewOnly),
        ("cfo", OfflineTier.ReviewOnly),
        ("coo", OfflineTier.ReviewOnly),
        ("executive", OfflineTier.ReviewOnly),
        ("president", OfflineTier.ReviewOnly),
        ("officer", OfflineTier.ReviewOnly),
        ("strategic", OfflineTier.ReviewOnly),
        ("lead", OfflineTier.Full),
    };

    public OfflineTier GetTier(string? role)
    {
        // Null, empty or whitespace roles return None without scanning; a role that matches no
        // term also ends at None.
        if (string.IsNullOrWhiteSpace(role)) return OfflineTier.None;
        foreach (var (term, tier) in Rules)
            if (role.Contains(term, StringComparison.OrdinalIgnoreCase))
                return tier;
        return OfflineTier.None;
    }

    /// <summary>
    /// ReviewOnly is left out here but still passes CanViewOffline, so executive roles can view
    /// offline but not operate.
    /// </summary>
    public bool CanOperateOffline(string? role) => GetTier(role) is OfflineTier.Full or OfflineTier.Limited;

    public bool CanViewOffline(string? role) => GetTier(role) != OfflineTier.None;
}
