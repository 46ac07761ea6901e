namespace NorraTia.Domain.Topology.Config;

/// <summary>
/// Per-sensor settings of a <see cref="SensorOnEdge"/>; none are read yet.
/// </summary>
public class SensorConfig
{
}
