/*
 * Carries the parameters for listing operations schedules: a layout id and an optional
 * active-state flag.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class ListOperationsSchedulesQuery : IQuery<List<OperationsScheduleDto>>
{
    public Guid LayoutId { get; set; }
    public bool? IsActive { get; set; }
}
