/*
 * Keeps one layout session in memory. InitializeAsync builds the topology from the layout's graph,
 * signal masts and hardware bindings, then replays the session's stored events into a new state.
 * ExecuteAsync then passes each command through the kernel, the event store, the state and the
 * hardware, in that order. Both methods share _topology and CurrentState, and this class takes no
 * lock around them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Domain.RailCommand.Safety;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Runs one layout session: each command is checked by the interlocking kernel against the
/// layout's topology and running state, turned into its events, stored, applied to the state and
/// sent to the hardware. Initialising for a session replays the events already stored for it.
/// </summary>
public class OperationsEngine : IOperationsEngine
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventStore _eventStore;
    private readonly IHardwareAdapter _hardware;
    private readonly IInterlockingKernel _kernel;
    private readonly ILogger<OperationsEngine> _logger;
    private LayoutTopology _topology = new(new(), new());

    public OperationsEngine(
        IServiceScopeFactory scopeFactory,
        IEventStore eventStore,
        IHardwareAdapter hardware,
        IInterlockingKernel kernel,
        ILogger<OperationsEngine> logger)
    {
        _scopeFactory = scopeFactory;
        _eventStore = eventStore;
        _hardware = hardware;
        _kernel = kernel;
        _logger = logger;
    }

    /// <summary>
    /// Starts with an empty layout id, which ExecuteAsync reads as no session loaded, so it denies
    /// every command.
    /// </summary>
    public LayoutState CurrentState { get; private set; } = LayoutState.Empty(Guid.Empty, Guid.Empty);

    public event EventHandler<OperationsEventsArgs>? EventsProduced;

    public async Task InitializeAsync(Guid layoutId, Guid sessionId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Only the same layout and session returns early, and organizationId isn't compared; any
        // other pair reloads the topology and replays from the start.
        if (CurrentState.LayoutId == layoutId && CurrentState.SessionId == sessionId)
            return;

        using (var scope = _scopeFactory.CreateScope())
        {
            // The tenant is set on the scope before the database context is resolved from it; with
            // no ITenantService registered this step is skipped.
            scope.ServiceProvider.GetService<ITenantService>()?.SetCurrentTenant(organizationId);
            var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
            _topology = new LayoutTopologyBuilder().Build(
                await db.LayoutGraphNodes.Where(n => n.LayoutId == layoutId).ToListAsync(cancellationToken),
                await db.LayoutGraphEdges.Where(e => e.LayoutId == layoutId).ToListAsync(cancellationToken),
                await db.LayoutSignalMasts.Where(s => s.LayoutId == layoutId).ToListAsync(cancellationToken),
                await db.HardwareBindings.Where(b => b.LayoutId == layoutId).ToListAsync(cancellationToken));
        }

        // Events after sequence 0 are applied to a fresh state, which replaces CurrentState only
        // once the whole replay has finished.
        var state = LayoutState.Empty(layoutId, sessionId, organizationId);
        foreach (var evt in await _eventStore.GetEventsAfterAsync(sessionId, 0, cancellationToken))
            state.Apply(evt);
        CurrentState = state;
        _logger.LogInformation("Operations engine running layout {LayoutId}, session {SessionId} from sequence {Sequence}",
            layoutId, sessionId, state.LastSequenceNumber);
    }

    public async Task<CommandResult> ExecuteAsync(OperationsCommand command, CancellationToken cancellationToken = default)
    {
        var state = CurrentState;
        if (state.LayoutId == Guid.Empty)
            return CommandResult.Denied("The operations engine has no layout session yet.");

        var safety = _kernel.Evaluate(command, state, _topology, state.BuildAuthorityContext());
        if (!safety.IsAllowed)
        {
            _logger.LogInformation("{Command} denied: {Reason}", command.GetType().Name, safety.Message);
            // The reason falls back from the kernel's message to the violation's text to a fixed
            // string.
            return CommandResult.Denied(safety.Message ?? safety.Violation?.ToString() ?? "Denied by interlocking.");
        }

        // Events are built from the state as it was before the command and stored before they are
        // applied: if the append throws, the state, the hardware and the subscribers see nothing.
        // If the hardware send throws, the events are already stored and applied but
        // EventsProduced isn't raised.
        var events = command.ToEvents(state);
        await _eventStore.AppendAsync(events, cancellationToken);
        foreach (var evt in events)
            state.Apply(evt);

        await _hardware.SendCommandAsync(command, cancellationToken);
        // Subscribers run synchronously inside this call, after the hardware send has completed.
        EventsProduced?.Invoke(this, new OperationsEventsArgs(events));
        return CommandResult.Success(events);
    }
}
