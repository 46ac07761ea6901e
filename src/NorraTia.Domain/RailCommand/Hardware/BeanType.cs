namespace NorraTia.Domain.RailCommand.Hardware;

/// <summary>
/// Kind of layout object a hardware address names; its letter sits between the slot number and
/// the protocol digits of an address ({driver letter}{slot}{bean letter}{digits}).
/// </summary>
public enum BeanType
{
    Turnout = 0,
    HandSwitch = 1,
    OsSection = 2,
    GapSensor = 3,
    Signal = 4
}

public static class BeanTypeExtensions
{
    public static char ToLetter(this BeanType type) => type switch
    {
        BeanType.Turnout => 'T',
        BeanType.HandSwitch => 'H',
        BeanType.OsSection => 'O',
        BeanType.GapSensor => 'G',
        BeanType.Signal => 'S',
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };
}
