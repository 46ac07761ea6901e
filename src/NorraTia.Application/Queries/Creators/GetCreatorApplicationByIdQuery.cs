using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Creators;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Queries.Creators;

/// <summary>
/// Query to get creator application by ID
/// </summary>
public class GetCreatorApplicationByIdQuery
{
    /// <summary>
    /// Identifies the creator account whose application is being looked up.
    /// </summary>
    public Guid CreatorAccountId { get; set; }
}
