using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Query to get the Daily Brief for a user's role
/// Returns unified view of status, tasks, tips, and events
/// </summary>
public class GetDailyBriefQuery : IQuery<GetDailyBriefResult>
{
}
