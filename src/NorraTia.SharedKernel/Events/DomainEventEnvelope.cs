namespace NorraTia.SharedKernel.Events;

/// <summary>
/// A domain event serialized for a background job: the event's assembly-qualified type name and
/// its JSON payload.
/// </summary>
public sealed record DomainEventEnvelope(Guid EventId, string EventType, string Payload);
