/*
 * Puts one semaphore in front of the inner engine, so an initialise and a command, or two
 * commands, never run at once and a command never sees a state being replaced. CurrentState and
 * EventsProduced pass straight through without the gate.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// The engine as callers see it on a device that runs one session at a time: initialising and
/// executing are taken one at a time, and a session that replaces the running one is logged.
/// </summary>
public sealed class SingleSessionOperationsEngine : IOperationsEngine
{
    private readonly OperationsEngine _inner;
    private readonly ILogger<SingleSessionOperationsEngine> _logger;
    /// <summary>
    /// Count and maximum of one, and not reentrant; EventsProduced handlers run while it is held,
    /// so a handler that awaits this engine again would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SingleSessionOperationsEngine(OperationsEngine inner, ILogger<SingleSessionOperationsEngine> logger)
    {
        _inner = inner;
        _logger = logger;
    }

    public LayoutState CurrentState => _inner.CurrentState;

    public event EventHandler<OperationsEventsArgs>? EventsProduced
    {
        add => _inner.EventsProduced += value;
        remove => _inner.EventsProduced -= value;
    }

    public async Task InitializeAsync(Guid layoutId, Guid sessionId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // A cancelled wait throws before the try, so Release is never called for a slot that
        // wasn't taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var running = _inner.CurrentState;
            // An empty session id means nothing is running yet; only a different session is
            // logged.
            if (running.SessionId != Guid.Empty && running.SessionId != sessionId)
            {
                _logger.LogWarning("Session {NewSession} on layout {NewLayout} replaces running session {OldSession} on layout {OldLayout}",
                    sessionId, layoutId, running.SessionId, running.LayoutId);
            }

            await _inner.InitializeAsync(layoutId, sessionId, organizationId, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CommandResult> ExecuteAsync(OperationsCommand command, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await _inner.ExecuteAsync(command, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
