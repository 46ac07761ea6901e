namespace NorraTia.Domain.Topology.Config;

/// <summary>
/// Per-signal settings of a <see cref="SignalOnEdge"/>; none are read yet.
/// </summary>
public class SignalConfig
{
}
