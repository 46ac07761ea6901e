using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Query to get a wire's full details by ID
/// </summary>
public class GetWireQuery
{
    public Guid WireId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Nullable, so the request can be made without a current user.
    /// </summary>
    public Guid? CurrentUserId { get; set; }
}

/// <summary>
/// Result of getting a wire
/// </summary>
public class GetWireResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public WireDetailDto? Wire { get; set; }
}
