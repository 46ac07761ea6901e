using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BadOrders;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.BadOrders;

/// <summary>
/// Query to get bad order summaries for public QR pages.
/// Returns lightweight summaries with customization for QR code pages.
/// </summary>
public class GetBadOrderSummariesQuery : IQuery<List<BadOrderSummaryDto>>
{
    /// <summary>
    /// The organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The rolling stock IDs to get bad order summaries for.
    /// </summary>
    public List<Guid> RollingStockIds { get; set; } = new();
}
