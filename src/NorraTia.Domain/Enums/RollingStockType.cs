/*
 * Names the kinds of rolling stock with explicit values from 0 to 40. Unknown is 0, so an unset
 * field reads as Unknown.
 */
namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of rolling stock.
/// </summary>
public enum RollingStockType
{
    Unknown = 0,
    Locomotive = 1,
    MotorCar = 2,
    TestCar = 3,
    FreightCar = 4,
    PassengerCar = 5,
    Caboose = 6,
    FlatCar = 7,
    Gondola = 8,
    Hopper = 9,
    BoxCar = 10,
    Tank = 11,
    Refrigerator = 12,
    Centerbeam = 13,
    Diesel = 14,
    Steam = 15,
    Electric = 16,
    Trolley = 17,
    Freight = 18,
    Passenger = 19,
    Mow = 20,
    ElectricMultipleUnit = 21,
    MultipleUnit = 22,
    Other = 23,
    /// <summary>
    /// Boxcar, Flatcar and Tanker are separate values from BoxCar, FlatCar and Tank, so comparing
    /// against one spelling never matches the other.
    /// </summary>
    Boxcar = 24,
    Flatcar = 25,
    Tanker = 26,
    Coach = 27,
    SteamLocomotive = 28,
    DieselLocomotive = 29,
    ElectricLocomotive = 30,
    Metra = 31,
    MagicMover = 32,
    ElectricUnit = 33,
    WorkCar = 34,
    HybridLocomotive = 35,
    SwitchEngine = 36,
    MaintenanceOfWay = 37,
    Car = 38,
    DPU = 39,
    TrainSet = 40
}
