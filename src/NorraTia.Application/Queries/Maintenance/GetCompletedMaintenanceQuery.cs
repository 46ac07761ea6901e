/*
 * Query message requesting maintenance record DTOs, carrying an optional CompletedAfter bound and
 * a MaxRecords cap defaulting to 50.
 */
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

public class GetCompletedMaintenanceQuery : IQuery<List<MaintenanceRecordDto>>
{
    public DateTime? CompletedAfter { get; set; }
    public int MaxRecords { get; set; } = 50;
}
