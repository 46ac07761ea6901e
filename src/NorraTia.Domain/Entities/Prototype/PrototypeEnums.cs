/*
 * Enumerates prototype company kinds, person roles, location and structure types, and structure
 * status, all numbered from 1, so default 0 names no member.
 */
namespace NorraTia.Domain.Entities.Prototype
{
    public enum CompanyType
    {
        Builder = 1,
        Industry = 2,
        Supplier = 3,
        Shipper = 4
    }

    public enum PersonRole
    {
        Executive = 1,
        Engineer = 2,
        Photographer = 3,
        Designer = 4,
        Historian = 5,
        Preservationist = 6
    }

    public enum PrototypeLocationType
    {
        Yard = 1,
        Junction = 2,
        Depot = 3,
        Scenic = 4,
        Industry = 5,
        Terminal = 6,
        Bridge = 7,
        Tunnel = 8
    }

    public enum PrototypeStructureType
    {
        /// <summary>
        /// Names shared with PrototypeLocationType carry different numbers, for example Bridge is 6
        /// here and 7 there, so the two enums must not be converted by number.
        /// </summary>
        Depot = 1,
        Roundhouse = 2,
        CoalingTower = 3,
        WaterTower = 4,
        Signal = 5,
        Bridge = 6,
        Tunnel = 7,
        Tower = 8,
        Freight = 9,
        Station = 10
    }

    public enum StructureStatus
    {
        Standing = 1,
        Demolished = 2,
        Preserved = 3,
        Relocated = 4,
        Ruins = 5
    }
}
