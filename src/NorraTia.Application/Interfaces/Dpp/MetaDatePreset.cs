/*
 * Enumerates insight date ranges, with Today as the default 0 member and Custom last.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum MetaDatePreset
{
    Today,
    Yesterday,
    Last7Days,
    Last14Days,
    Last30Days,
    Last90Days,
    ThisMonth,
    LastMonth,
    Custom
}
