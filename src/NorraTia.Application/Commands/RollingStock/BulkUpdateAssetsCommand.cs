/*
 * Changes one named attribute to one string value across up to 500 rolling stock items of the
 * current tenant organization, and returns how many items were actually changed. The field name is
 * checked against a case-insensitive allow-list, and the organization comes from ITenantService
 * rather than from the command. The matching items that are not deleted are loaded in one query.
 * ApplyFieldUpdate maps the name to the entity method and parses the value where the field needs a
 * bool or enum; items whose value it declines are left untouched and uncounted. Any exception is
 * logged and turned into a generic failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class BulkUpdateAssetsCommand : ICommand<Result<int>>
{
    public List<Guid> ItemIds { get; set; } = new();
    public string FieldName { get; set; } = string.Empty;
    /// <summary>
    /// Null is allowed here, and how null is treated is decided per field in ApplyFieldUpdate.
    /// </summary>
    public string? Value { get; set; }
}

public class BulkUpdateAssetsCommandHandler : ICommandHandler<BulkUpdateAssetsCommand, Result<int>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<BulkUpdateAssetsCommandHandler> _logger;

    /// <summary>
    /// Every entry here has a matching lower-case case in ApplyFieldUpdate, so a name that passes
    /// this check always reaches an entity method. Adding a field needs both an entry here and a
    /// case there.
    /// </summary>
    private static readonly HashSet<string> AllowedFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "StorageLocation",
        "CouplerType",
        "Era",
        "Scale",
        "Color",
        "TruckType",
        "AarType",
        "LegacySubType",
        "Manufacturer",
        "Class",
        "WheelArrangement",
        "MinimumRadius",
        "Notes",
        "Type",
        "Condition",
        "IsPowered",
        "HasDiaphragms",
        "CustomField1",
        "CustomField2"
    };

    public BulkUpdateAssetsCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<BulkUpdateAssetsCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<int>> HandleAsync(BulkUpdateAssetsCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            if (command.ItemIds.Count == 0)
            {
                return Result<int>.Failure("No items specified");
            }

            if (string.IsNullOrWhiteSpace(command.FieldName))
            {
                return Result<int>.Failure("Field name is required");
            }

            if (!AllowedFields.Contains(command.FieldName))
            {
                return Result<int>.Failure($"Field '{command.FieldName}' is not supported for bulk update");
            }

            // This size check comes after the field checks, so a request that is both oversized
            // and names an unsupported field reports the field error.
            if (command.ItemIds.Count > 500)
            {
                return Result<int>.Failure("Cannot bulk update more than 500 items at a time");
            }

            var orgId = _tenantService.GetCurrentTenantId();
            // Guid.Empty means the tenant service gave no organization, and the request stops
            // before any query runs.
            if (orgId == Guid.Empty)
            {
                return Result<int>.Failure("No organization context available");
            }

            var items = await _context.RollingStocks
                .Where(rs => command.ItemIds.Contains(rs.Id)
                          && rs.OrganizationId == orgId
                          && rs.DeletedAt == null)
                .ToListAsync(cancellationToken);

            if (items.Count == 0)
            {
                return Result<int>.Failure("No matching items found");
            }

            var updatedCount = 0;

            foreach (var item in items)
            {
                if (ApplyFieldUpdate(item, command.FieldName, command.Value))
                {
                    // UpdatedAt is stamped only on items whose value was accepted, so rejected
                    // values leave the timestamp as it was.
                    item.UpdatedAt = DateTime.UtcNow;
                    updatedCount++;
                }
            }

            // When nothing is accepted, for example Type set to text no enum member matches, no
            // save is issued and Success(0) is returned.
            if (updatedCount > 0)
            {
                await _context.SaveChangesAsync(cancellationToken);
            }

            // Total is the requested id count, so 10 ids with 7 found and 7 updated logs 7/10.
            _logger.LogInformation(
                "Bulk updated {Field} to '{Value}' on {Count}/{Total} items for org {OrgId}",
                command.FieldName, command.Value, updatedCount, command.ItemIds.Count, orgId);

            return Result<int>.Success(updatedCount);
        }
        catch (Exception ex)
        {
            // The save comes after the loop, so an exception from any item means none of this
            // call's changes are saved, and the caller only sees the generic message.
            _logger.LogError(ex, "Error bulk updating {Field} on {Count} items",
                command.FieldName, command.ItemIds.Count);
            return Result<int>.Failure("An error occurred while updating items");
        }
    }

    /// <summary>
    /// Returns true when an entity method was called and false when the value couldn't be applied.
    /// The name is lower-cased with the invariant culture so any casing, such as "STORAGELOCATION",
    /// reaches the right case.
    /// </summary>
    private static bool ApplyFieldUpdate(Domain.Entities.RollingStock item, string fieldName, string? value)
    {
        switch (fieldName.ToLowerInvariant())
        {
            case "storagelocation":
                // Keeps the item's current LocationId and replaces only the location text.
                item.UpdateLocation(item.LocationId, value);
                return true;

            case "couplertype":
                item.SetCouplerType(value);
                return true;

            case "era":
                item.SetEra(value);
                return true;

            case "scale":
                // A blank or null scale is rejected rather than passed on, unlike fields such as
                // Color whose method receives null directly.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    item.UpdateScale(value);
                    return true;
                }
                return false;

            case "color":
                item.SetColor(value);
                return true;

            case "trucktype":
                item.SetTruckType(value);
                return true;

            case "aartype":
                item.SetAarType(value);
                return true;

            case "legacysubtype":
                item.SetSubType(value);
                return true;

            case "manufacturer":
                // The manufacturer follows the same rule as scale: null or blank text returns
                // false and leaves the item unchanged.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    item.UpdateManufacturer(value);
                    return true;
                }
                return false;

            case "class":
                item.SetClass(value);
                return true;

            case "wheelarrangement":
                item.SetWheelArrangement(value);
                return true;

            case "minimumradius":
                item.SetMinimumRadius(value);
                return true;

            case "notes":
                item.SetNotes(value);
                return true;

            case "type":
                // Parsing ignores case and, as Enum.TryParse does, also accepts numeric strings.
                // Null or unmatched text returns false.
                if (Enum.TryParse<Domain.Enums.RollingStockType>(value, true, out var typeValue))
                {
                    item.UpdateType(typeValue);
                    return true;
                }
                return false;

            case "condition":
                if (Enum.TryParse<Domain.Enums.ItemCondition>(value, true, out var conditionValue))
                {
                    item.UpdateCondition(conditionValue, null);
                    return true;
                }
                return false;

            case "ispowered":
                // bool.TryParse accepts "true" or "false" in any case. Null or empty text clears
                // the flag to null, and any other text, including whitespace-only, is rejected.
                if (bool.TryParse(value, out var poweredValue))
                {
                    item.SetIsPowered(poweredValue);
                    return true;
                }
                if (string.IsNullOrEmpty(value))
                {
                    item.SetIsPowered(null);
                    return true;
                }
                return false;

            case "hasdiaphragms":
                // Uses the same three-way rule as IsPowered: parsed bool, null or empty to clear,
                // anything else rejected.
                if (bool.TryParse(value, out var diaphragmsValue))
                {
                    item.SetHasDiaphragms(diaphragmsValue);
                    return true;
                }
                if (string.IsNullOrEmpty(value))
                {
                    item.SetHasDiaphragms(null);
                    return true;
                }
                return false;

            case "customfield1":
                item.SetCustomField1(value);
                return true;

            case "customfield2":
                item.SetCustomField2(value);
                return true;

            default:
                // Only reached if AllowedFields gains a name without a case here.
                return false;
        }
    }
}
