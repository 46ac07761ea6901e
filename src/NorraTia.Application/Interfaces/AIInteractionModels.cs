/*
 * Immutable records that carry train-order, meet/pass and emergency data between callers, with no
 * logic beyond one factory method. The three result records pair a Success flag with a nullable
 * ErrorMessage. MeetPassResult and EmergencyResponseResult each nest a list of TrainOrderResult
 * for the orders they issued.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of a train order transmission to crew.
/// </summary>
public record TrainOrderResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Guid? OrderId { get; init; }

    /// <summary>
    /// Builds a failed result with OrderId left null, so callers should check Success before
    /// reading OrderId.
    /// </summary>
    public static TrainOrderResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}

/// <summary>
/// Active train order in the simulation.
/// </summary>
public record ActiveTrainOrder
{
    /// <summary>
    /// Held as a string, unlike the nullable Guid OrderId on TrainOrderResult.
    /// </summary>
    public string OrderId { get; init; } = string.Empty;
    public string TrainSymbol { get; init; } = string.Empty;
    public TrainOrderType Type { get; init; }
    public string OrderText { get; init; } = string.Empty;
    public DateTime IssuedAt { get; init; }
    /// <summary>
    /// Null when no expiry was given; IsActive separately starts as true unless an initializer sets
    /// it.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }
    public bool IsActive { get; init; } = true;
}

/// <summary>
/// Result from the Meet/Pass Resolution endpoint.
/// </summary>
public record MeetPassResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string MeetLocation { get; init; } = string.Empty;
    public string TrainToHold { get; init; } = string.Empty;
    public string TrainToProceed { get; init; } = string.Empty;
    public string Reasoning { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so an unset list can be enumerated without a null check.
    /// </summary>
    public List<TrainOrderResult> IssuedOrders { get; init; } = [];
    public int EstimatedDelayMinutes { get; init; }
    public int CreditsCharged { get; init; }
}

/// <summary>
/// Emergency report input.
/// </summary>
public record EmergencyReport
{
    public EmergencyType Type { get; init; }
    public string Location { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? AffectedTrainSymbol { get; init; }
    /// <summary>
    /// Defaults to 3 when an initializer omits it; nothing here enforces a range.
    /// </summary>
    public int SeverityLevel { get; init; } = 3;
    public DateTime ReportedAt { get; init; }
}

/// <summary>
/// Result from the Emergency Response endpoint.
/// </summary>
public record EmergencyResponseResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public int ResponsePriority { get; init; }
    public string ImmediateActions { get; init; } = string.Empty;
    public List<string> AffectedTrains { get; init; } = [];
    public List<TrainOrderResult> IssuedOrders { get; init; } = [];
    /// <summary>
    /// Nullable, unlike the other text fields here, which default to empty strings.
    /// </summary>
    public string? ReroutingPlan { get; init; }
    public int EstimatedClearTimeMinutes { get; init; }
    public string DispatcherNarrative { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }
}
