/*
 * Carries one item's valuation figures to the caller, with the values already computed by the
 * query handler.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Valuations;

// DTOs
public class ValuationItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public decimal? PurchasePrice { get; set; }
    public decimal CurrentValue { get; set; }
    public decimal Change { get; set; }
    /// <summary>
    /// Percent of the purchase price, set to 0 when the purchase price is missing or zero.
    /// </summary>
    public decimal ChangePercent { get; set; }
    public DateTime? LastValuationDate { get; set; }
    public ValuationSource? Source { get; set; }
    public string? ImageUrl { get; set; }
    public bool NeedsValuation { get; set; }
}
