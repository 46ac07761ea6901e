namespace NorraTia.Application.Interfaces;

#region Enumerations

/// <summary>
/// The types of objects that can be inspected.
/// </summary>
public enum InspectableObjectType
{
    Train,
    Block,
    Turnout,
    Signal,
    Facility,
    Sensor,
    /// <summary>
    /// Variable is pinned to 7, so the value 6 is unused and the members before it take 0 to 5.
    /// </summary>
    Variable = 7
}

/// <summary>
/// The diff type for comparing objects.
/// </summary>
public enum DiffType
{
    Modified,
    Added,
    Removed
}

#endregion

#region Inspection Results

/// <summary>
/// An inspected property with its current value, type metadata, and default.
/// </summary>
public class InspectedProperty
{
    public required string Name { get; init; }
    public object? Value { get; init; }
    public object? DefaultValue { get; init; }
    public string Category { get; init; } = "General";
    public string ValueType { get; init; } = "string";
    /// <summary>
    /// Compares by string form, so a boxed int 0 and a boxed long 0 count as equal. A null value
    /// against a null default is unmodified. A property with no default is modified whenever its
    /// value is non-null.
    /// </summary>
    public bool IsModified => !Equals(Value?.ToString(), DefaultValue?.ToString());
    public bool IsReadOnly { get; init; }
}

/// <summary>
/// A concrete train ID and optional display name pair, used for batch consist lookups.
/// </summary>
public record BatchTrainRef(string TrainId, string? DisplayName = null);

/// <summary>
/// Result of inspecting an object at a point in time.
/// </summary>
public class ObjectInspection
{
    public required string ObjectId { get; init; }
    public required InspectableObjectType Type { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public List<InspectedProperty> Properties { get; init; } = [];

    /// <summary>
    /// Returns the first property with that exact, case-sensitive name. Null means either an absent
    /// property or a null value; the two can't be told apart.
    /// </summary>
    public object? GetValue(string propertyName)
        => Properties.FirstOrDefault(p => p.Name == propertyName)?.Value;

    public IReadOnlyList<InspectedProperty> GetModifiedProperties()
        => Properties.Where(p => p.IsModified).ToList();

    public IReadOnlyList<InspectedProperty> GetByCategory(string category)
        => Properties.Where(p => p.Category == category).ToList();
}

/// <summary>
/// Comparison diff between two inspections or a snapshot and live state.
/// </summary>
public class PropertyDiff
{
    public required string PropertyName { get; init; }
    public object? Value1 { get; init; }
    public object? Value2 { get; init; }
    public DiffType DiffType { get; init; }
    public string? Category { get; init; }
}

/// <summary>
/// Result of comparing two objects.
/// </summary>
public class ObjectComparison
{
    public required string ObjectId1 { get; init; }
    public required string ObjectId2 { get; init; }
    public string DisplayName1 { get; init; } = string.Empty;
    public string DisplayName2 { get; init; } = string.Empty;
    public InspectableObjectType Type { get; init; }
    public List<PropertyDiff> Differences { get; init; } = [];
    public int TotalProperties { get; init; }

    /// <summary>
    /// True when no property differs. The count of properties compared is kept separately in
    /// TotalProperties.
    /// </summary>
    public bool IsIdentical => Differences.Count == 0;
    public int ModifiedCount => Differences.Count(d => d.DiffType == DiffType.Modified);
    public int AddedCount => Differences.Count(d => d.DiffType == DiffType.Added);
    public int RemovedCount => Differences.Count(d => d.DiffType == DiffType.Removed);

    /// <summary>
    /// Diffs of type Added and Removed never carry a Category, so this only finds Modified entries.
    /// </summary>
    public IReadOnlyList<PropertyDiff> GetByCategory(string category)
        => Differences.Where(d => d.Category == category).ToList();
}

#endregion

#region Snapshot & Watch

/// <summary>
/// Historical snapshot of an object's state for time-travel comparison.
/// </summary>
public class ObjectSnapshot
{
    /// <summary>
    /// A new id is made per instance. This id is what CompareWithSnapshot looks up.
    /// </summary>
    public Guid SnapshotId { get; init; } = Guid.NewGuid();
    public required string ObjectId { get; init; }
    public InspectableObjectType Type { get; init; }
    /// <summary>
    /// Set when the object is built, in UTC. The timestamp in the default label is taken at about
    /// the same moment.
    /// </summary>
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Holds property name to raw value. The values are not deep-copied, so a mutable value shared
    /// with live state can change after capture.
    /// </summary>
    public Dictionary<string, object?> Properties { get; init; } = [];
    public string? Label { get; init; }
}

/// <summary>
/// Event fired when a watched property changes.
/// </summary>
public class PropertyChange
{
    public required string ObjectId { get; init; }
    public required string PropertyName { get; init; }
    public object? OldValue { get; init; }
    public object? NewValue { get; init; }
    public DateTime ChangedAtUtc { get; init; } = DateTime.UtcNow;
}

#endregion

#region Service Contract

/// <summary>
/// Service for inspecting objects, comparing state, and taking snapshots.
/// </summary>
public interface IObjectInspectorService
{
    /// <summary>
    /// Inspect an object's current state and return all properties.
    /// </summary>
    ObjectInspection Inspect(Guid layoutId, string objectId, InspectableObjectType type);

    /// <summary>
    /// Compare two objects of the same type and return differences.
    /// </summary>
    ObjectComparison Compare(
        Guid layoutId,
        string objectId1,
        string objectId2,
        InspectableObjectType type);

    /// <summary>
    /// Compare an object's current state against its saved configuration (defaults).
    /// </summary>
    IReadOnlyList<PropertyDiff> GetChangesFromDefault(
        Guid layoutId,
        string objectId,
        InspectableObjectType type);

    /// <summary>
    /// Take a snapshot of an object's current state for later comparison.
    /// </summary>
    Guid TakeSnapshot(Guid layoutId, string objectId, InspectableObjectType type, string? label = null);

    /// <summary>
    /// Compare an object's live state to a previous snapshot.
    /// </summary>
    ObjectComparison CompareWithSnapshot(
        Guid layoutId,
        string objectId,
        InspectableObjectType type,
        Guid snapshotId);

    /// <summary>
    /// Get all snapshots for an object.
    /// </summary>
    IReadOnlyList<ObjectSnapshot> GetSnapshots(Guid layoutId, string objectId);

    /// <summary>
    /// Watch a specific property for live changes. Returns a watch ID to unsubscribe.
    /// </summary>
    Guid WatchProperty(
        Guid layoutId,
        string objectId,
        InspectableObjectType type,
        string propertyName,
        Action<PropertyChange> onChange);

    /// <summary>
    /// Stop watching a specific property.
    /// </summary>
    void UnwatchProperty(Guid watchId);

    /// <summary>
    /// Process all active property watches and fire change events.
    /// Call this from a background timer or the simulation engine's update loop.
    /// </summary>
    void ProcessWatches(Guid layoutId);
}

#endregion
