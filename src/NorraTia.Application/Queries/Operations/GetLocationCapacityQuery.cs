using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to get track capacity for an operations location
/// </summary>
public class GetLocationCapacityQuery : IQuery<GetLocationCapacityQueryResult>
{
    /// <summary>
    /// Operations Location ID to get capacity for
    /// </summary>
    public Guid LocationId { get; set; }
}

/// <summary>
/// Result of location capacity query
/// </summary>
public class GetLocationCapacityQueryResult
{
    /// <summary>
    /// Success false means ErrorMessage explains the failure.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Capacity is nullable, so callers should check Success before reading it.
    /// </summary>
    public LocationCapacityDto? Capacity { get; set; }
}
