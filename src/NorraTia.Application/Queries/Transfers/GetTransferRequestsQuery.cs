/*
 * Defines the request and response shapes for listing transfer requests. The query carries a
 * direction, an optional status, an actionable-only flag and paging values. The result holds a
 * total count and one page of flattened transfer rows.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Transfers;

public class GetTransferRequestsQuery : IQuery<GetTransferRequestsResult>
{
    public TransferDirection Direction { get; set; }
    public TransferRequestStatus? Status { get; set; }
    public bool ActionableOnly { get; set; }
    /// <summary>
    /// When the caller sets neither paging value, the query asks for the first page of 20 items.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class GetTransferRequestsResult
{
    /// <summary>
    /// The total is kept apart from the page's Items so callers can work out page counts. For
    /// example, 45 rows at a page size of 20 gives 3 pages.
    /// </summary>
    public int TotalCount { get; set; }
    public List<TransferRequestDto> Items { get; set; } = new();
}

public class TransferRequestDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid RollingStockId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? ItemDescription { get; set; }
    /// <summary>
    /// Status and TransferType are carried as plain strings, not as the domain enum types.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string TransferType { get; set; } = string.Empty;
    public string? Message { get; set; }
    public Guid SenderOrganizationId { get; set; }
    public string SenderOrganizationName { get; set; } = string.Empty;
    public string SenderUserName { get; set; } = string.Empty;
    public Guid RecipientOrganizationId { get; set; }
    public string RecipientOrganizationName { get; set; } = string.Empty;
    public string RecipientUserName { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? RespondedAt { get; set; }
    public string? DeclineReason { get; set; }
    public bool IsActionable { get; set; }
    public bool IsIncoming { get; set; }
}
