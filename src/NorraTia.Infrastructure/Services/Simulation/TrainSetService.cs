/*
 * Keeps an in-memory registry of train consists for each layout, keyed by layout id and then train
 * set id, and lets callers create, join, split, reverse and edit them. Function forwarding rules
 * live in a separate map with the same two keys, and DeleteTrainSet clears a train set and its
 * rules together. Most operations look a train up through GetTrainSet and then change its Vehicles
 * list in place, so the TrainSet objects returned to callers are the same instances the registry
 * holds. The outer and inner maps are concurrent dictionaries, but vehicle lists are changed
 * without locks; only forwarding rule lists are locked. Weight, brake and power figures are
 * recomputed from the current vehicle list on every call.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using System.Collections.Concurrent;

namespace NorraTia.Infrastructure.Services.Simulation;

public class TrainSetService : ITrainSetService
{
    private readonly ILogger<TrainSetService> _logger;
    /// <summary>
    /// Maps a layout id to a map of train set id to train set; each inner map is created on its
    /// layout's first write through GetOrAdd.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TrainSet>> _trainSets = new();
    /// <summary>
    /// Holds the forwarding rule lists for each layout and train set; every read or change of a
    /// list happens inside a lock on that list.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, List<FunctionForwardingRule>>> _forwardingRules = new();

    public TrainSetService(ILogger<TrainSetService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Copies the request's vehicle list, so later edits to the train leave the request's
    /// collection untouched. Without an explicit cab id, the first powered or cab-equipped vehicle
    /// becomes the cab; if there is none, the cab stays null.
    /// </summary>
    public TrainSet CreateTrainSet(Guid layoutId, TrainSetRequest request)
    {
        var trainSet = new TrainSet
        {
            Name = request.Name,
            Vehicles = new List<ConsistVehicle>(request.Vehicles),
            ActiveCabVehicleId = request.ActiveCabVehicleId ?? request.Vehicles.FirstOrDefault(v => v.IsPowered || v.HasControlCab)?.Id
        };

        // Creates the layout's inner map on its first train set, and stores the new train,
        // replacing any entry with the same id.
        _trainSets.GetOrAdd(layoutId, _ => new()).AddOrUpdate(trainSet.Id, trainSet, (_, _) => trainSet);

        _logger.LogInformation("Created train set '{Name}' with {Count} vehicles on layout {LayoutId}",
            trainSet.Name, trainSet.Vehicles.Count, layoutId);

        return trainSet;
    }

    public TrainSet? GetTrainSet(Guid layoutId, Guid trainSetId)
    {
        if (_trainSets.TryGetValue(layoutId, out var layoutSets) &&
            layoutSets.TryGetValue(trainSetId, out var trainSet))
        {
            return trainSet;
        }

        return null;
    }

    public IReadOnlyList<TrainSet> GetAllTrainSets(Guid layoutId)
    {
        if (_trainSets.TryGetValue(layoutId, out var layoutSets))
        {
            // Returns a snapshot list, but the TrainSet objects in it are the live registry
            // entries.
            return layoutSets.Values.ToList();
        }

        // An unknown layout yields an empty list, not null.
        return Array.Empty<TrainSet>();
    }

    /// <summary>
    /// Rear appends train2's vehicles after train1's; any other end puts them in front, keeping
    /// train2's order. For example, train1 [A,B] and train2 [C,D] give [A,B,C,D] at the rear and
    /// [C,D,A,B] at the front. Train1 keeps its name and active cab.
    /// </summary>
    public TrainSet? JoinTrainSets(Guid layoutId, Guid trainSetId1, Guid trainSetId2, CouplingEnd couplingEnd)
    {
        var train1 = GetTrainSet(layoutId, trainSetId1);
        var train2 = GetTrainSet(layoutId, trainSetId2);

        // Joining a train to itself is refused, since it would duplicate the vehicles and then
        // delete the train.
        if (train1 == null || train2 == null || trainSetId1 == trainSetId2)
        {
            return null;
        }

        // Couple train2 onto train1 (train1 stays, train2 is consumed)
        if (couplingEnd == CouplingEnd.Rear)
        {
            train1.Vehicles.AddRange(train2.Vehicles);
        }
        else
        {
            train1.Vehicles.InsertRange(0, train2.Vehicles);
        }

        // Remove train2
        DeleteTrainSet(layoutId, trainSetId2);

        // Train2's forwarding rules are discarded along with it; its name is still readable
        // through the local reference.
        _logger.LogInformation("Joined train sets: '{Name2}' into '{Name1}' at {End}",
            train2.Name, train1.Name, couplingEnd);

        return train1;
    }

    /// <summary>
    /// separateAtIndex is the number of vehicles kept at the front, and each part must keep at
    /// least one. With 5 vehicles, index 2 leaves 2 at the front and moves 3 to the rear; index 0
    /// or 5 returns null.
    /// </summary>
    public (TrainSet, TrainSet)? SeparateTrainSet(Guid layoutId, Guid trainSetId, int separateAtIndex)
    {
        var original = GetTrainSet(layoutId, trainSetId);
        if (original == null || separateAtIndex <= 0 || separateAtIndex >= original.Vehicles.Count)
        {
            return null;
        }

        // Both parts are copied into new lists before Clear, so emptying the original does not
        // lose the vehicles.
        var frontVehicles = original.Vehicles.Take(separateAtIndex).ToList();
        var rearVehicles = original.Vehicles.Skip(separateAtIndex).ToList();

        // Modify original to be the front section
        original.Vehicles.Clear();
        original.Vehicles.AddRange(frontVehicles);

        // Create the rear section as a new TrainSet
        var rear = new TrainSet
        {
            Name = $"{original.Name}-rear",
            Vehicles = new List<ConsistVehicle>(rearVehicles),
            ActiveCabVehicleId = rearVehicles.FirstOrDefault(v => v.IsPowered || v.HasControlCab)?.Id
        };

        // The rear part is registered on the same layout but gets no forwarding rules.
        _trainSets.GetOrAdd(layoutId, _ => new()).AddOrUpdate(rear.Id, rear, (_, _) => rear);

        // Update original's cab if it was in the rear
        if (original.ActiveCabVehicleId != null &&
            !frontVehicles.Any(v => v.Id == original.ActiveCabVehicleId))
        {
            // The front's cab is chosen again only when the old cab went to the rear; it becomes
            // null if the front has no powered or cab vehicle.
            original.ActiveCabVehicleId = frontVehicles.FirstOrDefault(v => v.IsPowered || v.HasControlCab)?.Id;
        }

        _logger.LogInformation("Separated train set '{Name}' at index {Index}: front={FrontCount}, rear={RearCount}",
            original.Name, separateAtIndex, frontVehicles.Count, rearVehicles.Count);

        return (original, rear);
    }

    public bool AddVehicle(Guid layoutId, Guid trainSetId, ConsistVehicle vehicle, int? insertAtIndex = null)
    {
        var trainSet = GetTrainSet(layoutId, trainSetId);
        if (trainSet == null)
        {
            return false;
        }

        // An index equal to Count appends. A null or out-of-range index also appends rather than
        // failing. Duplicate vehicle ids are not checked.
        if (insertAtIndex.HasValue && insertAtIndex.Value >= 0 && insertAtIndex.Value <= trainSet.Vehicles.Count)
        {
            trainSet.Vehicles.Insert(insertAtIndex.Value, vehicle);
        }
        else
        {
            trainSet.Vehicles.Add(vehicle);
        }

        return true;
    }

    public bool RemoveVehicle(Guid layoutId, Guid trainSetId, Guid vehicleId)
    {
        var trainSet = GetTrainSet(layoutId, trainSetId);
        if (trainSet == null)
        {
            return false;
        }

        // RemoveAll drops every vehicle with that id, so duplicates all go.
        var removed = trainSet.Vehicles.RemoveAll(v => v.Id == vehicleId);

        // Update cab if removed
        if (trainSet.ActiveCabVehicleId == vehicleId)
        {
            // The new cab is the first qualifying vehicle left, or null if there is none.
            trainSet.ActiveCabVehicleId = trainSet.Vehicles.FirstOrDefault(v => v.IsPowered || v.HasControlCab)?.Id;
        }

        // Returns false for an existing train that had no such vehicle.
        return removed > 0;
    }

    public void ReverseTrainSet(Guid layoutId, Guid trainSetId)
    {
        var trainSet = GetTrainSet(layoutId, trainSetId);
        if (trainSet == null)
        {
            return;
        }

        // Reversing the order and then flipping each vehicle's orientation turns the whole consist
        // end for end.
        trainSet.Vehicles.Reverse();

        // Flip orientation of each vehicle
        for (var i = 0; i < trainSet.Vehicles.Count; i++)
        {
            var v = trainSet.Vehicles[i];
            // Each vehicle is replaced by a new object with the listed properties copied; any
            // property not listed here is not carried over. Any orientation other than Forward
            // becomes Forward. Functions is passed across as the same reference.
            trainSet.Vehicles[i] = new ConsistVehicle
            {
                Id = v.Id,
                Name = v.Name,
                Type = v.Type,
                DccAddress = v.DccAddress,
                Orientation = v.Orientation == VehicleOrientation.Forward
                    ? VehicleOrientation.Reversed
                    : VehicleOrientation.Forward,
                WeightTons = v.WeightTons,
                LengthFeet = v.LengthFeet,
                LoadType = v.LoadType,
                LoadWeightTons = v.LoadWeightTons,
                BrakeForce = v.BrakeForce,
                HasControlCab = v.HasControlCab,
                IsPowered = v.IsPowered,
                Functions = v.Functions,
                ContactSpotOffsetFeet = v.ContactSpotOffsetFeet
            };
        }
    }

    public void SetActiveCab(Guid layoutId, Guid trainSetId, Guid vehicleId)
    {
        var trainSet = GetTrainSet(layoutId, trainSetId);
        if (trainSet == null)
        {
            return;
        }

        var vehicle = trainSet.Vehicles.FirstOrDefault(v => v.Id == vehicleId);
        // An unknown vehicle, or one with neither a cab nor power, leaves the cab unchanged
        // without any signal.
        if (vehicle?.HasControlCab == true || vehicle?.IsPowered == true)
        {
            trainSet.ActiveCabVehicleId = vehicleId;
        }
    }

    /// <summary>
    /// A rule replaces any existing rule with the same function number and source vehicle. The
    /// train set's existence is not checked, so rules can be stored for unknown ids.
    /// </summary>
    public void SetFunctionForwarding(Guid layoutId, Guid trainSetId, FunctionForwardingRule rule)
    {
        var layoutRules = _forwardingRules.GetOrAdd(layoutId, _ => new());
        var trainRules = layoutRules.GetOrAdd(trainSetId, _ => new());

        lock (trainRules)
        {
            // Remove existing rule for this function
            trainRules.RemoveAll(r => r.FunctionNumber == rule.FunctionNumber &&
                                       r.SourceVehicleId == rule.SourceVehicleId);
            trainRules.Add(rule);
        }
    }

    public IReadOnlyList<FunctionForwardingRule> GetFunctionForwarding(Guid layoutId, Guid trainSetId)
    {
        if (_forwardingRules.TryGetValue(layoutId, out var layoutRules) &&
            layoutRules.TryGetValue(trainSetId, out var trainRules))
        {
            lock (trainRules)
            {
                // The copy is made inside the lock, so callers can enumerate it without holding
                // the lock.
                return trainRules.ToList();
            }
        }

        return Array.Empty<FunctionForwardingRule>();
    }

    public TrainSetProperties CalculateProperties(Guid layoutId, Guid trainSetId)
    {
        var trainSet = GetTrainSet(layoutId, trainSetId);
        if (trainSet == null || trainSet.Vehicles.Count == 0)
        {
            return new TrainSetProperties();
        }

        // Weight counts each vehicle's own weight plus its load.
        var totalWeight = trainSet.Vehicles.Sum(v => v.WeightTons + v.LoadWeightTons);
        var totalLength = trainSet.Vehicles.Sum(v => v.LengthFeet);
        var totalBrake = trainSet.Vehicles.Sum(v => v.BrakeForce);
        var poweredCount = trainSet.Vehicles.Count(v => v.IsPowered);

        // Estimate horsepower from powered units (roughly 3000 HP per powered unit)
        var totalHp = poweredCount * 3000m;

        // The ratios fall back to zero when weight is zero. Example: 2 powered units, 300 tons and
        // brake force 90 give 6000/300 = 20 HP per ton and a brake ratio of 30.
        return new TrainSetProperties
        {
            TotalWeightTons = totalWeight,
            TotalLengthFeet = totalLength,
            TotalBrakeForce = totalBrake,
            PoweredUnitCount = poweredCount,
            TotalVehicleCount = trainSet.Vehicles.Count,
            HorsepowerPerTon = totalWeight > 0 ? totalHp / totalWeight : 0,
            BrakeRatio = totalWeight > 0 ? totalBrake / totalWeight * 100 : 0
        };
    }

    /// <summary>
    /// A missing or empty train has zero weight, so it gets the speed×10 fallback. Example: 30 mph
    /// gives 44.01 ft/s; with brake force 90 and 300 tons, deceleration is 64.4×90×0.3/300 = 5.796,
    /// and the distance is 1936.88/11.592 ≈ 167.1.
    /// </summary>
    public decimal CalculateBrakeDistance(Guid layoutId, Guid trainSetId, int currentSpeedMph)
    {
        var properties = CalculateProperties(layoutId, trainSetId);
        if (properties.TotalWeightTons == 0 || properties.TotalBrakeForce == 0)
        {
            return currentSpeedMph * 10; // Rough estimate
        }

        // Simplified formula: distance = (speed^2) / (2 * deceleration)
        // where deceleration is derived from brake force and weight
        var speedFps = currentSpeedMph * 1.467m; // MPH to FPS
        var deceleration = 64.4m * properties.TotalBrakeForce * 0.3m / properties.TotalWeightTons;

        // This catches a negative brake force total, which would otherwise give a negative
        // distance.
        if (deceleration <= 0)
        {
            return currentSpeedMph * 10;
        }

        return (speedFps * speedFps) / (2 * deceleration);
    }

    /// <summary>
    /// Removes the train set and its forwarding rules; unknown ids are ignored.
    /// </summary>
    public void DeleteTrainSet(Guid layoutId, Guid trainSetId)
    {
        if (_trainSets.TryGetValue(layoutId, out var layoutSets))
        {
            layoutSets.TryRemove(trainSetId, out _);
        }

        if (_forwardingRules.TryGetValue(layoutId, out var layoutRules))
        {
            layoutRules.TryRemove(trainSetId, out _);
        }
    }
}
