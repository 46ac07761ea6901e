using NorraTia.Application.Services;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Delay management for parked trains. When a crew runs out of Hours of Service
/// remaining, the train is parked under one of three dispositions per 49 CFR
/// §228.403 / AAR Circular F.5:
/// <list type="bullet">
///   <item>Release the train to a named yard (the crew walks away; ops recovers)</item>
///   <item>Set the train on siding (sit in place; report location; await recovery)</item>
///   <item>Set cars out at a track within the home yard (deadhead the train)</item>
/// </list>
/// The dispatcher end also has access to LLM-driven interpretation of FRA equipment
/// inspection data via the consume-fra-equipment ETL — the agent uses that as
/// compliance evidence when recommending a disposition.
/// </summary>
public interface IDelayManagementService
{
    /// <summary>
    /// Apply a delay disposition to a parked train. Captures the dispatcher's
    /// reasoning in a DelayDispatched event, refires DispatchCrew if applicable
    /// (recast case — see feedback_system_notes_pattern.md from the session
    /// where wakeup-required was deposited as a non-bug because it implicitly
    /// assumes a parked train), and returns a structured result.
    /// </summary>
    Task<DelayManagementResult> ApplyDelayDispositionAsync(
        Guid accountId,
        Guid basId,
        string trainSymbol,
        DelayDisposition disposition,
        string reasoning,
        Guid? userId = null);

    /// <summary>
    /// Ask the train-master agent to recommend a delay-disposition for a parked
    /// train. The agent can call ReadFraEquipmentCompliance to grab the FRA
    /// evidence chain (defective appliances, hazmat incidents, cab-signal
    /// alerts) alongside ER report status and the IRN lineage. Returns the
    /// narrative + agent's actual tool calls.
    /// </summary>
    Task<TrainMasterDecisionResult> RequestDelayDispositionDecisionAsync(Guid accountId, Guid? userId = null);
}

public record DelayManagementResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// On an Error result this defaults to Hold, the first member. Check Success before
    /// reading it.
    /// </summary>
    public DelayDisposition Disposition { get; init; }
    public string Reasoning { get; init; } = string.Empty;
    /// <summary>
    /// Stays false unless set. Error results never report a recrew.
    /// </summary>
    public bool RecrewOrdered { get; init; }
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Leaves Reasoning empty, Disposition at its default and CreditsCharged at zero.
    /// </summary>
    public static DelayManagementResult Error(string message) => new() { Success = false, ErrorMessage = message };
}
