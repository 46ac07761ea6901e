/*
 * Defines the request and result shapes for a user's main line of wires in an organization, paged
 * by Skip and Take with a default page of 20. The result reports success or an error alongside the
 * wires, total count and has-more flag.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Social;

public class GetMainLineQuery
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public int Skip { get; set; } = 0;
    public int Take { get; set; } = 20;
}

public class GetMainLineResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<WireDto> Wires { get; set; } = new();
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
}
