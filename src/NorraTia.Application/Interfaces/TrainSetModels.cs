namespace NorraTia.Application.Interfaces;

// ─── Request Model ────────────────────────────────────────────────────────────

public class TrainSetRequest
{
    public string Name { get; init; } = string.Empty;
    public Guid? ActiveCabVehicleId { get; init; }
    /// <summary>
    /// Order in this list is kept when copied into a TrainSet, where position means front to back.
    /// </summary>
    public List<ConsistVehicle> Vehicles { get; init; } = new();
}

// ─── Train Set Domain Model ──────────────────────────────────────────────────

/// <summary>
/// Train Set / Consist definition.
/// A train set is an ordered arrangement of vehicles (locomotives + cars)
/// that functions as a single operating unit.
/// </summary>
public class TrainSet
{
    /// <summary>
    /// A new Id is generated per instance unless one is supplied through the initializer, so two
    /// sets built from the same request get different Ids.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;

    /// <summary>Ordered list of vehicles in the consist (front to back).</summary>
    public List<ConsistVehicle> Vehicles { get; init; } = new();

    /// <summary>Which vehicle cab is currently active for control. Null = no active cab.</summary>
    public Guid? ActiveCabVehicleId { get; set; }

    /// <summary>Optional association with a RollingStock.Common Train entity.</summary>
    public Guid? AssociatedTrainId { get; set; }

    /// <summary>When this train set was created.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// A single vehicle within a TrainSet consist.
/// Can be a locomotive (A/B/C/CAB units), passenger car, or freight car.
/// </summary>
public class ConsistVehicle
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public VehicleType Type { get; init; }
    /// <summary>
    /// Null means the vehicle has no decoder address, such as an unpowered car.
    /// </summary>
    public int? DccAddress { get; init; }
    public VehicleOrientation Orientation { get; init; }

    // Physics
    public decimal WeightTons { get; init; }
    public decimal LengthFeet { get; init; }

    // Freight/passenger
    public string? LoadType { get; init; }
    /// <summary>
    /// Kept apart from WeightTons, so a loaded total is WeightTons plus LoadWeightTons, for example
    /// 30 + 70 = 100 tons.
    /// </summary>
    public decimal LoadWeightTons { get; init; }

    // Braking
    public decimal BrakeForce { get; init; }

    // Control
    public bool HasControlCab { get; init; }
    /// <summary>
    /// Kept apart from HasControlCab, so a powered unit can lack a cab, as with a B unit.
    /// </summary>
    public bool IsPowered { get; init; }

    /// <summary>
    /// Distance from the coupler end of the vehicle to where the
    /// contact spot (wheel truck) is, along the local +X axis.
    /// <c>null</c> means use the vehicle's geometric midpoint as the contact spot.
    /// </summary>
    public decimal? ContactSpotOffsetFeet { get; init; }

    /// <summary>DCC function assignments (0 → "Headlight", 5 → "Horn").</summary>
    public Dictionary<int, string> Functions { get; init; } = new();
}

/// <summary>
/// Function Forwarding Rule — maps a decoder function output to
/// lighting and sound effects across one or more vehicles.
/// </summary>
public class FunctionForwardingRule
{
    /// <summary>
    /// Rules are told apart by Id, not by FunctionNumber, so several rules may share one function.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Which decoder function triggers this rule (e.g., 0 = headlight, 5 = horn).</summary>
    public int FunctionNumber { get; init; }

    /// <summary>Which vehicle's outputs to control (null = lead unit).</summary>
    public Guid? SourceVehicleId { get; init; }

    /// <summary>Target vehicles that also respond to this function.</summary>
    public List<Guid> TargetVehicleIds { get; init; } = new();

    /// <summary>Whether the function should be inverted when vehicle is reversed.</summary>
    public bool InvertForReversed { get; init; }

    /// <summary>Human-readable name for UI ("Headlight", "Horn", "Bell").</summary>
    public string FunctionName { get; init; } = string.Empty;
}

/// <summary>
/// Computed properties of a train set for simulation and validation.
/// </summary>
public class TrainSetProperties
{
    /// <summary>
    /// These totals are computed elsewhere and stored as plain values; they do not follow later
    /// changes to the vehicles.
    /// </summary>
    public decimal TotalWeightTons { get; init; }
    public decimal TotalLengthFeet { get; init; }
    public decimal TotalBrakeForce { get; init; }
    public int PoweredUnitCount { get; init; }
    public int TotalVehicleCount { get; init; }
    /// <summary>
    /// Zero when the set has no weight, since no ratio is defined then.
    /// </summary>
    public decimal HorsepowerPerTon { get; init; }
    public decimal BrakeRatio { get; init; }
}
