namespace NorraTia.Domain.Exceptions;

/// <summary>
/// Thrown when an entity with the requested identifier cannot be located in the data store.
/// </summary>
public class EntityNotFoundException : DomainException
{
    public Type EntityType { get; }
    public object EntityId { get; }

    /// <summary>
    /// Builds the message from the type name, so an EntityType of Order with id 42 gives "Order
    /// with ID '42' was not found."
    /// </summary>
    public EntityNotFoundException(Type entityType, object entityId)
        : base($"{entityType.Name} with ID '{entityId}' was not found.")
    {
        EntityType = entityType;
        EntityId = entityId;
    }
}
