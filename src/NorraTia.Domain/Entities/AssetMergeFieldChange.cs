/*
 * Records one field's old and new values, along with the strategy string used for that field,
 * within a merge, and links to the parent AssetMergeHistory through MergeHistoryId. Values are
 * kept as nullable strings, and the comparison and display helpers treat null, empty and
 * whitespace alike as empty.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class AssetMergeFieldChange : BaseEntity
{
    public Guid MergeHistoryId { get; private set; }
    public string FieldName { get; private set; } = string.Empty;
    public string? OldValue { get; private set; }
    public string? NewValue { get; private set; }
    public string MergeStrategy { get; private set; } = string.Empty;

    // Navigation Property
    public virtual AssetMergeHistory MergeHistory { get; set; } = null!;

    // Parameterless constructor for EF Core
    public AssetMergeFieldChange() { }

    // Factory method
    public static AssetMergeFieldChange Create(
        Guid mergeHistoryId,
        string fieldName,
        string? oldValue,
        string? newValue,
        string mergeStrategy)
    {
        // Create requires the parent ID, a field name and a strategy; either value may be null.
        if (mergeHistoryId == Guid.Empty)
            throw new ArgumentException("MergeHistoryId cannot be empty", nameof(mergeHistoryId));

        if (string.IsNullOrWhiteSpace(fieldName))
            throw new ArgumentException("FieldName is required", nameof(fieldName));

        if (string.IsNullOrWhiteSpace(mergeStrategy))
            throw new ArgumentException("MergeStrategy is required", nameof(mergeStrategy));

        return new AssetMergeFieldChange
        {
            MergeHistoryId = mergeHistoryId,
            FieldName = fieldName,
            OldValue = oldValue,
            NewValue = newValue,
            MergeStrategy = mergeStrategy,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Determines if the field value actually changed
    /// </summary>
    public bool HasValueChanged()
    {
        // Handle null/empty comparison
        bool oldIsEmpty = string.IsNullOrWhiteSpace(OldValue);
        // Whitespace-only counts as empty, so OldValue "  " with NewValue null gives false; other
        // values compare ordinally and case-sensitively, so "HO" against "ho" gives true.
        bool newIsEmpty = string.IsNullOrWhiteSpace(NewValue);

        if (oldIsEmpty && newIsEmpty)
            return false;

        if (oldIsEmpty != newIsEmpty)
            return true;

        return !string.Equals(OldValue, NewValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gets a human-readable summary of the change
    /// </summary>
    public string GetChangeSummary()
    {
        // For example, FieldName Scale with OldValue null, NewValue HO and strategy Manual renders
        // as "Scale: (empty) → HO (Manual)".
        var oldDisplay = string.IsNullOrWhiteSpace(OldValue) ? "(empty)" : OldValue;
        var newDisplay = string.IsNullOrWhiteSpace(NewValue) ? "(empty)" : NewValue;

        return $"{FieldName}: {oldDisplay} → {newDisplay} ({MergeStrategy})";
    }

    /// <summary>
    /// Updates the merge strategy used for this field (for corrections/audits)
    /// </summary>
    public void UpdateMergeStrategy(string mergeStrategy)
    {
        // Only the strategy can change after creation; the field name and both values stay as
        // recorded.
        if (string.IsNullOrWhiteSpace(mergeStrategy))
            throw new ArgumentException("MergeStrategy is required", nameof(mergeStrategy));

        MergeStrategy = mergeStrategy;
        UpdatedAt = DateTime.UtcNow;
    }
}
