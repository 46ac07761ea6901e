/*
 * Records one merge applied to a rolling stock item: who ran it, its merge type, an optional
 * confidence score and when it happened, with the per-field changes held as AssetMergeFieldChange
 * children. AddFieldChange builds each child with this history's Id as the parent key, and the
 * lookup helpers search those children by field name, ignoring case. FieldsChanged is a number
 * supplied at creation and is kept separate from the count of children.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class AssetMergeHistory : BaseEntity, ITenantEntity
{
    public Guid RollingStockId { get; private set; }
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; private set; }
    public string MergeType { get; private set; } = string.Empty;
    public int FieldsChanged { get; private set; }
    public int? ConfidenceScore { get; private set; }
    /// <summary>
    /// Stamped once by Create with the UTC time; no method here changes it afterwards.
    /// </summary>
    public DateTime MergedAt { get; private set; }

    // Navigation Properties
    public virtual RollingStock RollingStock { get; set; } = null!;
    public virtual ICollection<AssetMergeFieldChange> FieldChanges { get; set; } = new List<AssetMergeFieldChange>();

    // Parameterless constructor for EF Core
    public AssetMergeHistory()
    {
        FieldChanges = new List<AssetMergeFieldChange>();
    }

    // Factory method
    public static AssetMergeHistory Create(
        Guid rollingStockId,
        Guid organizationId,
        Guid userId,
        string mergeType,
        int fieldsChanged,
        int? confidenceScore = null)
    {
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("RollingStockId cannot be empty", nameof(rollingStockId));

        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId cannot be empty", nameof(organizationId));

        if (userId == Guid.Empty)
            throw new ArgumentException("UserId cannot be empty", nameof(userId));

        if (string.IsNullOrWhiteSpace(mergeType))
            throw new ArgumentException("MergeType is required", nameof(mergeType));

        // Zero is allowed, so a merge that changed no fields can still be recorded.
        if (fieldsChanged < 0)
            throw new ArgumentException("FieldsChanged cannot be negative", nameof(fieldsChanged));

        // The bounds are inclusive: 0 and 100 pass, 101 throws, and null skips the check.
        if (confidenceScore.HasValue && (confidenceScore.Value < 0 || confidenceScore.Value > 100))
            throw new ArgumentException("ConfidenceScore must be between 0 and 100", nameof(confidenceScore));

        return new AssetMergeHistory
        {
            RollingStockId = rollingStockId,
            OrganizationId = organizationId,
            UserId = userId,
            MergeType = mergeType,
            FieldsChanged = fieldsChanged,
            ConfidenceScore = confidenceScore,
            MergedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Records a specific field change during a merge operation
    /// </summary>
    public void AddFieldChange(string fieldName, string? oldValue, string? newValue, string mergeStrategy)
    {
        // AssetMergeFieldChange.Create repeats these checks and also rejects an empty
        // MergeHistoryId, so this history needs a non-empty Id before any field is added.
        if (string.IsNullOrWhiteSpace(fieldName))
            throw new ArgumentException("FieldName is required", nameof(fieldName));

        if (string.IsNullOrWhiteSpace(mergeStrategy))
            throw new ArgumentException("MergeStrategy is required", nameof(mergeStrategy));

        var fieldChange = AssetMergeFieldChange.Create(
            this.Id,
            fieldName,
            oldValue,
            newValue,
            mergeStrategy);

        // Nothing stops the same field name from being added twice, and FieldsChanged is left as
        // it was.
        FieldChanges.Add(fieldChange);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets total number of field changes
    /// </summary>
    public int GetFieldChangeCount()
    {
        return FieldChanges.Count;
    }

    /// <summary>
    /// Checks if a specific field was changed in this merge
    /// </summary>
    public bool HasFieldChange(string fieldName)
    {
        // The match ignores case, so "scale" finds a change recorded as "Scale".
        return FieldChanges.Any(fc => fc.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets a specific field change if it exists
    /// </summary>
    public AssetMergeFieldChange? GetFieldChange(string fieldName)
    {
        // When a name was added more than once, this returns the first match in collection order;
        // it returns null when there is no match.
        return FieldChanges.FirstOrDefault(fc => fc.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
    }
}
