/*
 * Creates or updates an organization's export template from a single command. With an Id it loads
 * that organization's template that has no DeletedAt and applies name, description, columns,
 * filters, sorting, format and sharing. Without an Id it creates a template, applies the same
 * settings and adds it. When IsDefault is set, other defaults of the same entity type in the
 * organization are cleared before this one is marked. All changes go through one SaveChangesAsync.
 * Errors, including a missing template, are logged and returned as failure Results carrying the
 * exception message.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Export;

public class SaveExportTemplateCommand : ICommand<Result<Guid>>
{
    /// <summary>
    /// A null Id means create. A value means update of a template that belongs to OrganizationId
    /// and has no DeletedAt.
    /// </summary>
    public Guid? Id { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// UserId and EntityType are read only on the create path; an update keeps the template's
    /// stored values.
    /// </summary>
    public Guid UserId { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public string EntityType { get; set; } = "RollingStock";
    public List<string> Columns { get; set; } = new();
    public string? FiltersJson { get; set; }
    public string? SortColumn { get; set; }
    public string SortDirection { get; set; } = "Asc";
    public bool IsDefault { get; set; }
    public bool IsShared { get; set; }
    public string DefaultFormat { get; set; } = "Excel";
}

public class SaveExportTemplateCommandHandler : ICommandHandler<SaveExportTemplateCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SaveExportTemplateCommandHandler> _logger;

    public SaveExportTemplateCommandHandler(
        IApplicationDbContext context,
        ILogger<SaveExportTemplateCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<Guid>> HandleAsync(SaveExportTemplateCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            ExportTemplate? template;

            if (command.Id.HasValue)
            {
                template = await _context.ExportTemplates
                    .FirstOrDefaultAsync(t => t.Id == command.Id.Value && 
                        t.OrganizationId == command.OrganizationId && 
                        t.DeletedAt == null, cancellationToken);

                // The throw sends this case through the catch, so the caller gets "Failed to save
                // template: Template not found".
                if (template == null)
                    throw new InvalidOperationException("Template not found");

                template.UpdateName(command.Name, command.Description);
                template.UpdateColumns(command.Columns);
                template.SetFilters(command.FiltersJson);
                template.SetSorting(command.SortColumn, command.SortDirection);
                template.SetDefaultFormat(command.DefaultFormat);
                template.SetShared(command.IsShared);
            }
            else
            {
                template = ExportTemplate.Create(
                    organizationId: command.OrganizationId,
                    userId: command.UserId,
                    name: command.Name,
                    entityType: command.EntityType,
                    columns: command.Columns);

                // Create takes no description, so UpdateName runs again with the same name to set
                // it.
                template.UpdateName(command.Name, command.Description);
                template.SetFilters(command.FiltersJson);
                template.SetSorting(command.SortColumn, command.SortDirection);
                template.SetDefaultFormat(command.DefaultFormat);
                template.SetShared(command.IsShared);

                _context.ExportTemplates.Add(template);
            }

            // A false IsDefault leaves the template's current default flag untouched. Only true
            // changes defaults, and it also clears the flag on the organization's other defaults.
            if (command.IsDefault)
            {
                // Compares against the template's own stored entity type, which on update may
                // differ from command.EntityType.
                var otherDefaults = await _context.ExportTemplates
                    .Where(t => t.OrganizationId == command.OrganizationId && 
                        t.EntityType == template.EntityType && 
                        t.IsDefault && 
                        t.Id != template.Id && 
                        t.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                foreach (var other in otherDefaults)
                {
                    other.SetAsDefault(false);
                }

                template.SetAsDefault(true);
            }

            // Clearing the other defaults and marking this template, or inserting it, share this
            // one save, so they are persisted together.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Export template {Action}: {TemplateId} for org {OrgId}", 
                command.Id.HasValue ? "updated" : "created", template.Id, command.OrganizationId);

            return Result<Guid>.Success(template.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving export template");
            return Result<Guid>.Failure("Failed to save template: " + ex.Message);
        }
    }
}
