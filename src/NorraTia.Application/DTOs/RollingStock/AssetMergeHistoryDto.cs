/*
 * Describes one merge applied to a rolling stock item: who made it, when, what kind it was, and
 * the old and new value of each field, with each FieldChangeDto naming the strategy used for that
 * field.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.RollingStock;

public class AssetMergeHistoryDto
{
    public Guid Id { get; set; }
    public Guid RollingStockId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }

    public string MergeType { get; set; } = string.Empty;

    public List<FieldChangeDto> FieldChanges { get; set; } = [];

    /// <summary>
    /// FieldsChanged is stored on its own and is not derived from FieldChanges.Count in this class,
    /// so the two can differ if only one is set.
    /// </summary>
    public int FieldsChanged { get; set; }

    public int? ConfidenceScore { get; set; }
    public DateTime MergedAt { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
}

public class FieldChangeDto
{
    public Guid Id { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string MergeStrategy { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
}
