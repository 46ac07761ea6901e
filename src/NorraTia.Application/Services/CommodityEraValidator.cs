/*
 * Looks up a commodity's era validity row by normalised name and returns an error message or null.
 * Null means the commodity is acceptable, either because the catalog has no non-deleted row for it
 * or because the row's IsValidFor accepts the layout era.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

/// <summary>
/// Checks a commodity against its era window in the platform-global
/// <c>CommodityEraValidities</c> catalog, keyed by the trimmed, lower-cased name.
/// </summary>
public sealed class CommodityEraValidator : ICommodityEraValidator
{
    private readonly IApplicationDbContext _db;

    public CommodityEraValidator(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<string?> ValidateAsync(string commodity, RailroadEra layoutEra, CancellationToken ct = default)
    {
        // " Coal " and "coal" both look up "coal", so matching depends on catalog names being
        // stored trimmed and lower-cased.
        var name = commodity.Trim().ToLowerInvariant();
        var validity = await _db.CommodityEraValidities
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.CommodityName == name && v.DeletedAt == null, ct);

        // Commodities absent from the catalog pass.
        if (validity == null || validity.IsValidFor(layoutEra))
            return null;

        // A row with only an earliest era of X gives "X onward". The message below shows the
        // trimmed name in its original case and ends with the row's notes when present.
        var window = validity.LatestEra.HasValue
            ? $"{validity.EarliestEra} to {validity.LatestEra}"
            : $"{validity.EarliestEra} onward";
        return $"Commodity '{commodity.Trim()}' is out of era for {layoutEra} (valid {window})"
            + (validity.Notes != null ? $": {validity.Notes}" : ".");
    }
}
