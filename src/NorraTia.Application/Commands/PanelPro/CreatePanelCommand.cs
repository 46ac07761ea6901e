/*
 * Creates an empty panel definition for a layout of the caller's organization. The panel has a
 * type and a canvas size. The handler checks the organization context and the name first. It then
 * confirms the layout exists and is not soft-deleted, builds the panel through the domain factory,
 * and saves it. Every failure, including an exception, is returned as a result with Success false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.Domain.Enums.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// CanvasWidth and CanvasHeight default to 1920 by 1080 when the caller leaves them out. PanelType
/// takes the enum's default value if not set.
/// </summary>
public class CreatePanelCommand : ICommand<CreatePanelResult>
{
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public PanelType PanelType { get; set; }
    public int CanvasWidth { get; set; } = 1920;
    public int CanvasHeight { get; set; } = 1080;
}

/// <summary>
/// Id is only set when Success is true.
/// </summary>
public class CreatePanelResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreatePanelCommandHandler : ICommandHandler<CreatePanelCommand, CreatePanelResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreatePanelCommandHandler> _logger;

    public CreatePanelCommandHandler(IApplicationDbContext context, ITenantService tenantService, ICurrentUserService currentUserService, ILogger<CreatePanelCommandHandler> logger)
    {
        _context = context; _tenantService = tenantService; _currentUserService = currentUserService; _logger = logger;
    }

    /// <summary>
    /// The checks run in order: organization context, then a non-blank name, then the layout query.
    /// Only the first failing check is reported.
    /// </summary>
    public async Task<CreatePanelResult> HandleAsync(CreatePanelCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue) return new CreatePanelResult { Success = false, ErrorMessage = "Organization context not found" };
            if (string.IsNullOrWhiteSpace(command.Name)) return new CreatePanelResult { Success = false, ErrorMessage = "Panel name is required" };

            // The layout must belong to the current organization and have no DeletedAt, so another
            // organization's layout reads as "Layout not found".
            var layoutExists = await _context.Layouts.AnyAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null, cancellationToken);
            if (!layoutExists) return new CreatePanelResult { Success = false, ErrorMessage = "Layout not found" };

            // The name is trimmed. Canvas dimensions are passed to the factory as given, with no
            // range check here.
            var panel = PanelDefinition.Create(command.LayoutId, tenantId.Value, command.Name.Trim(), command.PanelType, command.CanvasWidth, command.CanvasHeight);
            _context.PanelDefinitions.Add(panel);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created panel {PanelId} '{Name}' for layout {LayoutId} in organization {OrganizationId}", panel.Id, panel.Name, command.LayoutId, tenantId.Value);
            return new CreatePanelResult { Success = true, Id = panel.Id };
        }
        catch (Exception ex)
        {
            // Exceptions are logged with the panel name and layout id and reduced to a generic
            // message.
            _logger.LogError(ex, "Error creating panel '{Name}' for layout {LayoutId}", command.Name, command.LayoutId);
            return new CreatePanelResult { Success = false, ErrorMessage = "An error occurred while creating the panel" };
        }
    }
}
