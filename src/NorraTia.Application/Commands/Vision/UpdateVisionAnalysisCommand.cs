/*
 * Applies a user's manual corrections to a rolling stock item identified by vision analysis, and
 * reports the outcome as a bool. The handler loads the item whose Id equals AnalysisId. It then
 * calls the item's update methods only for the fields the command supplies, leaves everything else
 * as loaded, and saves once at the end. It returns false when no item matches or when saving
 * throws; exceptions during loading or the updates themselves are not caught.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Vision;

/// <summary>
/// Command to manually correct vision analysis results.
/// </summary>
public class UpdateVisionAnalysisCommand : ICommand<bool>
{
    /// <summary>
    /// Matched against RollingStocks by Id, not against any analysis log record.
    /// </summary>
    public Guid AnalysisId { get; set; }

    // Corrected fields
    public string? ReportingMark { get; set; }
    public string? RoadNumber { get; set; }
    public RollingStockType? ItemType { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public Scale? Scale { get; set; }
    public InventoryEra? Era { get; set; }
    public ItemCondition? Condition { get; set; }
    public string? ManualNotes { get; set; }

    /// <summary>
    /// If true, marks the result as verified by the user with 100% confidence.
    /// </summary>
    public bool IsVerified { get; set; }
}

public class UpdateVisionAnalysisHandler : ICommandHandler<UpdateVisionAnalysisCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateVisionAnalysisHandler> _logger;

    public UpdateVisionAnalysisHandler(
        IApplicationDbContext context,
        ILogger<UpdateVisionAnalysisHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(UpdateVisionAnalysisCommand command, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Updating vision analysis {AnalysisId} with manual corrections", command.AnalysisId);

        // 1. Find the Rolling Stock; AnalysisId is the ID of the RollingStock being processed.
        var item = await _context.RollingStocks
            .FirstOrDefaultAsync(x => x.Id == command.AnalysisId, cancellationToken);

        if (item == null)
        {
            _logger.LogWarning("Rolling stock {RollingStockId} not found", command.AnalysisId);
            return false;
        }

        // 2. Update fields
        
        // Basic corrections
        if (!string.IsNullOrEmpty(command.ReportingMark) || !string.IsNullOrEmpty(command.RoadNumber))
        {
             // Scale is passed back as its string form; a corrected Scale or Era is applied below.
             item.UpdateBasicInfo(
                command.ReportingMark ?? item.ReportingMark,
                item.RoadName,
                command.RoadNumber ?? item.RoadNumber,
                item.Type,
                item.Scale.ToString()
             );
        }

        // Runs when either Manufacturer or Model is non-empty. A null one falls back to the item's
        // current value, while the SKU and year are passed through unchanged.
        if (!string.IsNullOrEmpty(command.Manufacturer) || !string.IsNullOrEmpty(command.Model))
        {
            item.UpdateTechnicalSpecs(
                command.Manufacturer ?? item.Manufacturer,
                command.Model ?? item.ModelNumber,
                item.ManufacturerSku,
                item.YearManufactured
            );
        }
        
        // Runs after the basic-info update, so the ItemType branch below sends the
        // already-corrected scale string back to UpdateBasicInfo.
        if (!string.IsNullOrWhiteSpace(command.Scale?.Name))
        {
            item.UpdateScale(command.Scale.Name);
        }

        if (command.Era.HasValue)
        {
            // The era is stored as the enum member's name string.
            item.SetEra(command.Era.Value.ToString());
        }

        if (command.Condition.HasValue)
        {
            // Only the condition value is supplied; the method's second argument is always null
            // here.
            item.UpdateCondition(command.Condition.Value, null);
        }

        // Null or empty notes leave the existing notes alone, so this command cannot clear notes.
        if (!string.IsNullOrEmpty(command.ManualNotes))
        {
             item.UpdateNotes(command.ManualNotes);
        }

        if (command.ItemType.HasValue)
        {
             // Comparing first skips the call when the type is unchanged. The other basic fields
             // are re-sent from the item's current values, which already include any corrections
             // made above.
             if (command.ItemType.Value != item.Type)
             {
                 // Re-using UpdateBasicInfo handles the type update
                  item.UpdateBasicInfo(item.ReportingMark, item.RoadName, item.RoadNumber, command.ItemType.Value, item.Scale.ToString());
             }
        }
        
        // When IsVerified is false, the existing vision confidence is left as it is rather than
        // lowered.
        if (command.IsVerified)
        {
            // Verified by user, 100% confidence
            item.SetVisionConfidence(1.0m);
        }

        try
        {
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Successfully updated vision analysis {AnalysisId}", command.AnalysisId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update vision analysis {AnalysisId}", command.AnalysisId);
            return false;
        }
    }
}
