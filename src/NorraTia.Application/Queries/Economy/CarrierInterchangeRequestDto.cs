using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// One row from <c>CarrierInterchangeRequests</c> — a declarative pointer
/// from a publishing carrier to an interchange node where they accept
/// cross-carrier traffic.
/// </summary>
public record CarrierInterchangeRequestDto
{
    public Guid Id { get; init; }
    public Guid PublishedCarrierId { get; init; }
    public Guid PublishedCarrierOwnerOrganizationId { get; init; }
    public Guid RequestingOrganizationId { get; init; }
    public Guid RequestedNodeId { get; init; }
    /// <summary>
    /// Status is carried as text, not an enum, so consumers compare it by its string value.
    /// </summary>
    public string Status { get; init; } = string.Empty;
    public DateTime RequestedAt { get; init; }
    /// <summary>
    /// RespondedAt and RespondedBy are null until the request has received a response.
    /// </summary>
    public DateTime? RespondedAt { get; init; }
    public string? RespondedBy { get; init; }
}
