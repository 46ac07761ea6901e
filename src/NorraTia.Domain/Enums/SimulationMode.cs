namespace NorraTia.Domain.Enums;

/// <summary>
/// Where layout state comes from: the simulation, the hardware, or both.
/// </summary>
public enum SimulationMode
{
    Virtual = 0,
    Physical = 1,
    Hybrid = 2
}
