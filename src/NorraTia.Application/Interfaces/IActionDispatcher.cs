namespace NorraTia.Application.Interfaces;

/// <summary>
/// Carries simulation-tick context into every action so OPERATIONS
/// relationship actions (connect-loco, cut-cars, cross-at, swap-loco, etc.)
/// can resolve their side-effect against the right physical layer:
///
///   - TrainId         → SimulationTrain row id (for legacy LocoAssignments)
///   - BlockId         → block the action fired on (drives ConnectLocomotive
///                       Action, which writes a LocomotiveAssignment against
///                       the parent Train on first Connect)
///   - SourceControlId → control row the action belongs to (drives
///                       CrossAtAction's self-loop guard + DispatchOrder
///                       cross-ref; NULL for train-scope actions)
///   - ScopeId         → SimulationTrain id when the action is operating
///                       against the train (not the control point) — today
///                       used as a fallback for both LegacyConnect and
///                       Operations.ConnectLocomotive
/// </summary>
public class ActionContext
{
    /// <summary>
    /// All members are optional; a caller fills only what the firing action needs, and train-scope
    /// actions leave SourceControlId null.
    /// </summary>
    public Guid? OrganizationId { get; init; }
    public Guid? TrainId { get; init; }
    public string? BlockId { get; init; }
    public Guid? SourceControlId { get; init; }
    public string? SourceControlName { get; init; }
    /// <summary>
    /// Held as a string, not a Guid, unlike TrainId.
    /// </summary>
    public string? ScopeId { get; init; }
}

/// <summary>
/// A failed result reports no counts, only the error list.
/// </summary>
public class ActionDispatchResult
{
    public bool Success { get; init; }
    public int ActionsExecuted { get; init; }
    public int ActionsSkipped { get; init; }
    public int ActionsDeferred { get; init; }
    public List<string> ExecutedDescriptions { get; init; } = new();
    public List<string> Errors { get; init; } = new();

    /// <summary>
    /// A null descriptions list becomes an empty list, so ExecutedDescriptions is never null on
    /// success.
    /// </summary>
    public static ActionDispatchResult Ok(int executed, int skipped = 0, int deferred = 0,
        List<string>? descriptions = null) => new()
    {
        Success = true,
        ActionsExecuted = executed,
        ActionsSkipped = skipped,
        ActionsDeferred = deferred,
        ExecutedDescriptions = descriptions ?? []
    };

    /// <summary>
    /// Fail always carries exactly one error and zero executed, skipped and deferred counts.
    /// </summary>
    public static ActionDispatchResult Fail(string error) => new()
    {
        Success = false,
        Errors = [error]
    };
}
