/*
 * Keeps per-session live signaling state in a process-wide static dictionary keyed by session id.
 * It turns block occupancy, turnout and dispatcher hold events into recalculated signal aspects.
 * InitializeAsync must run first: it loads the active signaling system, puts every non-deleted
 * mast of the layout at stop, resolves a calculator per mast, runs a first recalculation and
 * writes history rows. Each event handler updates the shared occupancy or turnout map,
 * recalculates every signal through RecalculateAllSignals and persists only the signals whose
 * aspect code changed. A hold recalculates one signal and always records a manual-override history
 * row.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Implementation of ISignalingSessionService.
/// Manages live signaling calculations for a session, propagating track state changes to signal aspects.
/// </summary>
public class SignalingSessionService : ISignalingSessionService
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<SignalingSessionService> _logger;
    /// <summary>
    /// Read only by CreateCalculator; lookups ignore letter case.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ISignalAspectCalculator> _calculatorsByCode;

    // In-memory cache: sessionId → signaling context
    private static readonly ConcurrentDictionary<Guid, SessionSignalingContext> _activeSessions = new();

    public SignalingSessionService(
        IApplicationDbContext dbContext,
        IEnumerable<ISignalAspectCalculator> calculators,
        ILogger<SignalingSessionService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
        // ToDictionary throws ArgumentException if two injected calculators share a SystemCode
        // ignoring case, for example "ABC" and "abc", so construction fails instead of picking one
        // of them.
        _calculatorsByCode = calculators.ToDictionary(c => c.SystemCode, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns Failure only when no active system matches the code. If the system row exists but no
    /// calculator is registered for its code, CreateCalculator throws NotSupportedException out of
    /// this method. Calling again with the same session id replaces the earlier context.
    /// </summary>
    public async Task<Result<SignalingSessionState>> InitializeAsync(
        Guid sessionId,
        Guid layoutId,
        string signalingSystemCode,
        CancellationToken cancellationToken = default)
    {
        // 1. Load signaling system with dependent data
        var system = await _dbContext.SignalingSystems
            .Include(s => s.Aspects)
            .Include(s => s.ProgressionRules)
            .Include(s => s.SpeedDefinitions)
            .FirstOrDefaultAsync(s => s.Code == signalingSystemCode && s.IsActive, cancellationToken);

        if (system == null)
        {
            return Result<SignalingSessionState>.Failure($"Signaling system '{signalingSystemCode}' not found");
        }

        // 2. Create calculator
        var calculator = CreateCalculator(signalingSystemCode);

        // 3. Load all signal masts for this layout
        var signalMasts = await _dbContext.LayoutSignalMasts
            .Where(sm => sm.LayoutId == layoutId && sm.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Per-signal system resolution: each mast may declare its own `SignalSystem`.
        // A mast whose code is non-empty AND differs from the session default is
        // resolved via a cached calculator. Unknown system codes fall back to the
        // session system so a config error doesn't crash the whole layout.
        var sessionCtx = new SessionSignalingContext
        {
            SessionId = sessionId,
            LayoutId = layoutId,
            SystemCode = signalingSystemCode,
            SystemName = system.Name,
            Calculator = calculator
        };
        // Registering the session calculator under its own code lets masts with an empty
        // SignalSystem, or the same code in any letter case, reuse it without another lookup.
        sessionCtx.Calculators[signalingSystemCode] = calculator;

        // 4. Initialize signal states
        foreach (var signal in signalMasts)
        {
            // A null or whitespace-only SignalSystem means the mast follows the session system.
            var mastSystemCode = string.IsNullOrWhiteSpace(signal.SignalSystem)
                ? signalingSystemCode
                : signal.SignalSystem;

            // Each distinct mast system is resolved once per session, and later masts naming the
            // same code in any case hit this cache.
            if (!sessionCtx.Calculators.ContainsKey(mastSystemCode))
            {
                try
                {
                    sessionCtx.Calculators[mastSystemCode] = CreateCalculator(mastSystemCode);
                }
                catch (NotSupportedException)
                {
                    _logger.LogWarning(
                        "Signal mast {MastId} specifies unsupported system '{System}', falling back to session default",
                        signal.Id, mastSystemCode);
                    // The failed code is not added to Calculators, so the next mast naming it
                    // calls CreateCalculator again and logs its own warning; EffectiveSystemCode
                    // then stores the session code.
                    mastSystemCode = signalingSystemCode;
                }
            }

            // Every mast starts at stop, "R". The initial recalculation therefore reports, and
            // records, exactly those signals whose calculated aspect is not "R".
            // A mast id listed twice would overwrite the earlier entry, leaving one live state per
            // signal id.
            sessionCtx.Signals[signal.Id] = new LiveSignalState
            {
                SignalId = signal.Id,
                NumberOfHeads = ParseHeadCount(signal),
                IsHeld = false,
                CurrentAspectCode = "R", // Default to stop
                CurrentAspectName = "Stop",
                EffectiveSystemCode = mastSystemCode,
            };
        }

        // Store context for real-time updates
        _activeSessions[sessionId] = sessionCtx;

        // 5. Calculate initial aspects
        var initialUpdates = RecalculateAllSignals(sessionCtx);

        // 6. Record initial states to database
        await RecordHistoryBatchAsync(sessionId, initialUpdates, "Session initialized", cancellationToken);

        // Built after the initial recalculation, so the returned states already show computed
        // aspects rather than the starting "R".
        var state = BuildSessionState(sessionCtx);

        _logger.LogInformation(
            "[SignalingSession] Initialized session {SessionId} for layout {LayoutId} with {SystemCode}: {SignalCount} signals",
            sessionId, layoutId, signalingSystemCode, signalMasts.Count);

        return Result<SignalingSessionState>.Success(state);
    }

    /// <summary>
    /// Fails when InitializeAsync has not run for the session in this process, because contexts
    /// live only in memory. A block reported clear keeps its entry with the value false rather than
    /// being removed.
    /// </summary>
    public async Task<Result<List<SignalAspectUpdate>>> OnBlockOccupancyChangedAsync(
        Guid sessionId,
        Guid layoutId,
        Guid blockId,
        bool isOccupied,
        CancellationToken cancellationToken = default)
    {
        if (!_activeSessions.TryGetValue(sessionId, out var sessionCtx))
        {
            return Result<List<SignalAspectUpdate>>.Failure("Session not initialized for signaling");
        }

        // Update block occupancy
        sessionCtx.BlockOccupancy[blockId] = isOccupied;

        // Recalculate all signals (occupancy affects all signals ahead)
        var changedSignals = RecalculateAllSignals(sessionCtx);

        if (changedSignals.Count > 0)
        {
            await RecordHistoryBatchAsync(sessionId, changedSignals, $"Block {blockId} occupancy → {(isOccupied ? "occupied" : "clear")}", cancellationToken);
        }

        _logger.LogDebug(
            "[SignalingSession] Block occupancy change in session {SessionId}: Block={BlockId}, Occupied={IsOccupied}, SignalsChanged={Count}",
            sessionId, blockId, isOccupied, changedSignals.Count);

        return Result<List<SignalAspectUpdate>>.Success(changedSignals);
    }

    public async Task<Result<List<SignalAspectUpdate>>> OnTurnoutPositionChangedAsync(
        Guid sessionId,
        Guid layoutId,
        Guid turnoutId,
        string position,
        CancellationToken cancellationToken = default)
    {
        if (!_activeSessions.TryGetValue(sessionId, out var sessionCtx))
        {
            return Result<List<SignalAspectUpdate>>.Failure("Session not initialized for signaling");
        }

        // Update turnout position; a thrown turnout counts as a diverging route.
        // Only "Thrown", matched case-insensitively, counts as diverging. Any other position
        // string, including unknown ones, marks the turnout as straight.
        sessionCtx.TurnoutDiverging[turnoutId] = position.Equals("Thrown", StringComparison.OrdinalIgnoreCase);

        // Recalculate all signals (turnout position affects routing)
        var changedSignals = RecalculateAllSignals(sessionCtx);

        if (changedSignals.Count > 0)
        {
            await RecordHistoryBatchAsync(sessionId, changedSignals, $"Turnout {turnoutId} → {position}", cancellationToken);
        }

        _logger.LogDebug(
            "[SignalingSession] Turnout change in session {SessionId}: Turnout={TurnoutId}, Position={Position}, SignalsChanged={Count}",
            sessionId, turnoutId, position, changedSignals.Count);

        return Result<List<SignalAspectUpdate>>.Success(changedSignals);
    }

    /// <summary>
    /// Only the target signal is recalculated; a signal that reads it as its next aspect sees the
    /// change on the next occupancy or turnout event. A history row is written even when the aspect
    /// code stays the same, for example when holding a signal already at "R".
    /// </summary>
    public async Task<Result<SignalAspectUpdate>> HoldSignalAsync(
        Guid sessionId,
        Guid layoutId,
        Guid signalId,
        bool hold,
        Guid? userId = default,
        CancellationToken cancellationToken = default)
    {
        if (!_activeSessions.TryGetValue(sessionId, out var sessionCtx))
        {
            return Result<SignalAspectUpdate>.Failure("Session not initialized for signaling");
        }

        // A signal id not loaded by InitializeAsync fails here before any state changes.
        if (!sessionCtx.Signals.TryGetValue(signalId, out var state))
        {
            return Result<SignalAspectUpdate>.Failure($"Signal {signalId} not found in session");
        }

        // Captured before recalculation so the history row records the transition from the old
        // aspect to the new one.
        var previousAspect = state.CurrentAspectCode;

        // Update hold state
        state.IsHeld = hold;

        // Recalculate to respect hold status
        var calculatorContext = BuildCalculationContext(sessionCtx, signalId);
        var calculator = ResolveCalculator(sessionCtx, signalId);
        var result = calculator.Calculate(calculatorContext);

        // Unlike RecalculateAllSignals, the code and name are overwritten whether or not the code
        // changed.
        state.CurrentAspectCode = result.AspectCode;
        state.CurrentAspectName = result.AspectName;

        var update = new SignalAspectUpdate
        {
            SignalId = signalId,
            AspectCode = result.AspectCode,
            AspectName = result.AspectName,
            MaxSpeedMph = result.MaxSpeedMph,
            Reason = result.Reason,
            RuleReference = result.RuleReference,
            IsHeld = hold,
            IsSafetyOverride = result.IsSafetyOverride
        };

        // Record state change
        var history = SignalStateHistory.Record(
            sessionId,
            signalId,
            previousAspect,
            result.AspectCode,
            hold ? "Signal held by dispatcher" : "Signal released by dispatcher",
            userId,
            isManualOverride: true);

        // Saved at once and on its own, outside any batch history write.
        _dbContext.SignalStateHistory.Add(history);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "[SignalingSession] Signal {Action} in session {SessionId}: Signal={SignalId}, Aspect={Aspect}",
            hold ? "held" : "released", sessionId, signalId, result.AspectCode);

        return Result<SignalAspectUpdate>.Success(update);
    }

    /// <summary>
    /// Reads only the in-memory context, with no database access.
    /// </summary>
    public Task<Result<SignalingSessionState>> GetCurrentStateAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        if (!_activeSessions.TryGetValue(sessionId, out var sessionCtx))
        {
            return Task.FromResult(Result<SignalingSessionState>.Failure("Session not initialized for signaling"));
        }

        var state = BuildSessionState(sessionCtx);
        return Task.FromResult(Result<SignalingSessionState>.Success(state));
    }

    /// <summary>
    /// Walks every signal once in the dictionary's enumeration order and stores each new aspect
    /// immediately. A signal evaluated later in the same pass therefore reads the updated aspect of
    /// whichever signal it takes as next.
    /// </summary>
    private List<SignalAspectUpdate> RecalculateAllSignals(SessionSignalingContext sessionCtx)
    {
        var changes = new List<SignalAspectUpdate>();

        foreach (var (signalId, state) in sessionCtx.Signals)
        {
            var context = BuildCalculationContext(sessionCtx, signalId);
            var calculator = ResolveCalculator(sessionCtx, signalId);
            var result = calculator.Calculate(context);

            // Only a different AspectCode counts as a change. For example, a signal at "R" that
            // recalculates to "R" yields no update even if the name or speed differs. A signal
            // that recalculates to another code updates its state and adds one entry.
            if (result.AspectCode != state.CurrentAspectCode)
            {
                state.CurrentAspectCode = result.AspectCode;
                state.CurrentAspectName = result.AspectName;

                changes.Add(new SignalAspectUpdate
                {
                    SignalId = signalId,
                    AspectCode = result.AspectCode,
                    AspectName = result.AspectName,
                    MaxSpeedMph = result.MaxSpeedMph,
                    Reason = result.Reason,
                    RuleReference = result.RuleReference,
                    IsHeld = state.IsHeld,
                    IsSafetyOverride = result.IsSafetyOverride
                });
            }
        }

        return changes;
    }

    /// <summary>
    /// Occupancy and routing are session-wide flags: one occupied block or one thrown turnout
    /// anywhere applies to every signal. Example: blocks A=true and B=false give IsBlockOccupied
    /// true for all signals, and reporting A clear makes it false again.
    /// </summary>
    private SignalCalculationContext BuildCalculationContext(
        SessionSignalingContext sessionCtx,
        Guid signalId)
    {
        var state = sessionCtx.Signals[signalId];

        // Any occupied block affects signals — this is a simplified model.
        // Real implementations would determine which blocks are "ahead" on the route.
        var isBlockOccupied = sessionCtx.BlockOccupancy.Values.Any(v => v);

        // Any diverging turnout marks the route as diverging.
        var isDiverging = sessionCtx.TurnoutDiverging.Values.Any(v => v);

        // Find next signal's aspect (simplified model)
        string? nextSignalAspect = null;
        // The next signal is the first other entry the dictionary enumerates, not a neighbour on
        // the track. With a single signal, nextSignalAspect stays null.
        foreach (var (nextId, nextState) in sessionCtx.Signals)
        {
            if (nextId != signalId)
            {
                nextSignalAspect = nextState.CurrentAspectCode;
                break;
            }
        }

        // Route locking and distant-signal status are fixed, so calculators always see a locked
        // route on a non-distant signal.
        return new SignalCalculationContext
        {
            IsBlockOccupied = isBlockOccupied,
            IsSignalHeld = state.IsHeld,
            NextSignalAspectCode = nextSignalAspect,
            IsDivergingRoute = isDiverging,
            NumberOfHeads = state.NumberOfHeads,
            IsRouteLocked = true,
            IsDistantSignal = false
        };
    }

    /// <summary>
    /// Adds one history row per change, each with a null previous aspect and the shared reason. All
    /// rows are then saved in a single SaveChangesAsync call.
    /// </summary>
    private async Task RecordHistoryBatchAsync(
        Guid sessionId,
        List<SignalAspectUpdate> changes,
        string reason,
        CancellationToken cancellationToken)
    {
        foreach (var update in changes)
        {
            var history = SignalStateHistory.Record(
                sessionId,
                update.SignalId,
                null, // Previous aspect is not recorded for batch changes
                update.AspectCode,
                reason);

            _dbContext.SignalStateHistory.Add(history);
        }

        // An empty list adds nothing and skips the save round trip.
        if (changes.Count > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Each entry carries only id, aspect code, name and hold flag, so speed, reason, rule
    /// reference and safety-override fields keep their defaults. CalculatedAtUtc is the time of
    /// this snapshot, not of the last recalculation.
    /// </summary>
    private static SignalingSessionState BuildSessionState(SessionSignalingContext sessionCtx)
    {
        return new SignalingSessionState
        {
            SessionId = sessionCtx.SessionId,
            LayoutId = sessionCtx.LayoutId,
            SignalingSystemCode = sessionCtx.SystemCode,
            SignalingSystemName = sessionCtx.SystemName,
            CalculatedAtUtc = DateTime.UtcNow,
            SignalStates = sessionCtx.Signals.Select(kvp => new SignalAspectUpdate
            {
                SignalId = kvp.Key,
                AspectCode = kvp.Value.CurrentAspectCode,
                AspectName = kvp.Value.CurrentAspectName,
                IsHeld = kvp.Value.IsHeld
            }).ToList()
        };
    }

    /// <summary>
    /// Always returns a head count from 1 to 3.
    /// </summary>
    private static int ParseHeadCount(LayoutSignalMast mast)
    {
        // Simplification: infer from mast type or associated signal head count
        if (!string.IsNullOrEmpty(mast.MastType))
        {
            // "triple" is tested first, so a mast type containing both words yields 3.
            if (mast.MastType.Contains("triple", StringComparison.OrdinalIgnoreCase)) return 3;
            if (mast.MastType.Contains("double", StringComparison.OrdinalIgnoreCase)) return 2;
        }

        // Fallback: inspect associated signal head IDs (comma-separated)
        if (!string.IsNullOrEmpty(mast.AssociatedSignalHeadIds))
        {
            // Empty pieces are dropped but whitespace pieces still count. For example, "h1,h2,,h3"
            // gives 3, "h1,h2,h3,h4" is capped to 3, and " , " counts 2.
            var headCount = mast.AssociatedSignalHeadIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
            if (headCount > 0) return Math.Min(headCount, 3);
        }

        return 1; // Default: single head
    }

    /// <summary>
    /// Returns the shared injected instance, so all sessions and masts using one system code share
    /// a single calculator object.
    /// </summary>
    private ISignalAspectCalculator CreateCalculator(string systemCode)
    {
        if (_calculatorsByCode.TryGetValue(systemCode, out var calculator))
        {
            return calculator;
        }

        throw new NotSupportedException($"No calculator implementation for system '{systemCode}'");
    }

    /// <summary>
    /// A signal id not in the context gets the session calculator rather than an error.
    /// </summary>
    private static ISignalAspectCalculator ResolveCalculator(SessionSignalingContext ctx, Guid signalId)
    {
        if (!ctx.Signals.TryGetValue(signalId, out var state))
        {
            return ctx.Calculator;
        }

        // Fall back to the session default when the mast's recorded system is
        // missing, matches the session system, or has no registered calculator.
        if (string.IsNullOrWhiteSpace(state.EffectiveSystemCode) ||
            state.EffectiveSystemCode == ctx.SystemCode)
        {
            return ctx.Calculator;
        }

        // The equality test above is case-sensitive, but Calculators ignores case. An effective
        // code that differs from the session code only in case therefore finds the session
        // calculator here.
        return ctx.Calculators.TryGetValue(state.EffectiveSystemCode, out var perSystem)
            ? perSystem
            : ctx.Calculator;
    }

    /// <summary>
    /// Mutable state shared by every handler for one session. The concurrent dictionaries allow
    /// single reads and writes from parallel calls, but nothing serializes a whole recalculation
    /// pass against another event.
    /// </summary>
    private class SessionSignalingContext
    {
        public Guid SessionId { get; set; }
        public Guid LayoutId { get; set; }
        public string SystemCode { get; set; } = string.Empty;
        public string SystemName { get; set; } = string.Empty;
        public ISignalAspectCalculator Calculator { get; set; } = null!;
        /// <summary>
        /// Case-insensitive, so "abc" and "ABC" share one entry.
        /// </summary>
        public ConcurrentDictionary<string, ISignalAspectCalculator> Calculators { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<Guid, LiveSignalState> Signals { get; } = new();
        public ConcurrentDictionary<Guid, bool> BlockOccupancy { get; } = new();
        public ConcurrentDictionary<Guid, bool> TurnoutDiverging { get; } = new();
    }

    /// <summary>
    /// Its defaults match the stop aspect that InitializeAsync also sets explicitly.
    /// </summary>
    private class LiveSignalState
    {
        public Guid SignalId { get; set; }
        public int NumberOfHeads { get; set; } = 1;
        public string CurrentAspectCode { get; set; } = "R";
        public string CurrentAspectName { get; set; } = "Stop";
        public bool IsHeld { get; set; }
        /// <summary>Canonical SignalingSystem.Code from the mast's own `SignalSystem`
        /// property at session start; when null, the session's default system applies.
        /// Used to route the mast to a per-signal calculator.</summary>
        public string? EffectiveSystemCode { get; set; }
    }
}
