/*
 * Names the kinds of industrial facility that can sit on a layout.
 */
namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Types of industrial facilities in a railroad layout.
    /// </summary>
    public enum IndustryType
    {
        /// <summary>
        /// Warehouse is 0, so a default or unset value reads as Warehouse.
        /// </summary>
        Warehouse = 0,
        Manufacturing = 1,
        FreightTerminal = 2,
        CoalMine = 3,
        LumberYard = 4,
        GrainElevator = 5,
        OilChemical = 6,
        SteelMill = 7,
        Stockyard = 8,
        Interchange = 9,
        PassengerDepot = 10,
        EngineFacility = 11,
        ScrapYard = 12,
        Refinery = 13,
        Port = 14,
        IntermodalDepot = 15,
        FertilizerPlant = 16,
        PaperMill = 17,
        /// <summary>
        /// Lumberyard is 18, a value separate from LumberYard at 4, since C# names are
        /// case-sensitive.
        /// </summary>
        Lumberyard = 18,
        CementPlant = 19,
        VehicleAssembly = 20,
        LoadingFacility = 21,
        ChemicalPlant = 22,
        Sawmill = 23,
        Factory = 24,
        /// <summary>
        /// Other is 99, leaving 25 through 98 unnamed.
        /// </summary>
        Other = 99
    }
}
