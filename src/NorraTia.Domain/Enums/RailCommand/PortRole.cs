namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Role of a port on a topology element.
/// </summary>
public enum PortRole
{
    Endpoint = 0
}
