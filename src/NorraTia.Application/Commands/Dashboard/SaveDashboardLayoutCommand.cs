/*
 * Saves one dashboard layout per user and organization pair, either updating the existing layout
 * or creating a new one. The handler looks up the layout matching both IDs. If it finds one, it
 * calls UpdateLayout and marks the entity updated; otherwise it builds a new one through
 * UserDashboardLayout.Create and adds it. Either way a single SaveChangesAsync writes the change.
 * The result returns the layout's Id, or on any exception a failure with the exception message and
 * a null LayoutId.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace NorraTia.Application.Commands.Dashboard;

/// <summary>
/// Command to save user dashboard layout and widget preferences
/// </summary>
public class SaveDashboardLayoutCommand : ICommand<SaveDashboardLayoutResult>
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// LayoutData and ActiveWidgets default to empty values, and the handler passes them to the
    /// entity unchanged, so a command with neither set still goes through the save path.
    /// </summary>
    public string LayoutData { get; set; } = string.Empty;
    public List<string> ActiveWidgets { get; set; } = new();
}

/// <summary>
/// Result of saving dashboard layout
/// </summary>
public class SaveDashboardLayoutResult
{
    public bool Success { get; set; }
    public Guid? LayoutId { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for SaveDashboardLayoutCommand
/// </summary>
public class SaveDashboardLayoutCommandHandler : ICommandHandler<SaveDashboardLayoutCommand, SaveDashboardLayoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SaveDashboardLayoutCommandHandler> _logger;

    public SaveDashboardLayoutCommandHandler(
        IApplicationDbContext context, 
        ILogger<SaveDashboardLayoutCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<SaveDashboardLayoutResult> HandleAsync(SaveDashboardLayoutCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if layout already exists for this user and organization
            var existingLayout = await _context.UserDashboardLayouts
                .FirstOrDefaultAsync(x => x.UserId == command.UserId && x.OrganizationId == command.OrganizationId, cancellationToken);

            if (existingLayout != null)
            {
                // Update existing layout
                existingLayout.UpdateLayout(command.LayoutData, command.ActiveWidgets);
                _context.UserDashboardLayouts.Update(existingLayout);
            }
            else
            {
                // Create new layout
                var newLayout = UserDashboardLayout.Create(
                    command.UserId, 
                    command.OrganizationId, 
                    command.LayoutData, 
                    command.ActiveWidgets);
                    
                await _context.UserDashboardLayouts.AddAsync(newLayout, cancellationToken);
                // Reusing this variable lets the shared return below read the Id on both the
                // update path and the create path.
                existingLayout = newLayout; // Set for result ID
            }

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Dashboard layout saved for user {UserId} in organization {OrganizationId}", 
                command.UserId, command.OrganizationId);

            // The Id is read only after SaveChangesAsync has completed, so it comes from the
            // entity as it stands after the save.
            return new SaveDashboardLayoutResult 
            { 
                Success = true, 
                LayoutId = existingLayout.Id 
            };
        }
        catch (Exception ex)
        {
            // The exception is logged in full, but the caller only gets its message text in
            // ErrorMessage, with LayoutId left null.
            _logger.LogError(ex, "Failed to save dashboard layout for user {UserId} in organization {OrganizationId}", 
                command.UserId, command.OrganizationId);
                
            return new SaveDashboardLayoutResult 
            { 
                Success = false, 
                ErrorMessage = $"Failed to save dashboard layout: {ex.Message}" 
            };
        }
    }
}
