namespace NorraTia.Application.Interfaces;

/// <summary>
/// Train-master agent. Runs continuously inside RailCommand and continuously asks
/// "does this train need a decision right now?" — idle crews with booked dispatches,
/// idle powers with nothing scheduled, weather-impacted yards, crew-call expirations.
/// Decisions surface as natural-language narratives the dispatcher can read, accept,
/// or modify. The agent never takes destructive action without dispatcher confirmation.
///
/// <para>
/// Two methods:
/// <list type="bullet">
///   <item><see cref="RequestTrainMasterDecisionAsync"/> — one agent turn against current
///   account state. The agent inspects the world (crews, powers, yards, dispatches),
///   decides whether anything needs attention, and returns a structured decision
///   envelope. Dispatcher's queryText, if any, is the seed prompt.</item>
///   <item><see cref="RunTrainMasterScanAsync"/> — sweeps every account that opted in to
///   agent decisions and runs an autonomous-mode turn for each. Per-account results
///   bubble back to the host service which logs decisions and can fire alerts on
///   trains-stuck / fatigue-approaching conditions.</item>
/// </list>
/// </para>
///
/// <para>
/// Architecture: this is a thin wrapper around <see cref="IRailCommandService.QueryAsync"/>
/// with the Train Master system prompt prepended and the tool set narrowed to the
/// infrastructure-aware ones (rosters, lineup, lifecycle resume, alerts, FRA
/// compliance, intel signals). The 0.85 confidence-threshold mitigation rule from
/// the agentic modernization plan (§9.3) applies — autonomous mode locks at 1.0
/// threshold so suggestions don&apos;t bleed through.
/// </para>
/// </summary>
public interface ITrainMasterService
{
    /// <summary>
    /// Request a single Train Master turn for the given account. Optional
    /// <paramref name="queryText"/> seeds the conversation — empty/null means the
    /// agent runs autonomously and decides on its own what to look at.
    /// </summary>
    Task<TrainMasterDecisionResult> RequestTrainMasterDecisionAsync(
        Guid accountId,
        Guid? userId = null,
        string? queryText = null);

    /// <summary>
    /// Sweep all eligible accounts and return per-account decision results.
    /// Eligibility is determined by the host (e.g. ResumeService) via the
    /// caller-provided predicate — typically a compound of (account is
    /// enrollment-active AND has paying users OR sandbox credits remain).
    ///
    /// <para>
    /// When <paramref name="accountIdFilter"/>
    /// is supplied, the scan iterates only over that list — bypassing whatever
    /// the predicate would have included. Lets the host control per-account
    /// stand-down at scale. Optional; null keeps the existing &quot;every
    /// eligible account&quot; behavior intact for callers that don&apos;t care.
    /// </para>
    /// </summary>
    Task<IReadOnlyList<TrainMasterScanResult>> RunTrainMasterScanAsync(
        Func<Guid, CancellationToken, Task<bool>> accountEligibility,
        IReadOnlyCollection<Guid>? accountIdFilter = null,
        CancellationToken ct = default);
}

/// <summary>
/// Result of a single agent turn. Carries the narrative the agent wrote plus the
/// structured side-effects: which tools it called, what events it deposited, what
/// dispatches it queued. Consumers either auto-execute (in autonomous mode with
/// state-mutating tools) or surface the suggestions to the dispatcher for review.
/// </summary>
public record TrainMasterDecisionResult
{
    /// <summary>
    /// A no-action turn is still a success. Success = false only comes from Error, so "nothing to
    /// do" must not be treated as a failure.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Set only on the Error path.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Agent's natural-language summary of what it did and why.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Discrete actions the agent recommends or has taken.</summary>
    public List<TrainMasterAction> Actions { get; init; } = new();

    /// <summary>Credits charged for this turn (LLM cost + tool overhead, hundredths).</summary>
    public int CreditsCharged { get; init; }

    /// <summary>Which LLM model was used. Mirrors QueryResult.ModelUsed.</summary>
    public string ModelUsed { get; init; } = string.Empty;

    /// <summary>
    /// Neither factory sets this, so Error and NoAction results report 0 ms.
    /// </summary>
    public int ResponseTimeMs { get; init; }

    /// <summary>
    /// Leaves Actions as an empty list, not null, so consumers can iterate it without a null check.
    /// </summary>
    public static TrainMasterDecisionResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };

    /// <summary>
    /// Success with an empty Actions list. The summary explains why nothing was recommended or
    /// taken.
    /// </summary>
    public static TrainMasterDecisionResult NoAction(string summary) => new()
    {
        Success = true,
        Summary = summary
    };
}

/// <summary>
/// Per-account outcome of a Train Master scan sweep. Wraps the per-turn result
/// with the account it applies to so the host service can log + alert per row.
/// </summary>
public record TrainMasterScanResult
{
    /// <summary>
    /// Carries the account this row belongs to, because Decision itself holds no account
    /// identifier.
    /// </summary>
    public Guid AccountId { get; init; }
    /// <summary>
    /// The default is a successful no-action decision with the summary "(not scanned)". A row built
    /// without a Decision therefore looks like a clean scan, not a failure.
    /// </summary>
    public TrainMasterDecisionResult Decision { get; init; } = TrainMasterDecisionResult.NoAction("(not scanned)");
}
