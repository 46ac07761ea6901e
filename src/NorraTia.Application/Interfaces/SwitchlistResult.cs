namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request to generate a yard switchlist
/// </summary>
public record SwitchlistRequest
{
    public SwitchlistType Type { get; init; }
    public string? TargetTrainSymbol { get; init; }  // For outbound consolidation
    public string? TargetIndustry { get; init; }    // For industry pickups/setouts
    public string? AssignToCrewId { get; init; }    // For yard_switch_dispatch
}

/// <summary>
/// Result of switchlist generation with crew assignment
/// </summary>
public record SwitchlistResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Declared nullable but starts as an empty string, so callers cannot rely on null to mean no
    /// identifier.
    /// </summary>
    public string? SwitchlistId { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public List<YardSwitchMove> Moves { get; init; } = new();
    public int EstimatedTimeMinutes { get; init; }  // Estimated time to complete moves
    public string? AssignedCrewId { get; init; }    // If dispatch was requested
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Only Success and ErrorMessage are set, so SwitchlistId stays empty, Moves empty, and the
    /// counts including CreditsCharged are zero.
    /// </summary>
    public static SwitchlistResult Error(string message) => new SwitchlistResult 
    { 
        Success = false, 
        ErrorMessage = message 
    };
}
