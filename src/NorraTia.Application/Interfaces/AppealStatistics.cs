/*
 * Carries init-only counts of appeals by outcome, plus an average resolution time and an approval
 * rate, all fixed once the object is built.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Statistics for appeal processing
/// </summary>
public class AppealStatistics
{
    public int TotalAppeals { get; init; }
    public int PendingAppeals { get; init; }
    public int ApprovedAppeals { get; init; }
    public int DeniedAppeals { get; init; }
    public int EscalatedAppeals { get; init; }
    public double AverageResolutionTimeHours { get; init; }
    public double ApprovalRate { get; init; }
}
