/*
 * Places a named signal on an edge at an offset, facing a direction that defaults to "Forward".
 */
using NorraTia.Domain.Topology.Config;

namespace NorraTia.Domain.Topology;

public class SignalOnEdge
{
    public string Name { get; set; } = string.Empty;
    public string Direction { get; set; } = "Forward";
    public double Offset { get; set; }
    public SignalConfig Config { get; set; } = new SignalConfig();
}
