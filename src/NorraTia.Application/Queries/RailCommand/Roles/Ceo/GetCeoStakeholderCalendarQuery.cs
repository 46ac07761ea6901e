/*
 * Declares the CEO stakeholder calendar query, whose MaxEntries cap defaults to six.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

public record GetCeoStakeholderCalendarQuery
    : IQuery<Result<CeoStakeholderCalendarDto>>
{
    public int MaxEntries { get; init; } = 6;
}
