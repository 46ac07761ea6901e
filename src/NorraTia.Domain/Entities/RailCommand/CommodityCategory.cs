using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// An RSP commodity category — the two-digit CC level of a commodity code (CC.SSS.VV).
/// Only the official 00–89 band is accepted; 90–99 is the user namespace.
/// </summary>
public class CommodityCategory : BaseEntity
{
    /// <summary>Two-digit category code, "00"–"89".</summary>
    public string Code { get; private set; } = string.Empty;

    /// <summary>RSP category name.</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>Optional shorter form of the name (≤15 chars).</summary>
    public string? ShortName { get; private set; }

    /// <summary>Default production role for commodities in this category. Optional.</summary>
    public ProductionRole? DefaultProductionRole { get; private set; }

    public string? Notes { get; private set; }

    private CommodityCategory() { }

    public static CommodityCategory Create(
        string code,
        string name,
        ProductionRole? defaultProductionRole = null,
        string? shortName = null,
        string? notes = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));
        // The code must parse and sit at category level; a deeper code such as CC.SSS.VV is
        // rejected.
        if (!NorraTia.Domain.ValueObjects.RspCommodityCode.TryParse(code, out var parsed) ||
            parsed.Level != RspCodeLevel.Category)
            throw new ArgumentException("Code must be a two-digit RSP category code (CC).", nameof(code));
        // User-namespace categories in the 90–99 band cannot be created through this path.
        if (!parsed.IsOfficial)
            throw new ArgumentException("Official categories must be in the 00–89 band (90–99 is the user namespace).", nameof(code));
        // Length is checked before trimming, so 16 characters including spaces throws even if the
        // trimmed text would fit.
        if (shortName is not null && shortName.Length > 15)
            throw new ArgumentException("ShortName must be 15 characters or fewer.", nameof(shortName));

        return new CommodityCategory
        {
            Code = parsed.CategoryCode,
            Name = name.Trim(),
            ShortName = string.IsNullOrWhiteSpace(shortName) ? null : shortName.Trim(),
            DefaultProductionRole = defaultProductionRole,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = DateTime.UtcNow,
        };
    }
}
