/*
 * Applies one field value to a set of rolling stock items chosen by id. It returns false for empty
 * input, no matches or an unrecognised field name, and true once the loop finishes and the save
 * has run. Items are loaded in one query filtered only by id and by not being deleted. A switch on
 * the exact field name then calls the entity method for each item, followed by a single save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class BulkUpdateRollingStockCommand : ICommand<bool>
{
    public List<Guid> ItemIds { get; set; } = [];
    public string FieldName { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
}

public class BulkUpdateRollingStockCommandHandler : ICommandHandler<BulkUpdateRollingStockCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<BulkUpdateRollingStockCommandHandler> _logger;

    public BulkUpdateRollingStockCommandHandler(
        IApplicationDbContext context,
        ILogger<BulkUpdateRollingStockCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(BulkUpdateRollingStockCommand command, CancellationToken cancellationToken = default)
    {
        if (command.ItemIds.Count == 0 || string.IsNullOrEmpty(command.FieldName))
            return false;

        var items = await _context.RollingStocks
            .Where(r => command.ItemIds.Contains(r.Id) && r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        if (items.Count == 0)
            return false;

        foreach (var item in items)
        {
            // Matching is case-sensitive, so "scale" falls to the default case. The name is the
            // same for every item, so this happens on the first item before any change, and
            // nothing is saved.
            switch (command.FieldName)
            {
                case "Type":
                    // If the text doesn't parse, the item is left unchanged and the handler still
                    // returns true. A parsed value goes to SetClassificationOverride as its enum
                    // name with a null second argument.
                    if (Enum.TryParse<RollingStockType>(command.NewValue, true, out var typeEnum))
                    {
                        item.SetClassificationOverride(typeEnum.ToString(), null);
                    }
                    break;
                case "Scale":
                    // Passes the item's current basic fields back with only the scale replaced. A
                    // null reporting mark is passed as "" and a null road name as "Unknown".
                    item.UpdateBasicInfo(
                        item.ReportingMark ?? "",
                        item.RoadName ?? "Unknown",
                        item.RoadNumber,
                        item.Type,
                        command.NewValue);
                    break;
                case "Era":
                    item.SetEra(command.NewValue);
                    break;
                case "CouplerType":
                    item.SetCouplerType(command.NewValue);
                    break;
                case "Condition":
                    if (Enum.TryParse<ItemCondition>(command.NewValue, true, out var conditionEnum))
                    {
                        item.UpdateCondition(conditionEnum, null);
                    }
                    break;
                case "StorageLocation":
                    // Passes null as the location id and the new text as the location.
                    item.UpdateLocation(null, command.NewValue);
                    break;
                case "CustomField1":
                    item.SetCustomField1(command.NewValue);
                    break;
                case "CustomField2":
                    item.SetCustomField2(command.NewValue);
                    break;
                default:
                    _logger.LogWarning("Unknown bulk edit field: {Field}", command.FieldName);
                    return false;
            }
        }

        await _context.SaveChangesAsync(cancellationToken);

        // The count is the number of loaded items, including any whose Type or Condition text
        // failed to parse.
        _logger.LogInformation("Bulk updated {Field} to '{Value}' on {Count} items",
            command.FieldName, command.NewValue, items.Count);
        return true;
    }
}
