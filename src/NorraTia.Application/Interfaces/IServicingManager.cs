/*
 * Result records for servicing one locomotive id: the steps performed, each a task with detail
 * text, and whether it is now ready or what blocks it.
 */
namespace NorraTia.Application.Interfaces;

public record ServicingResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string LocomotiveId { get; init; } = string.Empty;
    public List<ServicingStep> StepsPerformed { get; init; } = new();
    public bool NowReadyForService { get; init; }
    public string? BlockedReason { get; init; }
    public int EstimatedMinutes { get; init; }
    public string Narrative { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Sets only Success and ErrorMessage; LocomotiveId and Narrative stay empty strings and
    /// NowReadyForService stays false.
    /// </summary>
    public static ServicingResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message,
    };
}

public record ServicingStep
{
    public ServicingTask Task { get; init; }
    public string Detail { get; init; } = string.Empty;
}
