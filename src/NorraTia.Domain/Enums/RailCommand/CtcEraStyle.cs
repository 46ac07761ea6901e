namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Signal style of the era a CTC panel is drawn for.
/// </summary>
public enum CtcEraStyle
{
    None = 0,
    TwoAspect = 1,
    ThreeAspect = 2,
    SearchlightHp = 3,
    FourAspect = 4,
    Generic = 5
}
