namespace NorraTia.Application.Interfaces;

/// <summary>
/// Inertia preset for throttle response.
/// </summary>
public enum InertiaPreset
{
    /// <summary>
    /// None (0) means no inertia and is the default preset.
    /// </summary>
    None,
    Light,
    Medium,
    Heavy,
    VeryHeavy,
    Custom,
}

/// <summary>
/// Power type of a locomotive.
/// </summary>
public enum LocomotivePowerType
{
    Steam,
    DieselElectric,
    DieselHydraulic,
    Electric,
}

/// <summary>
/// Rotation direction.
/// </summary>
public enum RotationDirection
{
    /// <summary>
    /// None (0) means no rotation.
    /// </summary>
    None,
    Clockwise,
    CounterClockwise,
}

/// <summary>
/// Shape of a speed curve.
/// </summary>
public enum SpeedCurveType
{
    Linear,
    Logarithmic,
    Exponential,
    SCurve,
}

/// <summary>
/// Group a vehicle belongs to.
/// </summary>
public enum VehicleGroup
{
    /// <summary>
    /// Explicit values: locomotives at 1-4, cars and other equipment at 10 and up; keep numbers
    /// fixed if they are stored.
    /// </summary>
    Steam = 1,
    Diesel = 2,
    Electric = 3,
    DieselElectric = 4,
    PassengerCar = 10,
    FreightCar = 11,
    Caboose = 12,
    MaintenanceOfWay = 13,
    Railcar = 14,
    MultipleUnit = 15,
    ControlCar = 16,
    Intermodal = 17,
    Autorack = 18,
    TankCar = 19,
    Hopper = 20,
    Gondola = 21,
    Boxcar = 22,
    Flatcar = 23,
    Reefer = 24,
    CraneEquipment = 25,
}

/// <summary>
/// Orientation of a vehicle in a consist.
/// </summary>
public enum VehicleOrientation
{
    Forward,
    Reversed,
}

/// <summary>
/// Kind of vehicle.
/// </summary>
public enum VehicleType
{
    /// <summary>
    /// Locomotive is a general kind next to the specific Diesel, Electric and Steam members.
    /// </summary>
    Locomotive,
    Diesel,
    Electric,
    Steam,
    PassengerCar,
    FreightCar,
    Caboose,
    ControlCar,
    Tender,
    Snowplow,
    MaintenanceOfWay,
}
