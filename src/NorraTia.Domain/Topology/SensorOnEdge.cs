/*
 * Places a named sensor on an edge at an offset, with its own configuration.
 */
using NorraTia.Domain.Topology.Config;

namespace NorraTia.Domain.Topology;

public class SensorOnEdge
{
    public string Name { get; set; } = string.Empty;
    public double Offset { get; set; }
    public SensorConfig Config { get; set; } = new SensorConfig();
}
