/*
 * Moves one live layout equipment assignment to a new kind of location chosen by a string in the
 * command. HandleAsync resolves the tenant and loads the assignment scoped to it and not
 * soft-deleted. It then switches on the lowered LocationType, checks the fields that location
 * needs, and calls exactly one of the assignment's placement methods. The change is saved in one
 * call and logged. A missing tenant, missing assignment, missing field, unknown type or thrown
 * exception each comes back as Success false with a message.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.EquipmentAssignments;

public class UpdateEquipmentLocationCommandHandler : ICommandHandler<UpdateEquipmentLocationCommand, UpdateEquipmentLocationResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateEquipmentLocationCommandHandler> _logger;

    public UpdateEquipmentLocationCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateEquipmentLocationCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateEquipmentLocationResult> HandleAsync(UpdateEquipmentLocationCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // The tenant comes from ITenantService, and the command carries no organization id.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateEquipmentLocationResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            var assignment = await _context.LayoutEquipmentAssignments
                .FirstOrDefaultAsync(a =>
                    a.Id == command.AssignmentId &&
                    a.OrganizationId == tenantId.Value &&
                    a.DeletedAt == null, cancellationToken);

            // An id from another organization or an already-deleted assignment is reported the
            // same as a missing one.
            if (assignment == null)
            {
                return new UpdateEquipmentLocationResult
                {
                    Success = false,
                    ErrorMessage = "Equipment assignment not found"
                };
            }

            // The log below records the caller's original casing, not this lowered value.
            switch (command.LocationType.ToLowerInvariant())
            {
                case "industry":
                    // Each case checks only the fields it needs. Extra fields sent for other
                    // location types are ignored.
                    if (!command.IndustryId.HasValue)
                        return new UpdateEquipmentLocationResult { Success = false, ErrorMessage = "Industry ID is required for industry location" };
                    // TrackName may be null here and is passed through as given.
                    assignment.SpotAtIndustry(command.IndustryId.Value, command.TrackName);
                    break;
                case "block":
                    // An empty BlockId is treated the same as a null one.
                    if (string.IsNullOrEmpty(command.BlockId))
                        return new UpdateEquipmentLocationResult { Success = false, ErrorMessage = "Block ID is required for block location" };
                    assignment.PlaceOnBlock(command.BlockId, command.TrackName);
                    break;
                case "train":
                    // Both parts are needed, so a symbol without a position, or a position without
                    // a symbol, fails. A position of 0 or a negative number passes this check,
                    // since only HasValue is tested.
                    if (string.IsNullOrEmpty(command.TrainSymbol) || !command.PositionInTrain.HasValue)
                        return new UpdateEquipmentLocationResult { Success = false, ErrorMessage = "Train symbol and position are required for train location" };
                    // TrackName is not passed for trains.
                    assignment.AssignToTrain(command.TrainSymbol, command.PositionInTrain.Value);
                    break;
                case "staging":
                    // Staging reuses BlockId and ignores TrackName.
                    if (string.IsNullOrEmpty(command.BlockId))
                        return new UpdateEquipmentLocationResult { Success = false, ErrorMessage = "Block ID is required for staging location" };
                    assignment.MoveToStaging(command.BlockId);
                    break;
                case "storage":
                    // Storage needs no extra fields.
                    assignment.MoveToStorage();
                    break;
                // A null LocationType never reaches this case: ToLowerInvariant throws first and
                // the catch returns the generic error.
                default:
                    // An unknown type returns before anything is saved, so the assignment stays
                    // unchanged.
                    return new UpdateEquipmentLocationResult { Success = false, ErrorMessage = $"Unknown location type: {command.LocationType}" };
            }

            // Saving happens only after a known type has been applied successfully.
            await _context.SaveChangesAsync(cancellationToken);

            // This line is reached only on success, so failures that return early are not logged
            // at information level.
            _logger.LogInformation(
                "Updated equipment {AssignmentId} location to {LocationType}",
                command.AssignmentId,
                command.LocationType);

            return new UpdateEquipmentLocationResult { Success = true };
        }
        catch (Exception ex)
        {
            // Exceptions from SaveChangesAsync land here too, after the in-memory assignment has
            // already been changed.
            _logger.LogError(ex, "Error updating equipment location {AssignmentId}", command.AssignmentId);
            return new UpdateEquipmentLocationResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating equipment location"
            };
        }
    }
}
