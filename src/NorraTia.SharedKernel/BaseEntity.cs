namespace NorraTia.SharedKernel;

/// <summary>
/// Base class of every persisted entity: the key, the public id, the audit and soft-delete
/// columns, and the domain events raised until the next save.
/// </summary>
public abstract class BaseEntity
{
    private readonly List<IDomainEvent> _domainEvents = new();

    /// <summary>
    /// Primary key, given to each new instance at construction (a <see cref="SequentialGuid"/>);
    /// <see cref="OverrideId"/> or the persistence layer replaces it.
    /// </summary>
    public Guid Id { get; protected set; } = SequentialGuid.NewGuid();

    /// <summary>
    /// Identifier for external use (26-character ULID unless the entity sets its own).
    /// </summary>
    public string PublicId { get; protected set; } = Ulid.NewUlid().ToString();

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime? DeletedAt { get; set; }
    public string? DeletedBy { get; set; }

    /// <summary>
    /// True once <see cref="DeletedAt"/> is set (soft delete).
    /// </summary>
    public bool IsDeleted => DeletedAt.HasValue;

    /// <summary>
    /// Events raised by this entity since they were last cleared.
    /// </summary>
    public IReadOnlyCollection<IDomainEvent> DomainEvents => _domainEvents.AsReadOnly();

    /// <summary>
    /// Sets the key (and the public id when one is given) to a known value.
    /// </summary>
    public void OverrideId(Guid id, string? publicId = null)
    {
        Id = id;
        if (publicId is not null)
        {
            PublicId = publicId;
        }
    }

    protected void AddDomainEvent(IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);

    public void ClearDomainEvents() => _domainEvents.Clear();
}
