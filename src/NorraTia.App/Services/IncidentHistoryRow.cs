using System;

namespace NorraTia.App.Services;

/// <summary>
/// A missing ResolutionMinutes shows a dash, not zero minutes.
/// </summary>
public sealed record IncidentHistoryRow(
    Guid IncidentId, string Category, string Status, string Severity,
    string Title, DateTime OpenedAt, DateTime? ResolvedAt, double? ResolutionMinutes)
{
    /// <summary>
    /// The arrow and resolved date appear only when ResolvedAt has a value.
    /// </summary>
    public string MetaLine =>
        $"{Category} · {Status} · {OpenedAt:MMM d}{(ResolvedAt is { } r ? $" → {r:MMM d}" : string.Empty)}";

    /// <summary>How long it took to resolve, for the Resolved / Closed history rows.</summary>
    public string ResolutionLabel => ResolutionMinutes is { } m
        ? (m < 60 ? $"{m:0} m" : $"{m / 60.0:0.#} h")
        : "—";
}
