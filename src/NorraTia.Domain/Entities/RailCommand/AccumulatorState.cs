namespace NorraTia.Domain.Entities.RailCommand;

using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Universal accumulator entity. Holds a running value (counter, gauge,
/// timer, or feedback signal) that yard logic, event triggers, and reports can read.
/// 
/// Four scopes: EntityScoped (per track/switch/train), LayoutScoped (per layout),
/// CarrierScoped (per carrier), NetworkScoped (global). The (OrganizationId, Scope, EntityId, Key)
/// tuple is the runtime lookup key.
/// </summary>
public class AccumulatorState : BaseEntity
{
    /// <summary>
    /// Stored trimmed; together with organization, scope and entity this forms the lookup key, so
    /// callers must trim before searching.
    /// </summary>
    public string Key { get; private set; } = string.Empty;
    public Guid? OrganizationId { get; private set; }
    public AccumulatorScope Scope { get; private set; }
    public Guid? EntityId { get; private set; }
    public string? EntityType { get; private set; }
    public Guid? LayoutId { get; private set; }
    public Guid? CarrierId { get; private set; }
    /// <summary>
    /// Decimal keeps counter increments exact, e.g. ten adds of 0.1 give exactly 1.0.
    /// </summary>
    public decimal Value { get; private set; }
    /// <summary>
    /// Simulation time is kept apart from UpdatedAt, which always holds wall-clock UTC.
    /// </summary>
    public DateTime LastUpdatedSimTime { get; private set; }
    public string? HistoryJson { get; private set; }

    private AccumulatorState() { }

    /// <summary>
    /// Creates a new entity-scoped accumulator (per track/switch/train/industry/spur/siding).
    /// </summary>
    public static AccumulatorState CreateEntityScoped(
        string key,
        string entityType,
        Guid entityId,
        decimal initialValue,
        DateTime simTime,
        Guid? organizationId = null)
    {
        ValidateKey(key);
        if (string.IsNullOrWhiteSpace(entityType))
            throw new ArgumentException("entityType is required for an entity-scoped accumulator", nameof(entityType));
        return new AccumulatorState
        {
            Key = key.Trim(),
            Scope = AccumulatorScope.Entity,
            EntityType = entityType.Trim(),
            EntityId = entityId,
            Value = initialValue,
            LastUpdatedSimTime = simTime,
            OrganizationId = organizationId
        };
    }

    /// <summary>
    /// Creates a new layout-scoped accumulator.
    /// </summary>
    public static AccumulatorState CreateLayoutScoped(
        string key,
        Guid layoutId,
        decimal initialValue,
        DateTime simTime,
        Guid? organizationId = null)
    {
        ValidateKey(key);
        return new AccumulatorState
        {
            Key = key.Trim(),
            Scope = AccumulatorScope.Layout,
            LayoutId = layoutId,
            Value = initialValue,
            LastUpdatedSimTime = simTime,
            OrganizationId = organizationId
        };
    }

    /// <summary>
    /// Creates a new carrier-scoped accumulator (per-carrier performance / per-line KPI).
    /// Populates the CarrierId foreign key directly.
    /// </summary>
    public static AccumulatorState CreateCarrierScoped(
        string key,
        Guid carrierId,
        decimal initialValue,
        DateTime simTime,
        Guid? organizationId = null)
    {
        ValidateKey(key);
        return new AccumulatorState
        {
            Key = key.Trim(),
            Scope = AccumulatorScope.Carrier,
            CarrierId = carrierId,
            Value = initialValue,
            LastUpdatedSimTime = simTime,
            OrganizationId = organizationId
        };
    }

    /// <summary>
    /// Creates a new network-scoped accumulator (global).
    /// </summary>
    public static AccumulatorState CreateNetworkScoped(
        string key,
        decimal initialValue,
        DateTime simTime,
        Guid? organizationId = null)
    {
        ValidateKey(key);
        return new AccumulatorState
        {
            Key = key.Trim(),
            Scope = AccumulatorScope.Network,
            Value = initialValue,
            LastUpdatedSimTime = simTime,
            OrganizationId = organizationId
        };
    }

    /// <summary>
    /// Sets the accumulator to an absolute value.
    /// </summary>
    public void SetValue(decimal value, DateTime simTime)
    {
        Value = value;
        LastUpdatedSimTime = simTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Adds a delta to the accumulator value. Used for counter increments/decrements.
    /// </summary>
    public void Add(decimal delta, DateTime simTime)
    {
        Value += delta;
        LastUpdatedSimTime = simTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Resets the accumulator to zero. Used for timer resets and feedback-clear.
    /// </summary>
    public void Reset(DateTime simTime)
    {
        Value = 0m;
        LastUpdatedSimTime = simTime;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records a history snapshot (JSON blob) for telemetry / debugging.
    /// </summary>
    public void RecordHistory(string historyJson)
    {
        HistoryJson = historyJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The length limit applies after trimming, so 205 characters with 10 spaces of padding pass.
    /// </summary>
    private static void ValidateKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Accumulator key is required", nameof(key));
        if (key.Trim().Length > 200)
            throw new ArgumentException("Accumulator key must be <= 200 chars", nameof(key));
    }
}
