namespace NorraTia.Domain.Enums;

/// <summary>
/// DCC protocol of a decoder.
/// </summary>
public enum DccProtocol
{

}
