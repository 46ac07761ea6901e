/*
 * Applies a partial update to a layout that belongs to the caller's organization. After the tenant
 * and ownership checks, each group of fields is applied only when the command carries a value for
 * it, and missing fields in that group are filled from the layout's current values. The groups are
 * status, dimensions, details, track plan, operations, visibility, streaming, dispatcher layout
 * and canvas. Each group goes through its own domain method on the tracked layout, and one
 * SaveChangesAsync at the end writes all changes together. Unlike the signal head handlers, this
 * handler catches no exceptions, so they reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Handler for updating an existing model railroad layout.
/// Uses Domain methods for status-specific updates and partial-update semantics for the rest.
/// </summary>
public class UpdateLayoutCommandHandler : ICommandHandler<UpdateLayoutCommand, UpdateLayoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateLayoutCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<UpdateLayoutResult> HandleAsync(UpdateLayoutCommand command, CancellationToken cancellationToken = default)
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

        // Apply status via domain method so timestamps and validation flags are set correctly
        if (command.Status.HasValue)
        {
            // InProgress and Operational go through dedicated domain methods; Completed and any
            // other value go through UpdateStatus with the value as given.
            switch (command.Status.Value)
            {
                case Domain.Entities.LayoutStatus.InProgress:
                    layout.StartConstruction();
                    break;
                case Domain.Entities.LayoutStatus.Operational:
                    layout.MarkOperational();
                    break;
                case Domain.Entities.LayoutStatus.Completed:
                default:
                    layout.UpdateStatus(command.Status.Value);
                    break;
            }
        }

        // Dimensions (partial: only update when explicitly provided)
        if (command.LengthFeet.HasValue || command.WidthFeet.HasValue || command.HeightFeet.HasValue ||
            !string.IsNullOrWhiteSpace(command.Shape) || command.Levels.HasValue)
        {
            // Example: a stored layout is 12 by 4 feet and the command sets only WidthFeet = 6.
            // The new dimensions are 12 by 6, with the stored height, shape and levels. If
            // Dimensions is null, each value the command leaves out is passed as null.
            var existing = layout.Dimensions;
            var dimensions = Domain.Entities.LayoutDimensions.Create(
                command.LengthFeet ?? existing?.LengthFeet,
                command.WidthFeet ?? existing?.WidthFeet,
                command.HeightFeet ?? existing?.HeightFeet,
                command.Shape ?? existing?.Shape,
                command.Levels ?? existing?.Levels);
            layout.UpdateDimensions(dimensions);
        }

        // Details
        if (!string.IsNullOrWhiteSpace(command.Name) || command.Description != null ||
            !string.IsNullOrWhiteSpace(command.Scale) || command.Theme != null || command.Location != null)
        {
            // Name and Scale must be non-blank to enter this block, while Description, Theme and
            // Location enter it with any non-null value. Once inside, ?? keeps every non-null
            // command value, so an empty string replaces the stored one.
            layout.UpdateDetails(
                command.Name ?? layout.Name,
                command.Description ?? layout.Description,
                command.Scale ?? layout.Scale,
                command.Theme ?? layout.Theme,
                command.Location ?? layout.Location);
        }

        // Track plan
        if (command.TrackPlan != null)
        {
            // A null TrackPlan leaves the stored plan as it is.
            layout.UpdateTrackPlan(command.TrackPlan);
        }

        // Operations
        if (command.SupportsOperations.HasValue)
        {
            // MaxTrains, MaxOperators, SessionDuration and ComplexityLevel are applied only inside
            // this block, so a command that sets any of them without SupportsOperations changes
            // nothing.
            layout.ConfigureForOperations(
                command.SupportsOperations.Value,
                command.MaxTrains ?? layout.MaxTrains,
                command.MaxOperators ?? layout.MaxOperators,
                command.SessionDuration ?? layout.SessionDuration,
                command.ComplexityLevel ?? layout.ComplexityLevel);

            if (command.SupportsOperations.Value)
            {
                // The technology flags are passed as given, nulls included, and only when
                // operations are being turned on.
                layout.UpdateOperationsTechnology(
                    command.HasDCC,
                    command.HasJMRI,
                    command.HasRFIDReaders,
                    command.HasCameras,
                    command.HasSignalSystem);

                // This block only enables virtual operations; a null or false AllowRemoteControl
                // counts as false.
                if (command.AllowVirtualOperations == true)
                {
                    layout.EnableVirtualOperations(command.AllowRemoteControl == true);
                }
            }
        }

        // Visibility
        if (command.IsPublic.HasValue)
        {
            if (command.IsPublic.Value)
                layout.MakePublic();
            else
                layout.MakePrivate();
        }

        // Streaming
        if (command.StreamingEnabled.HasValue || command.StreamUrl != null)
        {
            // Either field alone triggers the call, and the one left out keeps its stored value.
            layout.UpdateStreaming(
                command.StreamingEnabled ?? layout.StreamingEnabled,
                command.StreamUrl ?? layout.StreamUrl);
        }

        // Dispatcher layout
        if (command.DispatcherLayout != null)
        {
            layout.UpdateDispatcherLayout(command.DispatcherLayout);
        }

        // Canvas settings
        if (command.CanvasWidth.HasValue || command.CanvasHeight.HasValue ||
            command.GridSize.HasValue || command.SnapToGrid.HasValue)
        {
            // Example: a command with only GridSize = 20 keeps the stored width, height and snap
            // setting and changes only the grid size.
            layout.UpdateCanvasSettings(
                command.CanvasWidth ?? layout.CanvasWidth,
                command.CanvasHeight ?? layout.CanvasHeight,
                command.GridSize ?? layout.GridSize,
                command.SnapToGrid ?? layout.SnapToGrid);
        }

        // This one call writes every change made above; an exception from it is not caught.
        await _context.SaveChangesAsync(cancellationToken);

        return new UpdateLayoutResult
        {
            Success = true,
            Id = layout.Id
        };
    }
}
