namespace NorraTia.Domain.Enums;

/// <summary>
/// DCC decoder system/manufacturer.
/// </summary>
public enum DccSystem
{
    /// <summary>
    /// None is 0, so an unset value means no system. Other stays at 99, after any added
    /// manufacturer.
    /// </summary>
    None = 0,
    Digitrax = 1,
    NCE = 2,
    JMRI = 3,
    ESU = 4,
    Bachmann = 5,
    MRC = 6,
    Lenz = 7,
    Roco = 8,
    Other = 99
}
