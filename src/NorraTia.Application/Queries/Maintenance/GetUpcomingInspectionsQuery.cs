/*
 * Defines the request for upcoming inspections, carrying a look-ahead window in days that defaults
 * to thirty.
 */
namespace NorraTia.Application.Queries.Maintenance;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

/// <summary>
/// Query to get upcoming inspections.
/// </summary>
public class GetUpcomingInspectionsQuery : IQuery<List<InspectionScheduleDto>>
{
    public int DaysAhead { get; init; } = 30;
}
