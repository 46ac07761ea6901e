/*
 * Describes one text style in a brand kit: a named font family with optional weight, pixel size,
 * line height and letter spacing. It can also point to a linked font asset or a Google Fonts URL.
 * Create requires a name and a font family and trims both, and Update patches only the arguments
 * supplied. Several styles per kit are ordered by SortOrder.
 */
using System.ComponentModel.DataAnnotations;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

public class DppBrandTypography : BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string FontFamily { get; private set; } = string.Empty;
    public string? FontWeight { get; private set; }
    public int? FontSizePx { get; private set; }
    public string? LineHeight { get; private set; }
    public string? LetterSpacing { get; private set; }
    public Guid? FontAssetId { get; private set; }
    public virtual DppAsset? FontAsset { get; private set; }
    public string? GoogleFontsUrl { get; private set; }
    public int SortOrder { get; private set; }

    public Guid BrandKitId { get; private set; }
    public virtual DppBrandKit BrandKit { get; private set; } = null!;

    public DppBrandTypography() { }

    public static DppBrandTypography Create(
        Guid brandKitId,
        string name,
        string fontFamily,
        string? fontWeight = null,
        int? fontSizePx = null,
        int sortOrder = 0)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Typography name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(fontFamily))
            throw new ArgumentException("Font family is required", nameof(fontFamily));

        // LineHeight and LetterSpacing are not accepted here and stay null until Update sets them.
        return new DppBrandTypography
        {
            BrandKitId = brandKitId,
            Name = name.Trim(),
            FontFamily = fontFamily.Trim(),
            FontWeight = fontWeight,
            FontSizePx = fontSizePx,
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(
        string? name = null,
        string? fontFamily = null,
        string? fontWeight = null,
        int? fontSizePx = null,
        string? lineHeight = null,
        string? letterSpacing = null)
    {
        // Name and font family ignore blank input, while the other text fields ignore only null,
        // so an empty string clears them. A null font size leaves the current size in place.
        if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
        if (!string.IsNullOrWhiteSpace(fontFamily)) FontFamily = fontFamily.Trim();
        if (fontWeight != null) FontWeight = fontWeight;
        if (fontSizePx.HasValue) FontSizePx = fontSizePx;
        if (lineHeight != null) LineHeight = lineHeight;
        if (letterSpacing != null) LetterSpacing = letterSpacing;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike Update, this setter and SetGoogleFontsUrl accept null and clear the value.
    /// </summary>
    public void SetFontAsset(Guid? fontAssetId)
    {
        FontAssetId = fontAssetId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetGoogleFontsUrl(string? url)
    {
        GoogleFontsUrl = url;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSortOrder(int order)
    {
        SortOrder = order;
        UpdatedAt = DateTime.UtcNow;
    }
}
