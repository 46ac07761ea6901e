namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Key of a configurable incident threshold.
/// </summary>
public enum IncidentThresholdKey
{
    WorkLimitHardMinutes = 0,
    WorkLimitSoftMinutes = 1,
    FReportHardDelayDays = 2,
    FReportSoftDelayDays = 3,
    FReportHardDelayDaysOlenburgIndoor = 4,
    HosSoftMinutes = 5,
    HosHardMinutes = 6,
    SoftHosWindow = 7,
    HardHosWindow = 8,
    HosAlertMinutes = 9
}
