/*
 * Reads live object state from the simulation engine, the facility service and the variables
 * service, and turns it into flat lists of named properties. Inspect is the single entry point for
 * every other operation: comparisons, default diffs, snapshots and watches all call it and then
 * work on property names and values. Snapshots and watches live only in memory in two concurrent
 * dictionaries shared by all callers. Values are compared by their ToString text throughout, so an
 * int 2 and a string "2" count as equal. ProcessWatches must be called repeatedly by the host for
 * watch callbacks to fire.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Service for inspecting objects, comparing state, and taking snapshots.
/// Supports trains, blocks, turnouts, signals, facilities, and variables.
/// </summary>
public class ObjectInspectorService : IObjectInspectorService
{
    private readonly ILogger<ObjectInspectorService> _logger;
    private readonly ISimulationEngine _simulationEngine;
    private readonly IFacilityService _facilityService;
    private readonly IVariablesAndMacrosService _variablesService;

    /// <summary>
    /// Snapshots are indexed by layout ID, then by object ID, and each entry holds a list ordered
    /// oldest first. The inner lists are plain List instances, so every read and write of a list
    /// happens under a lock on that list.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid,
        System.Collections.Concurrent.ConcurrentDictionary<string, List<ObjectSnapshot>>> _snapshots = new();

    /// <summary>
    /// Every active watch across all layouts, keyed by the watch ID returned from WatchProperty;
    /// ProcessWatches filters this set by layout.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid,
        PropertyWatch> _watches = new();

    public ObjectInspectorService(
        ILogger<ObjectInspectorService> logger,
        ISimulationEngine simulationEngine,
        IFacilityService facilityService,
        IVariablesAndMacrosService variablesService)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
        _facilityService = facilityService;
        _variablesService = variablesService;
    }

    #region Inspection

    public ObjectInspection Inspect(Guid layoutId, string objectId, InspectableObjectType type)
    {
        // Sensor, and any value not listed here, produces an empty property list instead of an
        // exception, so the comparison and snapshot methods simply see no properties.
        var properties = type switch
        {
            InspectableObjectType.Train => InspectTrain(layoutId, objectId),
            InspectableObjectType.Block => InspectBlock(layoutId, objectId),
            InspectableObjectType.Turnout => InspectTurnout(layoutId, objectId),
            InspectableObjectType.Signal => InspectSignal(layoutId, objectId),
            InspectableObjectType.Facility => InspectFacility(layoutId, objectId),
            InspectableObjectType.Variable => InspectVariable(layoutId, objectId),
            _ => []
        };

        // The display name is looked up separately from the property list, so an object that is
        // not found still gets its raw ID as its name.
        var displayName = GetDisplayName(layoutId, objectId, type);

        return new ObjectInspection
        {
            ObjectId = objectId,
            Type = type,
            DisplayName = displayName,
            Properties = properties
        };
    }

    #endregion

    #region Comparison

    public ObjectComparison Compare(
        Guid layoutId,
        string objectId1,
        string objectId2,
        InspectableObjectType type)
    {
        var insp1 = Inspect(layoutId, objectId1, type);
        var insp2 = Inspect(layoutId, objectId2, type);

        // ToDictionary throws on a repeated name; the inspectors keep names unique within one
        // object, and facility parameters carry a "Param:" prefix that none of the fixed names
        // use.
        var props1 = insp1.Properties.ToDictionary(p => p.Name, p => p.Value);
        var props2 = insp2.Properties.ToDictionary(p => p.Name, p => p.Value);

        // Keys that exist on both objects appear once, so TotalProperties counts the property
        // names of both objects together rather than adding the two counts.
        var allKeys = props1.Keys.Union(props2.Keys).Distinct();
        var diffs = new List<PropertyDiff>();

        foreach (var key in allKeys)
        {
            var hasA = props1.TryGetValue(key, out var val1);
            var hasB = props2.TryGetValue(key, out var val2);

            if (hasA && hasB)
            {
                // Matching by text means null against null is equal but null against an empty
                // string is not. For example, CurrentSpeed 0 and 0 give no diff, and 0 and 15 give
                // a Modified entry.
                if (!Equals(val1?.ToString(), val2?.ToString()))
                {
                    diffs.Add(new PropertyDiff
                    {
                        PropertyName = key,
                        Value1 = val1,
                        Value2 = val2,
                        DiffType = DiffType.Modified,
                        Category = insp1.Properties.FirstOrDefault(p => p.Name == key)?.Category
                    });
                }
            }
            else if (hasA)
            {
                // Present only on the first object, so it is reported as Removed when going from
                // object 1 to object 2.
                diffs.Add(new PropertyDiff
                {
                    PropertyName = key,
                    Value1 = val1,
                    DiffType = DiffType.Removed
                });
            }
            else
            {
                // Reached only when the key exists on the second object alone, because the key
                // came from one of the two dictionaries.
                diffs.Add(new PropertyDiff
                {
                    PropertyName = key,
                    Value2 = val2,
                    DiffType = DiffType.Added
                });
            }
        }

        return new ObjectComparison
        {
            ObjectId1 = objectId1,
            ObjectId2 = objectId2,
            DisplayName1 = insp1.DisplayName,
            DisplayName2 = insp2.DisplayName,
            Type = type,
            Differences = diffs,
            TotalProperties = allKeys.Count()
        };
    }

    public IReadOnlyList<PropertyDiff> GetChangesFromDefault(
        Guid layoutId,
        string objectId,
        InspectableObjectType type)
    {
        var inspection = Inspect(layoutId, objectId, type);

        // IsModified compares value and default as text, so a property declared without a default
        // counts as changed whenever its value is not null. For example, CurrentBlockId "B4"
        // against a null default is reported, while MaxSpeedMph 60 against the default 60 is not.
        return inspection.Properties
            .Where(p => p.IsModified)
            .Select(p => new PropertyDiff
            {
                PropertyName = p.Name,
                Value1 = p.DefaultValue,
                Value2 = p.Value,
                DiffType = DiffType.Modified,
                Category = p.Category
            })
            .ToList();
    }

    #endregion

    #region Snapshots

    public Guid TakeSnapshot(Guid layoutId, string objectId, InspectableObjectType type, string? label = null)
    {
        var inspection = Inspect(layoutId, objectId, type);

        // CapturedAtUtc and SnapshotId come from the ObjectSnapshot initializers, and the default
        // label is formatted separately from a second read of the clock.
        var snapshot = new ObjectSnapshot
        {
            ObjectId = objectId,
            Type = type,
            Label = label ?? $"Snapshot at {DateTime.UtcNow:HH:mm:ss}",
            Properties = inspection.Properties.ToDictionary(p => p.Name, p => p.Value)
        };

        // GetOrAdd creates the per-layout and per-object containers on first use, so concurrent
        // first snapshots of the same object end up sharing one list.
        var layoutSnapshots = _snapshots.GetOrAdd(layoutId, _ => new());
        var objectSnapshots = layoutSnapshots.GetOrAdd(objectId, _ => new());

        lock (objectSnapshots)
        {
            objectSnapshots.Add(snapshot);

            // Keep only the last 50 snapshots per object
            if (objectSnapshots.Count > 50)
            {
                // The cap is checked after adding, so the 51st snapshot evicts the oldest one at
                // index 0 and the list stays at 50.
                objectSnapshots.RemoveAt(0);
            }
        }

        return snapshot.SnapshotId;
    }

    public ObjectComparison CompareWithSnapshot(
        Guid layoutId,
        string objectId,
        InspectableObjectType type,
        Guid snapshotId)
    {
        var current = Inspect(layoutId, objectId, type);
        // The snapshot is searched for only under the same layout and object ID, so an ID taken
        // for another object returns null here.
        var snapshot = GetSnapshotById(layoutId, objectId, snapshotId);

        if (snapshot is null)
        {
            // An unknown snapshot produces a comparison with no differences and TotalProperties 0,
            // which reports IsIdentical as true.
            return new ObjectComparison
            {
                ObjectId1 = objectId,
                ObjectId2 = "snapshot",
                Type = type,
                Differences = []
            };
        }

        var props1 = current.Properties.ToDictionary(p => p.Name, p => p.Value);
        // The snapshot stores only names and values, so none of the diffs built below carry a
        // category.
        var props2 = snapshot.Properties;

        var allKeys = props1.Keys.Union(props2.Keys).Distinct();
        var diffs = new List<PropertyDiff>();

        foreach (var key in allKeys)
        {
            var hasLive = props1.TryGetValue(key, out var liveVal);
            var hasSnap = props2.TryGetValue(key, out var snapVal);

            if (hasLive && hasSnap)
            {
                if (!Equals(liveVal?.ToString(), snapVal?.ToString()))
                {
                    // The order is reversed compared with the variables: Value1 holds the snapshot
                    // value and Value2 the live value, which matches ObjectId1 being the snapshot.
                    diffs.Add(new PropertyDiff
                    {
                        PropertyName = key,
                        Value1 = snapVal,
                        Value2 = liveVal,
                        DiffType = DiffType.Modified
                    });
                }
            }
            else if (hasLive && !hasSnap)
            {
                // A property that exists now but was not captured in the snapshot is Added, and
                // one captured but no longer present is Removed.
                diffs.Add(new PropertyDiff
                {
                    PropertyName = key,
                    Value2 = liveVal,
                    DiffType = DiffType.Added
                });
            }
            else if (!hasLive && hasSnap)
            {
                diffs.Add(new PropertyDiff
                {
                    PropertyName = key,
                    Value1 = snapVal,
                    DiffType = DiffType.Removed
                });
            }
        }

        return new ObjectComparison
        {
            ObjectId1 = "snapshot:" + snapshot.Label,
            ObjectId2 = objectId,
            DisplayName1 = "Snapshot: " + snapshot.Label,
            DisplayName2 = current.DisplayName,
            Type = type,
            Differences = diffs,
            TotalProperties = allKeys.Count()
        };
    }

    public IReadOnlyList<ObjectSnapshot> GetSnapshots(Guid layoutId, string objectId)
    {
        if (_snapshots.TryGetValue(layoutId, out var layoutSnaps)
            && layoutSnaps.TryGetValue(objectId, out var snaps))
        {
            lock (snaps)
            {
                // Returns a copy made under the lock, so callers can enumerate it while
                // TakeSnapshot keeps adding and evicting.
                return snaps.ToList();
            }
        }

        return [];
    }

    #endregion

    #region Live Watching

    public Guid WatchProperty(
        Guid layoutId,
        string objectId,
        InspectableObjectType type,
        string propertyName,
        Action<PropertyChange> onChange)
    {
        var watchId = Guid.NewGuid();
        // The baseline is read at registration, so the first ProcessWatches call reports only
        // changes made after the watch was created. A property name that is not found yields a
        // null baseline.
        var initialInspection = Inspect(layoutId, objectId, type);
        var initialValue = initialInspection.Properties
            .FirstOrDefault(p => p.Name == propertyName)?.Value;

        // Each call creates a new watch, so watching the same property twice creates two
        // independent callbacks.
        _watches[watchId] = new PropertyWatch
        {
            WatchId = watchId,
            LayoutId = layoutId,
            ObjectId = objectId,
            Type = type,
            PropertyName = propertyName,
            LastKnownValue = initialValue,
            OnChange = onChange
        };

        return watchId;
    }

    public void UnwatchProperty(Guid watchId)
    {
        _watches.TryRemove(watchId, out _);
    }

    public void ProcessWatches(Guid layoutId)
    {
        // Each watch re-inspects its whole object, so the cost grows with the number of watches
        // even when several target the same object.
        foreach (var watch in _watches.Values.Where(w => w.LayoutId == layoutId))
        {
            try
            {
                var inspection = Inspect(layoutId, watch.ObjectId, watch.Type);
                var currentProp = inspection.Properties.FirstOrDefault(p => p.Name == watch.PropertyName);
                var currentValue = currentProp?.Value;

                // A property that disappears counts as a change to null, and one that appears
                // counts as a change from null.
                if (!Equals(currentValue?.ToString(), watch.LastKnownValue?.ToString()))
                {
                    watch.OnChange(new PropertyChange
                    {
                        ObjectId = watch.ObjectId,
                        PropertyName = watch.PropertyName,
                        OldValue = watch.LastKnownValue,
                        NewValue = currentValue
                    });

                    // The baseline is updated only after the callback returns. If the callback
                    // throws, the same change is reported again on the next pass.
                    watch.LastKnownValue = currentValue;
                }
            }
            catch (Exception ex)
            {
                // A failure in one watch, whether from the inspection or from the callback, is
                // logged and skipped so that the remaining watches still run.
                _logger.LogDebug(ex, "Error processing watch {WatchId}", watch.WatchId);
            }
        }
    }

    #endregion

    #region Object-Specific Inspection Logic

    private List<InspectedProperty> InspectTrain(Guid layoutId, string objectId)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state is null) return [];

        // A GUID-shaped ID matches the train's Id, and any other string matches by Name, taking
        // the first train with that name.
        var train = Guid.TryParse(objectId, out var trainId)
            ? state.VirtualTrains.FirstOrDefault(t => t.Id == trainId)
            : state.VirtualTrains.FirstOrDefault(t => t.Name == objectId);

        if (train is null) return [];

        // Defaults are the values used by GetChangesFromDefault and IsModified. For example,
        // MaxSpeedMph 80 against the default 60 shows as modified, and so does any non-null
        // DccAddress, because it has no default.
        return new List<InspectedProperty>
        {
            Prop("Id", "Identity", "Guid", train.Id, readOnly: true),
            Prop("Name", "Identity", "string", train.Name, defaultValue: "Train"),
            Prop("CurrentBlockId", "Position", "string", train.CurrentBlockId),
            Prop("CurrentSpeed", "Speed", "int", train.CurrentSpeed, defaultValue: 0),
            Prop("TargetSpeed", "Speed", "int", train.TargetSpeed, defaultValue: 0),
            Prop("MaxSpeedMph", "Speed", "int", train.MaxSpeedMph, defaultValue: 60),
            Prop("Direction", "Movement", "TrainDirection", train.Direction.ToString(), defaultValue: "Forward"),
            Prop("AccelerationRate", "Movement", "decimal", train.AccelerationRate, defaultValue: 2.0m),
            Prop("DecelerationRate", "Movement", "decimal", train.DecelerationRate, defaultValue: 3.0m),
            Prop("DccAddress", "DCC", "int?", train.DccAddress),
            Prop("TrainType", "Classification", "string", train.TrainType),
            Prop("Tags", "Classification", "string", train.Tags),
            Prop("ConsistCarCount", "Consist", "int", train.ConsistCarIds.Count, defaultValue: 0, readOnly: true),
        };
    }

    private List<InspectedProperty> InspectBlock(Guid layoutId, string objectId)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state is null) return [];

        // Occupancy comes from the state's own check, and the occupying train is the first train
        // whose CurrentBlockId equals this block, so the two values come from separate lookups.
        var isOccupied = state.IsBlockOccupied(objectId);
        state.VirtualBlockStates.TryGetValue(objectId, out var blockState);
        // A block with no entry in VirtualBlockStates reports as not reserved, with a null route
        // and zero progress.
        var isReserved = blockState?.IsReserved ?? false;

        var train = state.VirtualTrains.FirstOrDefault(t => t.CurrentBlockId == objectId);

        return new List<InspectedProperty>
        {
            Prop("BlockId", "Identity", "string", objectId, readOnly: true),
            Prop("IsOccupied", "State", "bool", isOccupied, defaultValue: false, readOnly: true),
            Prop("IsReserved", "State", "bool", isReserved, defaultValue: false, readOnly: true),
            Prop("ReservedByRouteId", "State", "Guid?", blockState?.ReservedByRouteId, readOnly: true),
            Prop("OccupyingTrainId", "State", "Guid?", train?.Id, readOnly: true),
            Prop("OccupyingTrainName", "State", "string", train?.Name, readOnly: true),
            Prop("TrainProgress", "State", "float", blockState?.TrainProgress ?? 0f, defaultValue: 0f, readOnly: true),
        };
    }

    private List<InspectedProperty> InspectTurnout(Guid layoutId, string objectId)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state is null) return [];

        // The position comes from the simulation state alone and is reported as the enum text,
        // which is compared with "Normal" for IsModified.
        var simState = state.GetSimulationTurnoutState(objectId);

        return new List<InspectedProperty>
        {
            Prop("TurnoutId", "Identity", "string", objectId, readOnly: true),
            Prop("Position", "State", "SimulationTurnoutState", simState.ToString(), defaultValue: "Normal"),
        };
    }

    private List<InspectedProperty> InspectSignal(Guid layoutId, string objectId)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state is null) return [];

        // The aspect is stored as text so that it compares with the "Red" default under the
        // ToString rule.
        var aspect = state.GetSignalAspect(objectId);
        var isFleetLocked = state.IsFleetLocked(objectId);
        var isApproachLocked = state.IsApproachLocked(objectId);

        return new List<InspectedProperty>
        {
            Prop("SignalId", "Identity", "string", objectId, readOnly: true),
            Prop("Aspect", "State", "SignalAspect", aspect.ToString(), defaultValue: "Red"),
            Prop("IsFleetLocked", "CTC", "bool", isFleetLocked, defaultValue: false),
            Prop("IsApproachLocked", "CTC", "bool", isApproachLocked, defaultValue: false, readOnly: true),
        };
    }

    private List<InspectedProperty> InspectFacility(Guid layoutId, string objectId)
    {
        // Facilities are matched only by Id, so a name or any other string that is not a GUID
        // yields no properties.
        if (!Guid.TryParse(objectId, out var facilityId)) return [];

        var facilities = _facilityService.GetFacilities(layoutId);
        var facility = facilities.FirstOrDefault(f => f.Id == facilityId);
        if (facility is null) return [];

        var properties = new List<InspectedProperty>
        {
            Prop("Id", "Identity", "Guid", facility.Id, readOnly: true),
            Prop("Name", "Identity", "string", facility.Name),
            Prop("Type", "Identity", "FacilityType", facility.Type.ToString(), readOnly: true),
            Prop("IsEnabled", "State", "bool", facility.IsEnabled, defaultValue: true),
            Prop("BlockCount", "Configuration", "int", facility.BlockIds.Count, defaultValue: 0, readOnly: true),
            Prop("MaxCapacity", "Configuration", "int?", facility.MaxCapacity),
            Prop("SpeedLimitMph", "Configuration", "int?", facility.SpeedLimitMph),
            Prop("AllowedDirection", "Configuration", "string", facility.AllowedDirection),
            Prop("DefaultDwellTimeSeconds", "Configuration", "int?", facility.DefaultDwellTimeSeconds),
        };

        // Add custom parameters
        foreach (var (key, value) in facility.Parameters)
        {
            // Each parameter becomes its own property under the "Parameters" category with no
            // default, so every non-null parameter counts as modified.
            properties.Add(Prop($"Param:{key}", "Parameters", "object", value));
        }

        return properties;
    }

    private List<InspectedProperty> InspectVariable(Guid layoutId, string objectId)
    {
        // Variables are read from the variables service rather than the simulation state, so they
        // can be inspected even when no simulation is running for the layout.
        var value = _variablesService.ResolveVariable(layoutId, objectId);

        return new List<InspectedProperty>
        {
            Prop("Name", "Identity", "string", objectId, readOnly: true),
            Prop("Value", "State", value?.GetType().Name ?? "null", value),
            Prop("IsGlobal", "Scope", "bool", _variablesService.HasVariable(layoutId, objectId), defaultValue: false, readOnly: true),
        };
    }

    #endregion

    #region Helpers

    private string GetDisplayName(Guid layoutId, string objectId, InspectableObjectType type)
    {
        var state = _simulationEngine.GetState(layoutId);

        // Only a train identified by GUID is resolved to its Name. A train addressed by name, and
        // every other type, shows the ID string that was passed in.
        return type switch
        {
            InspectableObjectType.Train when Guid.TryParse(objectId, out var tid) =>
                state?.VirtualTrains.FirstOrDefault(t => t.Id == tid)?.Name ?? objectId,
            InspectableObjectType.Block => objectId,
            InspectableObjectType.Variable => objectId,
            _ => objectId
        };
    }

    /// <summary>
    /// Builds a single property record and keeps the inspector lists short. The default is null
    /// unless one is given, which makes IsModified true for any non-null value.
    /// </summary>
    private static InspectedProperty Prop(
        string name,
        string category,
        string valueType,
        object? value,
        object? defaultValue = null,
        bool readOnly = false)
    {
        return new InspectedProperty
        {
            Name = name,
            Category = category,
            ValueType = valueType,
            Value = value,
            DefaultValue = defaultValue,
            IsReadOnly = readOnly
        };
    }

    private ObjectSnapshot? GetSnapshotById(Guid layoutId, string objectId, Guid snapshotId)
    {
        if (_snapshots.TryGetValue(layoutId, out var layoutSnaps)
            && layoutSnaps.TryGetValue(objectId, out var snaps))
        {
            // The lock is taken on the list instance that TakeSnapshot locks, so the lookup never
            // runs during an add or an eviction.
            lock (snaps)
            {
                return snaps.FirstOrDefault(s => s.SnapshotId == snapshotId);
            }
        }

        return null;
    }

    #endregion

    #region Inner Types

    /// <summary>
    /// Holds the state of a single watch between ProcessWatches passes. LastKnownValue is the only
    /// mutable member and is written only after a change has been reported.
    /// </summary>
    private class PropertyWatch
    {
        public Guid WatchId { get; init; }
        public Guid LayoutId { get; init; }
        public string ObjectId { get; init; } = string.Empty;
        public InspectableObjectType Type { get; init; }
        public string PropertyName { get; init; } = string.Empty;
        public object? LastKnownValue { get; set; }
        /// <summary>
        /// The no-op default means a watch built without a callback can still be processed without
        /// a null check.
        /// </summary>
        public Action<PropertyChange> OnChange { get; init; } = _ => { };
    }

    #endregion
}
