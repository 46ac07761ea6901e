/*
 * Report lifecycle states; the default value is Pending, which is 0, so an unset status reads as
 * Pending.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum DppReportStatus
{
    Pending,
    Generating,
    Completed,
    Failed,
}
