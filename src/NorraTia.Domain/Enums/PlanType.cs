namespace NorraTia.Domain.Enums;

/// <summary>
/// Plan a membership or subscription is on.
/// </summary>
public enum PlanType
{
    Paid = 0,
    FreeLimited = 1,
    Lifetime = 2,
    TimedTrial = 3,
    Free = 4,
    Consumer = 5,
    Public = 6,
    Professional = 7
}
