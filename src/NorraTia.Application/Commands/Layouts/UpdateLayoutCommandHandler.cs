/*
 * Applies a partial update to one layout of the current organization. HandleAsync checks the
 * tenant and loads the layout by id and organization. It then goes through field groups, calling a
 * Layout update method for each group that has at least one supplied value. Unsupplied values in
 * that group are filled from the current entity. All changes are saved by one SaveChangesAsync at
 * the end, and any exception becomes a failure result with a generic message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using CQRSHandler = NorraTia.SharedKernel.ICommandHandler<NorraTia.Application.Commands.Layouts.UpdateLayoutCommand, NorraTia.Application.Commands.Layouts.UpdateLayoutResult>;

namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Handler for updating layouts
/// </summary>
public class UpdateLayoutCommandHandler : CQRSHandler
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateLayoutCommandHandler> _logger;

    public UpdateLayoutCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateLayoutCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateLayoutResult> HandleAsync(
        UpdateLayoutCommand command, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateLayoutResult 
                { 
                    Success = false, 
                    ErrorMessage = "Organization context not found" 
                };
            }

            // Find existing layout
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.Id && l.OrganizationId == tenantId.Value, cancellationToken);

            if (layout == null)
            {
                return new UpdateLayoutResult 
                { 
                    Success = false, 
                    ErrorMessage = "Layout not found or access denied" 
                };
            }

            _logger.LogInformation("Updating layout {LayoutId} for organization {OrganizationId}", 
                command.Id, tenantId.Value);

            // Update basic information
            if (!string.IsNullOrWhiteSpace(command.Name) || !string.IsNullOrWhiteSpace(command.Scale))
            {
                // Runs only when Name or Scale is non-blank, so a request that changes only
                // Description, Theme or Location leaves all of them unchanged. A null field
                // keeps the stored value.
                layout.UpdateDetails(
                    name: command.Name ?? layout.Name,
                    description: command.Description ?? layout.Description,
                    scale: command.Scale ?? layout.Scale,
                    theme: command.Theme ?? layout.Theme,
                    location: command.Location ?? layout.Location);
            }

            // Update dimensions if provided
            if (command.LengthFeet.HasValue || command.WidthFeet.HasValue || 
                command.HeightFeet.HasValue || !string.IsNullOrWhiteSpace(command.Shape) || 
                command.Levels.HasValue)
            {
                // Levels falls back to 1 when neither the command nor the stored dimensions have a
                // value. Example: sending only HeightFeet = 2 for a layout with no dimensions
                // passes null length and width, height 2, null shape and 1 level.
                var dimensions = LayoutDimensions.Create(
                    command.LengthFeet ?? layout.Dimensions?.LengthFeet,
                    command.WidthFeet ?? layout.Dimensions?.WidthFeet,
                    command.HeightFeet ?? layout.Dimensions?.HeightFeet,
                    command.Shape ?? layout.Dimensions?.Shape,
                    command.Levels ?? layout.Dimensions?.Levels ?? 1);
                layout.UpdateDimensions(dimensions);
            }

            // Update status if provided
            if (command.Status.HasValue)
            {
                // Status has its own call, so a status-only request works without Name or Scale.
                layout.UpdateStatus(command.Status.Value);
            }

            // Update operations configuration if any operations data is provided
            if (command.SupportsOperations.HasValue || command.MaxTrains.HasValue || 
                command.MaxOperators.HasValue || command.SessionDuration.HasValue || 
                command.ComplexityLevel.HasValue)
            {
                // Example: sending only MaxTrains = 6 passes 6 together with the stored
                // SupportsOperations, MaxOperators, SessionDuration and ComplexityLevel.
                layout.ConfigureForOperations(
                    command.SupportsOperations ?? layout.SupportsOperations,
                    command.MaxTrains ?? layout.MaxTrains,
                    command.MaxOperators ?? layout.MaxOperators,
                    command.SessionDuration ?? layout.SessionDuration,
                    command.ComplexityLevel ?? layout.ComplexityLevel);
            }

            // Update operations technology if provided
            if (command.HasDCC.HasValue || command.HasJMRI.HasValue || 
                command.HasRFIDReaders.HasValue || command.HasCameras.HasValue || 
                command.HasSignalSystem.HasValue)
            {
                // Same fill-from-entity pattern: one supplied flag is enough to call the method,
                // and the rest keep their stored values.
                layout.UpdateOperationsTechnology(
                    command.HasDCC ?? layout.HasDCC,
                    command.HasJMRI ?? layout.HasJMRI,
                    command.HasRFIDReaders ?? layout.HasRFIDReaders,
                    command.HasCameras ?? layout.HasCameras,
                    command.HasSignalSystem ?? layout.HasSignalSystem);
            }

            // Update virtual operations if requested
            if (command.AllowVirtualOperations.HasValue && command.AllowVirtualOperations.Value)
            {
                // AllowRemoteControl sent without AllowVirtualOperations = true is not applied.
                // When it is omitted, the stored value is passed again.
                layout.EnableVirtualOperations(command.AllowRemoteControl ?? layout.AllowRemoteControl);
            }

            // Update visibility
            if (command.IsPublic.HasValue)
            {
                if (command.IsPublic.Value)
                {
                    layout.MakePublic();
                }
                else
                {
                    layout.MakePrivate();
                }
            }

            // Update track plan if provided
            if (command.TrackPlan != null)
            {
                // The check is only for null, so an empty string replaces the stored plan.
                layout.UpdateTrackPlan(command.TrackPlan);
            }

            // Update dispatcher layout if provided
            if (command.DispatcherLayout != null)
            {
                // Same null-only rule: an empty dispatcher layout replaces the stored one.
                layout.UpdateDispatcherLayout(command.DispatcherLayout);
            }

            // Update canvas settings if any canvas parameters are provided
            if (command.CanvasWidth.HasValue || command.CanvasHeight.HasValue || 
                command.GridSize.HasValue || command.SnapToGrid.HasValue)
            {
                // Example: sending only GridSize = 20 passes 20 with the stored width, height and
                // snap setting.
                layout.UpdateCanvasSettings(
                    command.CanvasWidth ?? layout.CanvasWidth,
                    command.CanvasHeight ?? layout.CanvasHeight,
                    command.GridSize ?? layout.GridSize,
                    command.SnapToGrid ?? layout.SnapToGrid);
            }

            // Runs only after every group has been applied. If a domain method throws before this
            // point, the catch returns without saving.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully updated layout {LayoutId} for organization {OrganizationId}", 
                command.Id, tenantId.Value);

            // Id comes from the loaded entity, which matched command.Id.
            return new UpdateLayoutResult { Success = true, Id = layout.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating layout {LayoutId}", command.Id);
            return new UpdateLayoutResult 
            { 
                Success = false, 
                ErrorMessage = "An error occurred while updating the layout" 
            };
        }
    }
}
