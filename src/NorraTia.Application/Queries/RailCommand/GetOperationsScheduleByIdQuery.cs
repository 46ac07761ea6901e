/*
 * Carries the identifier of the operations schedule to fetch as an OperationsScheduleDto.
 */
using System;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetOperationsScheduleByIdQuery : IQuery<OperationsScheduleDto>
{
    public Guid ScheduleId { get; set; }
}
