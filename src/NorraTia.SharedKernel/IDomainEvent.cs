namespace NorraTia.SharedKernel;

/// <summary>
/// Something that happened in the domain, raised by an entity and dispatched after saving.
/// </summary>
public interface IDomainEvent
{
    DateTime OccurredAt { get; }
}
