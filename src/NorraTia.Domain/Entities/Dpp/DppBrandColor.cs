/*
 * Represents one named color in a brand kit, linked to its kit by BrandKitId, with optional RGB,
 * CMYK, Pantone and category details stored as free text. Create and Update both make sure the hex
 * code starts with '#'. SortOrder places the color among its sibling colors.
 */
using System.ComponentModel.DataAnnotations;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

public class DppBrandColor : BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string HexCode { get; private set; } = string.Empty;
    public string? RgbValue { get; private set; }
    public string? CmykValue { get; private set; }
    public string? PantoneCode { get; private set; }
    public string? Category { get; private set; }
    public int SortOrder { get; private set; }

    public Guid BrandKitId { get; private set; }
    public virtual DppBrandKit BrandKit { get; private set; } = null!;

    public DppBrandColor() { }

    public static DppBrandColor Create(
        Guid brandKitId,
        string name,
        string hexCode,
        string? category = null,
        int sortOrder = 0)
    {
        // Only name and hex code are checked for blanks; the hex string is not validated beyond
        // adding the prefix.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Color name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(hexCode))
            throw new ArgumentException("Hex code is required", nameof(hexCode));

        // Name is trimmed but the hex code is not. 'ff0000' is stored as '#ff0000', and '#ff0000'
        // is kept as is.
        return new DppBrandColor
        {
            BrandKitId = brandKitId,
            Name = name.Trim(),
            HexCode = hexCode.StartsWith("#") ? hexCode : "#" + hexCode,
            Category = category,
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(
        string? name = null,
        string? hexCode = null,
        string? rgbValue = null,
        string? cmykValue = null,
        string? pantoneCode = null,
        string? category = null)
    {
        // Name and hex code are skipped when blank, while the other fields are skipped only when
        // null. Passing an empty string therefore clears RgbValue, CmykValue, PantoneCode or
        // Category.
        if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
        if (!string.IsNullOrWhiteSpace(hexCode))
            HexCode = hexCode.StartsWith("#") ? hexCode : "#" + hexCode;
        if (rgbValue != null) RgbValue = rgbValue;
        if (cmykValue != null) CmykValue = cmykValue;
        if (pantoneCode != null) PantoneCode = pantoneCode;
        if (category != null) Category = category;

        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSortOrder(int order)
    {
        SortOrder = order;
        UpdatedAt = DateTime.UtcNow;
    }
}
