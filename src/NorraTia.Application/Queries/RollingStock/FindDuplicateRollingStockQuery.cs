/*
 * Defines the request and result shapes for looking up rolling stock that may duplicate an
 * existing item in an organization. The query holds the organization id plus optional identifying
 * fields, and each result row describes a candidate item along with how strongly it matched and
 * why.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Every identifying field is nullable, so a caller can supply any subset of them.
/// </summary>
public class FindDuplicateRollingStockQuery : IQuery<List<DuplicateRollingStockDto>>
{
    public Guid OrganizationId { get; set; }
    public string? ReportingMark { get; set; }
    public string? RoadNumber { get; set; }
    public string? RoadName { get; set; }
    public string? Manufacturer { get; set; }
    public string? Scale { get; set; }
}

public class DuplicateRollingStockDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? ReportingMark { get; set; }
    public string? RoadNumber { get; set; }
    public string? RoadName { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? Type { get; set; }
    public string? Era { get; set; }
    public string? Condition { get; set; }
    public string? ThumbnailUrl { get; set; }
    public int PhotoCount { get; set; }
    public decimal? CurrentValue { get; set; }
    public decimal? PurchasePrice { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Integer percentage; the matching code sets this value together with MatchReason.
    /// </summary>
    public int ConfidencePercent { get; set; }
    /// <summary>
    /// Initialized to empty so the reason is never null even when no reason is assigned.
    /// </summary>
    public string MatchReason { get; set; } = string.Empty;
}
