namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Mode of transport.
/// </summary>
public enum TransportMode
{
    Unknown = 0,
    Rail = 1
}
