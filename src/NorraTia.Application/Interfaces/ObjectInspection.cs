/*
 * Data holders for object inspection: one object's property listing, a property-by-property
 * comparison of two objects, a labelled snapshot of property values, and a record of one
 * property's old and new value. The types hold no shared state and call nothing; only the modified
 * flag and the difference count are computed.
 */
namespace NorraTia.Application.Interfaces
{
    public class ObjectInspection
    {
        public string ObjectId { get; init; } = string.Empty;
        public InspectableObjectType Type { get; init; }
        public string? DisplayName { get; init; }
        public DateTime InspectedAtUtc { get; init; } = DateTime.UtcNow;
        public List<InspectedProperty> Properties { get; init; } = new();
    }

    public class InspectedProperty
    {
        public string Name { get; init; } = string.Empty;
        public string? Category { get; init; }
        public object? Value { get; init; }
        public string ValueType { get; init; } = "string";
        public object? DefaultValue { get; init; }
        /// <summary>
        /// Compares the string forms, so an int 5 against a default of "5" counts as unmodified,
        /// and both null counts as unmodified, but null against an empty string counts as modified.
        /// </summary>
        public bool IsModified => Value?.ToString() != DefaultValue?.ToString();
        public bool IsReadOnly { get; init; }
    }

    public class ObjectComparison
    {
        public string ObjectId1 { get; init; } = string.Empty;
        public string ObjectId2 { get; init; } = string.Empty;
        public string? DisplayName1 { get; init; }
        public string? DisplayName2 { get; init; }
        public InspectableObjectType Type { get; init; }
        public List<PropertyDiff> Differences { get; init; } = new();
        public int TotalProperties { get; init; }
        /// <summary>
        /// Read from the list on each access, so it cannot drift from Differences; TotalProperties
        /// is set separately.
        /// </summary>
        public int DiffCount => Differences.Count;
    }

    public class PropertyDiff
    {
        public string PropertyName { get; init; } = string.Empty;
        public string? Category { get; init; }
        public object? Value1 { get; init; }
        public object? Value2 { get; init; }
        public DiffType DiffType { get; init; }
    }

    public class ObjectSnapshot
    {
        /// <summary>
        /// Each instance gets a new identifier unless its initializer supplies one.
        /// </summary>
        public Guid SnapshotId { get; init; } = Guid.NewGuid();
        public string ObjectId { get; init; } = string.Empty;
        public InspectableObjectType Type { get; init; }
        public DateTime TakenAtUtc { get; init; } = DateTime.UtcNow;
        public Dictionary<string, object?> Properties { get; init; } = new();
        public string? Label { get; init; }
    }

    public class PropertyChange
    {
        public string ObjectId { get; init; } = string.Empty;
        public string PropertyName { get; init; } = string.Empty;
        public object? OldValue { get; init; }
        public object? NewValue { get; init; }
        public DateTime ChangedAtUtc { get; init; } = DateTime.UtcNow;
    }
}
