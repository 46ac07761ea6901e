namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for comparing and contrasting selected objects during simulation
/// Provides detailed property inspection and side-by-side comparison
/// </summary>
public interface IObjectInspectorService
{
    /// <summary>
    /// Inspect a layout object and get detailed information
    /// </summary>
    /// <param name="layoutId">Layout ID where the object exists</param>
    /// <param name="objectId">Object ID (engine, car, turnout, etc.)</param>
    /// <param name="type">Type of object to inspect</param>
    /// <returns>Object inspection with all properties</returns>
    ObjectInspection Inspect(Guid layoutId, string objectId, InspectableObjectType type);

    /// <summary>
    /// Compare two objects side-by-side
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="objectId1">First object ID</param>
    /// <param name="objectId2">Second object ID</param>
    /// <param name="type">Type of objects to compare</param>
    /// <returns>Comparison showing differences between the two objects</returns>
    ObjectComparison Compare(Guid layoutId, string objectId1, string objectId2, InspectableObjectType type);

    /// <summary>
    /// Get changed properties of an object from default values
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="objectId">Object ID</param>
    /// <param name="type">Type of object</param>
    /// <returns>List of properties that differ from defaults</returns>
    IReadOnlyList<PropertyDiff> GetChangesFromDefault(Guid layoutId, string objectId, InspectableObjectType type);

    /// <summary>
    /// Take a snapshot of current object state for later comparison
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="objectId">Object ID</param>
    /// <param name="type">Type of object</param>
    /// <param name="label">Optional label for snapshot identification</param>
    /// <returns>Snapshot ID that can be used later for comparison</returns>
    Guid TakeSnapshot(Guid layoutId, string objectId, InspectableObjectType type, string? label = null);

    /// <summary>
    /// Compare current object state with a previously taken snapshot
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="objectId">Object ID</param>
    /// <param name="type">Type of object</param>
    /// <param name="snapshotId">Snapshot to compare against</param>
    /// <returns>Comparison showing what changed since snapshot</returns>
    ObjectComparison CompareWithSnapshot(Guid layoutId, string objectId, InspectableObjectType type, Guid snapshotId);

    /// <summary>
    /// Get all snapshots for an object
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="objectId">Object ID</param>
    /// <returns>List of snapshots for the object</returns>
    IReadOnlyList<ObjectSnapshot> GetSnapshots(Guid layoutId, string objectId);

    /// <summary>
    /// Watch for changes on a specific property
    /// </summary>
    /// <param name="layoutId">Layout ID</param>
    /// <param name="objectId">Object ID</param>
    /// <param name="type">Type of object</param>
    /// <param name="propertyName">Property to watch</param>
    /// <param name="onChange">Callback when watched property changes</param>
    /// <returns>Watch ID for unregistration</returns>
    Guid WatchProperty(Guid layoutId, string objectId, InspectableObjectType type,
                       string propertyName, Action<PropertyChange> onChange);

    /// <summary>
    /// Unwatch a property
    /// </summary>
    /// <param name="watchId">Watch ID returned from WatchProperty</param>
    void UnwatchProperty(Guid watchId);

    /// <summary>
    /// Evaluate all active watches and trigger callbacks if properties changed
    /// </summary>
    /// <param name="layoutId">Layout ID to evaluate watches for</param>
    void ProcessWatches(Guid layoutId);
}
