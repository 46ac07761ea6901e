/*
 * Creates or updates the record that ties a hardware connection and protocol address to a target
 * element on a layout, scoped to the caller's organization. HandleAsync rejects callers without an
 * organization and layouts that are missing, soft-deleted or owned by another organization. It
 * then looks for a live binding with the same layout, connection, address and target type. If one
 * exists it is updated and saved. Otherwise a new binding is added and saved. Both paths log the
 * outcome and return the binding id.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

// CreateHardwareBindingCommand and CreateHardwareBindingResult stand in CreateHardwareBindingCommand.cs
// (the int ProtocolAddress and HardwareBindingTarget the HardwareBinding entity takes).

/// <summary>
/// Handles the command to create a hardware binding from the Graph Editor.
/// Maps a (ConnectionId + ProtocolAddress) to a target element,
/// enabling real DCC events to drive the simulation.
/// </summary>
public sealed class CreateHardwareBindingCommandHandler
    : ICommandHandler<CreateHardwareBindingCommand, CreateHardwareBindingResult>
{
    /// <summary>
    /// Database context used both for the layout ownership check and for reading and writing
    /// HardwareBindings.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<CreateHardwareBindingCommandHandler> _logger;

    public CreateHardwareBindingCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        ILogger<CreateHardwareBindingCommandHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<CreateHardwareBindingResult> HandleAsync(
        CreateHardwareBindingCommand command,
        CancellationToken cancellationToken)
    {
        // The organization comes from the current user, not from the command, so a caller cannot
        // choose another organization's layout by id.
        var orgId = _currentUser.OrganizationId;
        if (orgId == Guid.Empty)
        {
            return new CreateHardwareBindingResult
            {
                Success = false,
                ErrorMessage = "No organization context."
            };
        }

        // Verify the layout belongs to the current org
        var layoutExists = await _context.Layouts
            .AnyAsync(l => l.Id == command.LayoutId && l.OrganizationId == orgId && l.DeletedAt == null, cancellationToken);

        // A missing layout and a layout owned by another organization give the same message, so
        // the reply does not reveal which one it was.
        if (!layoutExists)
        {
            return new CreateHardwareBindingResult
            {
                Success = false,
                ErrorMessage = "Layout not found or access denied"
            };
        }

        // Check for existing binding at same address — update if exists
        var existingBinding = await _context.HardwareBindings
            .Where(b => b.LayoutId == command.LayoutId
                     && b.ConnectionId == command.ConnectionId
                     && b.ProtocolAddress == command.ProtocolAddress
                     && b.TargetType == command.TargetType
                     && b.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // The match key is layout, connection, address and target type; TargetElementId plays no
        // part in it. Soft-deleted bindings are skipped, so only a live duplicate is reused.
        if (existingBinding != null)
        {
            existingBinding.UpdateAddress(command.ConnectionId, command.ProtocolAddress);
            // A null Description leaves the stored description unchanged. Any non-null value,
            // including an empty string, is written.
            if (command.Description != null)
                existingBinding.SetDescription(command.Description);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated hardware binding {BindingId}: {ConnectionId}:{Address} → {TargetType} {TargetId}",
                existingBinding.Id, command.ConnectionId, command.ProtocolAddress,
                command.TargetType, command.TargetElementId);

            return new CreateHardwareBindingResult { Success = true, BindingId = existingBinding.Id };
        }

        // The organization id comes from the current user, not from the command.
        var binding = HardwareBinding.Create(
            command.LayoutId, orgId,
            command.ConnectionId, command.ProtocolAddress,
            command.TargetType, command.TargetElementId);

        if (command.Description != null)
            binding.SetDescription(command.Description);

        // The entity is only tracked until SaveChangesAsync runs. binding.Id is read after saving
        // for the log entry and the result.
        _context.HardwareBindings.Add(binding);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created hardware binding {BindingId}: {ConnectionId}:{Address} → {TargetType} {TargetId}",
            binding.Id, command.ConnectionId, command.ProtocolAddress,
            command.TargetType, command.TargetElementId);

        // BindingId is the id of the binding that was just added.
        return new CreateHardwareBindingResult { Success = true, BindingId = binding.Id };
    }
}
