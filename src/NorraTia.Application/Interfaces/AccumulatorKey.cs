/*
 * Identifies one named accumulator value and the scope it belongs to: entity, layout, carrier or
 * network. Instances come only from the four factory methods. Each factory fills just the
 * identifier for its scope and leaves the others null. Because this is a record, two keys are
 * equal only when Key, Scope and all four identifiers match.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

public sealed record AccumulatorKey
{
    private AccumulatorKey(string key, AccumulatorScope scope,
        string? entityType, Guid? entityId, Guid? layoutId, Guid? carrierId)
    {
        // A blank key is rejected before trimming, so the stored Key is never empty; " miles " and
        // "miles" become the same key.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Accumulator key is required", nameof(key));

        Key = key.Trim();
        Scope = scope;
        EntityType = entityType;
        EntityId = entityId;
        LayoutId = layoutId;
        CarrierId = carrierId;
    }

    public string Key { get; }
    public AccumulatorScope Scope { get; }
    public string? EntityType { get; }
    public Guid? EntityId { get; }
    public Guid? LayoutId { get; }
    public Guid? CarrierId { get; }

    /// <summary>
    /// Both the type and the id are required. The type is trimmed so that stray spaces do not
    /// produce a separate key.
    /// </summary>
    public static AccumulatorKey Entity(string entityType, Guid entityId, string key)
    {
        if (string.IsNullOrWhiteSpace(entityType))
            throw new ArgumentException("entityType is required for an Entity-scoped key", nameof(entityType));
        if (entityId == Guid.Empty)
            throw new ArgumentException("entityId is required for an Entity-scoped key", nameof(entityId));
        return new AccumulatorKey(key, AccumulatorScope.Entity, entityType.Trim(), entityId, null, null);
    }

    public static AccumulatorKey Layout(Guid layoutId, string key)
    {
        if (layoutId == Guid.Empty)
            throw new ArgumentException("layoutId is required for a Layout-scoped key", nameof(layoutId));
        return new AccumulatorKey(key, AccumulatorScope.Layout, null, null, layoutId, null);
    }

    public static AccumulatorKey Carrier(Guid carrierId, string key)
    {
        if (carrierId == Guid.Empty)
            throw new ArgumentException("carrierId is required for a Carrier-scoped key", nameof(carrierId));
        return new AccumulatorKey(key, AccumulatorScope.Carrier, null, null, null, carrierId);
    }

    /// <summary>
    /// No identifier is stored, so every Network key with the same trimmed text is equal.
    /// </summary>
    public static AccumulatorKey Network(string key) =>
        new(key, AccumulatorScope.Network, null, null, null, null);
}
