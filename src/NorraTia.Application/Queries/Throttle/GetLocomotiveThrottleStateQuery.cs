using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Throttle;

/// <summary>
/// Query to get a locomotive's current throttle state from the database.
/// </summary>
public class GetLocomotiveThrottleStateQuery : IQuery<LocomotiveThrottleStateDto>
{
    /// <summary>Organization ID.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>The locomotive's rolling stock ID.</summary>
    public Guid RollingStockId { get; set; }
}
