/*
 * Result records for an operating officer decision. The decision result bundles a summary with a
 * list of prioritised actions, the credit cost, the model name and the response time.
 * OperatingOfficerTool describes one capability and whether it is available.
 */
namespace NorraTia.Application.Interfaces;

public record OperatingOfficerDecisionResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string Summary { get; init; } = "";
    public List<OperatingOfficerAction> Actions { get; init; } = [];
    public int CreditsCharged { get; init; }
    public string ModelUsed { get; init; } = "";
    public int ResponseTimeMs { get; init; }

    public static OperatingOfficerDecisionResult Error(string message) =>
        new() { Success = false, ErrorMessage = message };

    /// <summary>
    /// Counts as success with an empty action list and zero credits, unlike Error, which sets
    /// Success to false.
    /// </summary>
    public static OperatingOfficerDecisionResult NoAction(string summary) =>
        new() { Success = true, Summary = summary };
}

public record OperatingOfficerAction
{
    public required string ActionType { get; init; } = "";
    public int Priority { get; init; }
    public required string Description { get; init; } = "";
}

public record OperatingOfficerTool
{
    public required string Name { get; init; } = "";
    public required string Description { get; init; } = "";
    /// <summary>
    /// Left true when an initializer does not set it.
    /// </summary>
    public bool AvailableInEra { get; init; } = true;
}
