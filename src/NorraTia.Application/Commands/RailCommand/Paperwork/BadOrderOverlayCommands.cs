/*
 * Creates and edits bad-order overlays on car cards, always within the caller's current tenant.
 * Each handler follows the same path: read the tenant, check the input, change the data, call
 * SaveChangesAsync, and return a BadOrderOverlayCommandResult. Expected problems and thrown
 * exceptions both come back as Success = false with a message, so callers never see an exception.
 * The update handler only finds overlays in the caller's tenant whose DeletedAt is null.
 * ClearBadOrderOverlayCommand reuses the same result type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

/// <summary>
/// When Success is false, ErrorMessage explains why. Id is only assigned on success, so a failed
/// result leaves it at Guid.Empty.
/// </summary>
public class BadOrderOverlayCommandResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateBadOrderOverlayCommand : ICommand<BadOrderOverlayCommandResult>
{
    public Guid CarCardId { get; set; }
    public string? Reason { get; set; }
    public DateTime? DiscoveredAt { get; set; }
}

public class CreateBadOrderOverlayCommandHandler : ICommandHandler<CreateBadOrderOverlayCommand, BadOrderOverlayCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateBadOrderOverlayCommandHandler> _logger;

    public CreateBadOrderOverlayCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateBadOrderOverlayCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<BadOrderOverlayCommandResult> HandleAsync(CreateBadOrderOverlayCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // With no tenant, the handler returns before touching the database, so nothing is
            // added or saved.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
                return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = "Organization context not found" };

            // Only an empty Guid is rejected here. Reason and DiscoveredAt go on to
            // BadOrderOverlay.Create as given, nulls included.
            if (command.CarCardId == Guid.Empty)
                return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = "CarCard is required" };

            var overlay = BadOrderOverlay.Create(tenantId.Value, command.CarCardId, command.Reason, command.DiscoveredAt);
            _context.BadOrderOverlays.Add(overlay);
            // The log line and the result read overlay.Id only after saving, so both report the
            // row that was written.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created BadOrderOverlay {Id} on CarCard {CarCardId}", overlay.Id, command.CarCardId);

            return new BadOrderOverlayCommandResult { Success = true, Id = overlay.Id };
        }
        catch (Exception ex)
        {
            // This catch covers everything in the try: failures from Create, from
            // SaveChangesAsync, and cancellation exceptions. They are logged and returned as a
            // failed result carrying ex.Message.
            _logger.LogError(ex, "Error creating BadOrderOverlay on CarCard {CarCardId}", command.CarCardId);
            return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

public class UpdateBadOrderOverlayCommand : ICommand<BadOrderOverlayCommandResult>
{
    public Guid Id { get; set; }
    public string? Reason { get; set; }
}

public class UpdateBadOrderOverlayCommandHandler : ICommandHandler<UpdateBadOrderOverlayCommand, BadOrderOverlayCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateBadOrderOverlayCommandHandler> _logger;

    public UpdateBadOrderOverlayCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateBadOrderOverlayCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<BadOrderOverlayCommandResult> HandleAsync(UpdateBadOrderOverlayCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
                return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = "Organization context not found" };

            // The query also filters on tenant and DeletedAt == null. An overlay from another
            // organization or a soft-deleted one therefore gets the same "not found" answer as a
            // missing Id.
            var overlay = await _context.BadOrderOverlays
                .FirstOrDefaultAsync(o => o.Id == command.Id && o.OrganizationId == tenantId.Value && o.DeletedAt == null, cancellationToken);

            if (overlay == null)
                return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = "Bad-order overlay not found" };

            // The loaded entity is changed in place, and the SaveChangesAsync that follows writes
            // the change. A null Reason is passed straight to UpdateReason.
            overlay.UpdateReason(command.Reason);

            await _context.SaveChangesAsync(cancellationToken);

            return new BadOrderOverlayCommandResult { Success = true, Id = overlay.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating BadOrderOverlay {Id}", command.Id);
            return new BadOrderOverlayCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Names the overlay to clear by Id. ClearingNotes is optional.
/// </summary>
public class ClearBadOrderOverlayCommand : ICommand<BadOrderOverlayCommandResult>
{
    public Guid Id { get; set; }
    public string? ClearingNotes { get; set; }
}
