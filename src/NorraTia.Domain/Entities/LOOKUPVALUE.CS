using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an individual lookup value within a category (e.g., "Conestoga" in RollingStockType)
/// </summary>
public class LookupValue : BaseEntity
{
    /// <summary>
    /// Foreign key to LookupType
    /// </summary>
    public Guid LookupTypeId { get; set; }

    public virtual LookupType LookupType { get; set; } = null!;

    /// <summary>
    /// Unique code for this value within its type
    /// Examples: "Conestoga", "Boxcar", "Flatcar", etc.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Display value shown to users
    /// </summary>
    public string DisplayValue { get; set; } = string.Empty;

    /// <summary>
    /// Optional description/details
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Numeric value for sorting, comparison, or calculations
    /// </summary>
    public int NumericValue { get; set; }

    /// <summary>
    /// Display order within the category
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Is this value currently active/available for use?
    /// Soft delete - inactive values cannot be selected for new records
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Is this a system value that cannot be deleted?
    /// </summary>
    public bool IsSystem { get; set; }

    /// <summary>
    /// JSON object containing translations for display values
    /// Example: {"fr": "Wagon couvert", "de": "Bedeckter Waggon"}
    /// </summary>
    public string? Translations { get; set; }

    /// <summary>
    /// Additional metadata in JSON format for extended properties
    /// </summary>
    public string? Metadata { get; set; }

    /// <summary>
    /// Get translated display value for specific language
    /// </summary>
    public string GetDisplayValue(string languageCode = "en")
    {
        if (languageCode == "en" || string.IsNullOrEmpty(Translations))
            return DisplayValue;

        try
        {
            var translations = JsonSerializer.Deserialize<Dictionary<string, string>>(Translations);
            return translations?.GetValueOrDefault(languageCode, DisplayValue) ?? DisplayValue;
        }
        catch
        {
            return DisplayValue;
        }
    }

    /// <summary>
    /// Get metadata as dictionary
    /// </summary>
    public Dictionary<string, object>? GetMetadata()
    {
        if (string.IsNullOrEmpty(Metadata))
            return null;

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object>>(Metadata);
        }
        catch
        {
            return null;
        }
    }
}
