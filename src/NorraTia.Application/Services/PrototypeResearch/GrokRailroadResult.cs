/*
 * Immutable record holding the outcome of one railroad research lookup: a success flag with an
 * optional error message, then identity, history, equipment and heritage-society details, and
 * finally the citations, source count and time taken.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Services.PrototypeResearch;

public record GrokRailroadResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ReportingMark { get; init; }
    public string? FullName { get; init; }
    public string? Nickname { get; init; }
    public int? FoundedYear { get; init; }
    public int? DefunctYear { get; init; }
    public bool IsHistoric { get; init; }
    public string? MergedInto { get; init; }
    public string? Headquarters { get; init; }
    public string? OperatingTerritory { get; init; }
    public string? HistoricalSummary { get; init; }
    /// <summary>
    /// Starts as an empty list, so it can be enumerated without a null check; record equality
    /// compares it by reference, not by contents.
    /// </summary>
    public List<string> NotableEquipmentTypes { get; init; } = new();
    public string? FreightCarInfo { get; init; }
    public string? LocomotiveInfo { get; init; }
    public string? HistoricalSocietyName { get; init; }
    public string? HistoricalSocietyUrl { get; init; }
    public List<string> Citations { get; init; } = new();
    public int SourcesUsed { get; init; }
    public TimeSpan ResearchDuration { get; init; }
}
