using NorraTia.Domain.Enums;

namespace NorraTia.App.Services;

/// <summary>Coarse engine health; <see cref="Unknown"/> when no signal exists yet.</summary>
public enum EngineHealth
{
    /// <summary>
    /// This is listed first so it is value 0, and default(EngineHealth) reads as Unknown.
    /// </summary>
    Unknown,
    Online,
    NoHardware,
    Degraded,
    Offline,
}

/// <summary>
/// The narrow status model the tray and header consume.
/// </summary>
public sealed record TrayStatus(
    RuntimeTier Tier,
    EngineHealth Engine,
    string? OfflineBriefcaseLabel = null)
{
    public const string AppName = "RailCommand";

    public static readonly TrayStatus Unknown = new(
        RuntimeTier.Unknown, EngineHealth.Unknown);

    /// <summary>
    /// Only Online counts here; NoHardware and Degraded both read as not online.
    /// </summary>
    public bool IsEngineOnline => Engine == EngineHealth.Online;

    /// <summary>Tooltip text: "RailCommand — &lt;tier&gt; · Engine &lt;health&gt;".</summary>
    public string ToTooltip() => $"{AppName} — {TierText} · Engine {EngineText}";

    /// <summary>Header bar status line — the tooltip reused.</summary>
    public string ToHeader() => ToTooltip();

    /// <summary>
    /// The briefcase label appears only for StandaloneOffline. For example, label "Depot" gives
    /// "RailCommand — Offline · Depot · Engine offline" in the tooltip.
    /// </summary>
    public string TierText => Tier switch
    {
        RuntimeTier.DesktopStandalone => "Desktop (local engine)",
        RuntimeTier.StandaloneOffline => OfflineBriefcaseLabel is { Length: > 0 } label
            ? $"Offline · {label}"
            : "Offline (briefcase)",
        RuntimeTier.Cloud => "Cloud",
        _ => "Unknown tier",
    };

    /// <summary>
    /// Unknown and any value not listed fall through to "unknown".
    /// </summary>
    public string EngineText => Engine switch
    {
        EngineHealth.Online => "online",
        EngineHealth.NoHardware => "no hardware",
        EngineHealth.Degraded => "degraded",
        EngineHealth.Offline => "offline",
        _ => "unknown",
    };

    /// <summary>Maps a host health view to engine health; a missing view reads as offline.</summary>
    public static EngineHealth FromHealth(HostHealthView? health) =>
        health is null ? EngineHealth.Offline
        : health.IsDegraded ? EngineHealth.Degraded
        : health.LinkState switch
        {
            HardwareLinkState.Online => EngineHealth.Online,
            HardwareLinkState.NoHardware => EngineHealth.NoHardware,
            _ => EngineHealth.Offline,
        };
}
