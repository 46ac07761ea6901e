/*
 * Immutable records for a search for surviving equipment of one type under a reporting mark: a
 * success flag, an error message, per-item survivor entries, citations, source count and elapsed
 * time.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Services.PrototypeResearch;

public record GrokSurvivorsResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ReportingMark { get; init; }
    public string? EquipmentType { get; init; }
    /// <summary>
    /// Set separately from Survivors, so it need not equal Survivors.Count.
    /// </summary>
    public int TotalFound { get; init; }
    public List<GrokSurvivorRecord> Survivors { get; init; } = new();
    public List<string> Citations { get; init; } = new();
    public int SourcesUsed { get; init; }
    public TimeSpan ResearchDuration { get; init; }
}

/// <summary>
/// Every detail is nullable so unknown values stay null.
/// </summary>
public record GrokSurvivorRecord
{
    public string? ReportingMarksAndNumber { get; init; }
    public int? BuiltYear { get; init; }
    public string? CarClass { get; init; }
    public string? Builder { get; init; }
    public string? CurrentLocation { get; init; }
    public string? MuseumOrOwner { get; init; }
    public string? Condition { get; init; }
    public string? Notes { get; init; }
}
