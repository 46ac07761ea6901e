using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Interfaces;

/// <summary>Defect report: a mechanical defect found on a piece of equipment, with its type, severity and load context.</summary>
public record DefectReport
{
    /// <summary>
    /// Defaults to an empty string, never null, when no id is given.
    /// </summary>
    public string EquipmentId { get; init; } = string.Empty;
    public bool IsLocomotive { get; init; }
    public MechanicalDefectType DefectType { get; init; }
    public MechanicalSeverity Severity { get; init; }
    public bool IsSafetyAppliance { get; init; }
    public bool IsLoaded { get; init; }
    public bool IsHazmat { get; init; }
    public string Description { get; init; } = string.Empty;
}

/// <summary>Shop work-queue item: an open mechanical problem with its severity and repair estimate.</summary>
public record ShopQueueItem
{
    public string EquipmentId { get; init; } = string.Empty;
    public MechanicalSeverity Severity { get; init; }
    public bool BlocksRevenueService { get; init; }
    public int EstimatedRepairHours { get; init; }
    public DateTime QueuedAt { get; init; }
    public bool InWork { get; init; }
}

/// <summary>Bad order disposition result: the disposition the input maps to, whether mandatory
/// set-out applies, which restriction would be applied, and a reasoning trace.</summary>
public record BadOrderDispositionResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string EquipmentId { get; init; } = string.Empty;
    public BadOrderDisposition Disposition { get; init; }
    public bool MandatorySetOut { get; init; }
    public string? RestrictionApplied { get; init; }
    public string Reasoning { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }
    /// <summary>
    /// Builds a failed result that carries only the message; every other field keeps its default,
    /// so Disposition and CreditsCharged read as their zero values.
    /// </summary>
    public static BadOrderDispositionResult Error(string message)
        => new() { Success = false, ErrorMessage = message };
}

/// <summary>Prioritized shop work queue: open problems in order, with the slots available
/// and a narrative summary.</summary>
public record ShopQueueResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so an empty queue and an error both yield zero
    /// entries.
    /// </summary>
    public List<ShopQueueEntry> Ordered { get; init; } = new();
    public int SlotsAvailable { get; init; }
    public string Narrative { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }
    /// <summary>
    /// Builds a failed result with an empty Ordered list and zero credits, so callers can enumerate
    /// Ordered without a null check.
    /// </summary>
    public static ShopQueueResult Error(string message)
        => new() { Success = false, ErrorMessage = message };
}

public record ShopQueueEntry
{
    public int Sequence { get; init; }
    public string EquipmentId { get; init; } = string.Empty;
    public MechanicalSeverity Severity { get; init; }
    /// <summary>
    /// Set false when the entry is queued behind capacity rather than given a shop slot, so an
    /// ordered list can hold more entries than SlotsAvailable.
    /// </summary>
    public bool AssignedToSlot { get; init; } // false = queued behind capacity
}
