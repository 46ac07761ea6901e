/*
 * Both PublishAsync overloads send each event, one at a time, through DispatchLocallyAsync to the
 * injected dispatcher, and a null event or sequence throws ArgumentNullException before anything
 * is dispatched.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Publishes domain events in-process only, through the dispatcher.
/// </summary>
public class DomainEventService : IDomainEventService
{
    private readonly IDomainEventDispatcher _dispatcher;
    private readonly ILogger<DomainEventService> _logger;

    public DomainEventService(
        IDomainEventDispatcher dispatcher,
        ILogger<DomainEventService> logger)
    {
        // A null dispatcher fails here at construction rather than on the first publish.
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger;
    }

    public async Task PublishAsync(IDomainEvent domainEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(domainEvent);
        await DispatchLocallyAsync(domainEvent, cancellationToken);
    }

    public async Task PublishAsync(IEnumerable<IDomainEvent> domainEvents, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(domainEvents);
        // Copied to a list so the source is enumerated only once.
        foreach (var domainEvent in domainEvents.ToList())
        {
            // Each element goes through the single-event overload, so a null element throws and
            // stops the loop after the earlier events have already been dispatched.
            await PublishAsync(domainEvent, cancellationToken);
        }
    }

    private Task DispatchLocallyAsync(IDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        return _dispatcher.DispatchAsync(domainEvent, cancellationToken);
    }
}
