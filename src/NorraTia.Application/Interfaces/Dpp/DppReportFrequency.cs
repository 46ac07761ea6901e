namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Schedule frequency for report delivery.
/// </summary>
public enum DppReportFrequency
{
    /// <summary>
    /// BiWeekly means every two weeks.
    /// </summary>
    Daily,
    Weekly,
    BiWeekly,
    Monthly,
    Quarterly,
}
