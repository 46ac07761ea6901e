namespace NorraTia.SharedKernel;

/// <summary>
/// Handles one type of domain event; found by the dispatcher for the event's runtime type.
/// </summary>
public interface IDomainEventHandler<in TDomainEvent> where TDomainEvent : IDomainEvent
{
    Task HandleAsync(TDomainEvent domainEvent, CancellationToken cancellationToken = default);
}
