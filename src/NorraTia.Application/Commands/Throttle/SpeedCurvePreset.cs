/*
 * Throttle speed curve presets numbered explicitly 0 to 4; zero and default mean Linear.
 */
namespace NorraTia.Application.Commands.Throttle;

public enum SpeedCurvePreset
{
    Linear = 0,
    Logarithmic = 1,
    Exponential = 2,
    SCurve = 3,
    Flat = 4
}
