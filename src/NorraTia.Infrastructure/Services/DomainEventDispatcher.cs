/*
 * Delivers a domain event to every handler registered for the event's runtime type, resolving the
 * handlers through reflection from a fresh dependency-injection scope for each event. Handlers run
 * one after another. A failure in one handler is logged and swallowed, so the remaining handlers
 * still run. The batch overload passes events to the single-event overload in order.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services;

public sealed class DomainEventDispatcher : IDomainEventDispatcher
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<DomainEventDispatcher> _logger;

    public DomainEventDispatcher(
        IServiceProvider serviceProvider,
        ILogger<DomainEventDispatcher> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task DispatchAsync(IDomainEvent domainEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(domainEvent);

        // Closes the open handler interface over the event's runtime type, so an event of type X
        // resolves registrations of IDomainEventHandler<X>.
        var handlerType = typeof(IDomainEventHandler<>).MakeGenericType(domainEvent.GetType());

        // The scope lives until the method returns, which is after every handler has been awaited,
        // so scoped handler dependencies stay alive for the whole dispatch.
        using var scope = _serviceProvider.CreateScope();
        var handlers = (scope.ServiceProvider.GetServices(handlerType) ?? Array.Empty<object>())
            .Where(h => h is not null)
            .Select(h => h!)
            .ToList();

        if (handlers.Count == 0)
        {
            _logger.LogDebug("No handlers registered for domain event {EventType}", domainEvent.GetType().Name);
            return;
        }

        foreach (var handler in handlers)
        {
            try
            {
                // Taken from the closed handler interface, so a handler with several HandleAsync
                // overloads (one per event type it handles) gets the one for this event.
                var method = handlerType.GetMethod("HandleAsync");
                if (method is null)
                {
                    _logger.LogWarning("Handler {HandlerType} missing HandleAsync method", handler.GetType().FullName);
                    continue;
                }

                // Invoke passes the event and token positionally. A handler exception thrown
                // synchronously arrives wrapped in TargetInvocationException and is logged in that
                // form. A return value that is not a Task is not awaited.
                var task = method.Invoke(handler, new object?[] { domainEvent, cancellationToken }) as Task;
                if (task is not null)
                {
                    await task.ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling domain event {EventType} in {HandlerType}", domainEvent.GetType().Name, handler.GetType().FullName);
            }
        }
    }

    public async Task DispatchAsync(IEnumerable<IDomainEvent> domainEvents, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(domainEvents);

        foreach (var domainEvent in domainEvents)
        {
            // Events are dispatched sequentially, each with its own scope; because the
            // single-event overload swallows handler errors, one failing event does not stop later
            // ones.
            await DispatchAsync(domainEvent, cancellationToken);
        }
    }
}
