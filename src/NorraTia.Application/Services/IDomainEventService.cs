using NorraTia.SharedKernel;

namespace NorraTia.Application.Services;

/// <summary>
/// Publishes domain events to all registered handlers, one at a time or in bulk.
/// </summary>
public interface IDomainEventService
{
    /// <summary>
    /// Publishes a domain event to all registered handlers
    /// </summary>
    /// <param name="domainEvent">The domain event to publish</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task PublishAsync(IDomainEvent domainEvent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes multiple domain events to all registered handlers
    /// </summary>
    /// <param name="domainEvents">The domain events to publish</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task PublishAsync(IEnumerable<IDomainEvent> domainEvents, CancellationToken cancellationToken = default);
}
