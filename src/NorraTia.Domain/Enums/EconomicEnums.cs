namespace NorraTia.Domain.Enums;

/// <summary>
/// The physical transport mode used by an economic route.
/// </summary>
public enum EconomyMode
{
    /// <summary>Rail freight movement (the railroad economy).</summary>
    Rail = 1,

    /// <summary>Over-the-road trucking interfaces with rail yards.</summary>
    Truck = 2,

    /// <summary>Container ship interactions with port intermodal yards.</summary>
    Ocean = 3,

    /// <summary>Air cargo transport connections.</summary>
    Air = 4,

    /// <summary>Oil and gas pipeline network interdependencies.</summary>
    Pipeline = 5,
    Waterway = 6,
    Maritime = 7,
    Modernize = 8
}

/// <summary>
/// The functional type of an economic network node.
/// </summary>
public enum EconomyNodeType
{
    /// <summary>Primary seaports.</summary>
    Port = 1,

    /// <summary>Rail yards handling container trains.</summary>
    IntermodalYard = 2,

    /// <summary>Freight classification hump yards.</summary>
    ClassYard = 3,

    /// <summary>Cargo airports.</summary>
    Airport = 4,

    /// <summary>Pipeline distribution centers.</summary>
    PipelineHeader = 5,

    /// <summary>Spur-connected factories.</summary>
    IndustrySiding = 6,

    /// <summary>North-American international terminals.</summary>
    BorderCrossing = 7,

    /// <summary>Passenger and intermodal general terminals.</summary>
    Station = 8,
    Intermodal = 9,
    Yard = 10,
    Crossing = 11,
    Terminal = 12,
    Seaport = 13,
    ClassificationYard = 14
}

/// <summary>
/// The strategic hierarchy classification tier of a node.
/// </summary>
public enum NodeTier
{
    /// <summary>Tiny quarry or spur (Fractal scale)</summary>
    Micro = 0,
    /// <summary>Local city yard or factory (Level 1)</summary>
    Local = 1,
    /// <summary>State or regional port hub (Level 2)</summary>
    Regional = 2,
    /// <summary>Continental class switching terminal (Level 3)</summary>
    Division = 3
}

/// <summary>
/// The directional interest type of a commodity or industry flow point.
/// </summary>
public enum FlowDirection
{
    /// <summary>The endpoint generates outbound shipments.</summary>
    Origin = 1,

    /// <summary>The endpoint receives inbound shipments.</summary>
    Destination = 2,

    /// <summary>The endpoint both ships and receives (e.g. mills).</summary>
    Both = 3,
    Supply = 4,
    Demand = 5,
    Excess = 6
}

/// <summary>
/// The structural classification or physical trade commodity carried by rolling stock.
/// </summary>
public enum LoadType
{
    /// <summary>Undifferentiated loose bulk flows (coal, ore, limestone).</summary>
    Bulk = 1,

    /// <summary>Pre-crated discrete loads (steel bars, lumber).</summary>
    BreakBulk = 2,

    /// <summary>Standard TEU / container freight.</summary>
    Container = 3,

    /// <summary>Tanked commodity chemicals or petroleum.</summary>
    Liquid = 4,

    /// <summary>Passenger services.</summary>
    Passenger = 5,

    /// <summary>Mail freight.</summary>
    Mail = 6,

    /// <summary>Expedited combined carrier packages.</summary>
    Express = 7,
    Tank = 8,
    Covered = 9,
    Boxcar = 10
}

/// <summary>
/// The physical data-collection method used by a track detection point.
/// </summary>
public enum OccupancySensorType
{
    /// <summary>No occupancy sensor connected (manual state).</summary>
    None = 0,

    /// <summary>Direct electrical head current detection (Digitrax BDL16x, NCE UTP-C).</summary>
    CurrentDetection = 1,

    /// <summary>Radio Frequency Identification locomotive/car tracking.</summary>
    RFID = 2,

    /// <summary>Magnetic contact switch on steel rail.</summary>
    ReedSwitch = 3,

    /// <summary>Infrared beam or photo eye crossing the rail.</summary>
    Infrared = 4,

    /// <summary>Optical laser beam detector.</summary>
    Optical = 5,

    /// <summary>Resistance wheel shunt detector.</summary>
    Resistance = 6,

    /// <summary>Unique locomotive/car ID decoding.</summary>
    Transponding = 7,

    /// <summary>Camera/Vision neural network video detection.</summary>
    ComputerVision = 8,

    /// <summary>Manual operator entry.</summary>
    Manual = 99
}
