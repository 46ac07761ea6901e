/*
 * Creates a panel on one of the caller's layouts and fills it from a stored template. The template
 * may be a shared template with no organization or one owned by the caller's organization. The
 * template's JSON is parsed into private shapes. Layers are created first and recorded in a map
 * from template keys to new layer ids. Items then use that map to resolve their layer references.
 * The panel, its layers and its items are added to the context and written by one SaveChangesAsync
 * call at the end. Failures, including malformed JSON, come back as results with Success false.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.Domain.Enums.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Command to create a new panel from a template
/// </summary>
public class CreatePanelFromTemplateCommand : ICommand<CreatePanelFromTemplateResult>
{
    public Guid LayoutId { get; set; }
    public Guid TemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Result of creating a panel from template
/// </summary>
public record CreatePanelFromTemplateResult
{
    public bool Success { get; init; }
    public Guid Id { get; init; }
    /// <summary>
    /// ErrorMessage defaults to an empty string, so successful results carry "" rather than null.
    /// </summary>
    public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>
/// Handles the CreatePanelFromTemplateCommand
/// </summary>
public class CreatePanelFromTemplateCommandHandler
    : ICommandHandler<CreatePanelFromTemplateCommand, CreatePanelFromTemplateResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreatePanelFromTemplateCommandHandler> _logger;

    public CreatePanelFromTemplateCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreatePanelFromTemplateCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// The order is organization context, name, layout, then template, and the first failing check
    /// is returned. No entity is added before all four pass.
    /// </summary>
    public async Task<CreatePanelFromTemplateResult> HandleAsync(
        CreatePanelFromTemplateCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
                return new CreatePanelFromTemplateResult { Success = false, ErrorMessage = "Organization context not found" };

            if (string.IsNullOrWhiteSpace(command.Name))
                return new CreatePanelFromTemplateResult { Success = false, ErrorMessage = "Panel name is required" };

            // Validate layout exists
            var layoutExists = await _context.Layouts.AnyAsync(l =>
                    l.Id == command.LayoutId &&
                    l.OrganizationId == tenantId.Value &&
                    l.DeletedAt == null, cancellationToken);

            if (!layoutExists)
                return new CreatePanelFromTemplateResult { Success = false, ErrorMessage = "Layout not found" };

            // Look up template
            var template = await _context.PanelTemplates.FirstOrDefaultAsync(t =>
                t.Id == command.TemplateId &&
                (t.OrganizationId == null || t.OrganizationId == tenantId.Value) &&
                t.DeletedAt == null, cancellationToken);

            // The template query matches only when the template's OrganizationId is null or equals
            // the caller's, and DeletedAt is null. A template owned by another organization
            // therefore reads as "Template not found".
            if (template == null)
                return new CreatePanelFromTemplateResult { Success = false, ErrorMessage = "Template not found" };

            // Create the panel
            var panel = PanelDefinition.Create(
                command.LayoutId,
                tenantId.Value,
                command.Name.Trim(),
                template.PanelType,
                canvasWidth: 1920,
                canvasHeight: 1080);

            // The canvas is always 1920 by 1080 here; the template supplies only the panel type
            // and its layers and items.
            _context.PanelDefinitions.Add(panel);

            // Parse template data and create layers and items
            if (!string.IsNullOrEmpty(template.TemplateDataJson))
            {
                // Property names match case-insensitively, so "layers" and "Layers" both bind.
                // Malformed JSON throws before SaveChangesAsync, so the catch returns a failure
                // and nothing is written. A JSON null deserializes to null and yields a panel with
                // no layers or items.
                var templateData = JsonSerializer.Deserialize<TemplateData>(template.TemplateDataJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (templateData != null)
                {
                    // Create layers
                    var layerIdMap = new Dictionary<string, Guid>();
                    // Missing Layers or Items lists are skipped independently, so a template may
                    // supply either one alone.
                    if (templateData.Layers != null)
                    {
                        foreach (var templateLayer in templateData.Layers)
                        {
                            // A layer without a name is stored as "Layer". Its SortOrder is taken
                            // unchanged from the template.
                            var layer = PanelLayer.Create(
                                panel.Id,
                                tenantId.Value,
                                templateLayer.Name ?? "Layer",
                                templateLayer.SortOrder);

                            // The map key is TemplateLayerId, else Name, else "". If two layers
                            // share a key, both are created but the later one wins in the map. For
                            // example, two unnamed-id layers called "Track" both exist, yet items
                            // referring to "Track" go to the second.
                            layerIdMap[templateLayer.TemplateLayerId ?? templateLayer.Name ?? ""] = layer.Id;
                            _context.PanelLayers.Add(layer);
                        }
                    }

                    // Create items
                    if (templateData.Items != null)
                    {
                        foreach (var templateItem in templateData.Items)
                        {
                            // ItemType is parsed ignoring case. A null or unrecognized value such
                            // as "foo" falls back to PanelItemType.Shape instead of failing.
                            var itemType = Enum.TryParse<PanelItemType>(templateItem.ItemType, true, out var parsed)
                                ? parsed
                                : PanelItemType.Shape;

                            var item = PanelItem.Create(
                                panel.Id,
                                tenantId.Value,
                                itemType,
                                templateItem.X,
                                templateItem.Y,
                                templateItem.Width,
                                templateItem.Height);

                            // Rotation and ZIndex are applied only when non-zero. A zero value
                            // leaves whatever PanelItem.Create set.
                            if (templateItem.Rotation != 0)
                                item.Rotate(templateItem.Rotation);

                            if (templateItem.ZIndex != 0)
                                item.SetZIndex(templateItem.ZIndex);

                            // A LayerRef with no matching key in the map is ignored, and the item
                            // is created without SetLayer being called.
                            if (!string.IsNullOrEmpty(templateItem.LayerRef) &&
                                layerIdMap.ContainsKey(templateItem.LayerRef))
                            {
                                item.SetLayer(layerIdMap[templateItem.LayerRef]);
                            }

                            // VisualPropertiesJson and Label are applied only when present. An
                            // empty string is still passed on, because these checks test only for
                            // null.
                            if (templateItem.VisualPropertiesJson != null)
                                item.SetVisualProperties(templateItem.VisualPropertiesJson);

                            if (templateItem.Label != null)
                                item.SetLabel(templateItem.Label);

                            _context.PanelItems.Add(item);
                        }
                    }
                }
            }

            // This single save writes the panel together with every layer and item added above.
            await _context.SaveChangesAsync(cancellationToken);

            // The log records command.Name as sent, before trimming, while the stored panel name
            // is trimmed.
            _logger.LogInformation(
                "Created panel {PanelId} '{Name}' from template {TemplateId} for layout {LayoutId} in organization {OrganizationId}",
                panel.Id, command.Name, command.TemplateId, command.LayoutId, tenantId.Value);

            return new CreatePanelFromTemplateResult { Success = true, Id = panel.Id };
        }
        catch (Exception ex)
        {
            // Exceptions, including JSON parse errors, are logged with the template id and reduced
            // to a generic message.
            _logger.LogError(ex, "Error creating panel from template {TemplateId}", command.TemplateId);
            return new CreatePanelFromTemplateResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the panel from template"
            };
        }
    }

    /// <summary>
    /// Private shapes used only to deserialize TemplateDataJson; they are never stored.
    /// </summary>
    private class TemplateData
    {
        public List<TemplateLayerData>? Layers { get; set; }
        public List<TemplateItemData>? Items { get; set; }
    }

    private class TemplateLayerData
    {
        public string? TemplateLayerId { get; set; }
        public string? Name { get; set; }
        public int SortOrder { get; set; }
    }

    /// <summary>
    /// Numeric fields absent from the JSON deserialize as 0. For Rotation and ZIndex that means the
    /// item keeps its defaults.
    /// </summary>
    private class TemplateItemData
    {
        public string? ItemType { get; set; }
        public decimal X { get; set; }
        public decimal Y { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public decimal Rotation { get; set; }
        public int ZIndex { get; set; }
        public string? LayerRef { get; set; }
        /// <summary>
        /// VisualPropertiesJson is a string property, so the template must hold it as a JSON
        /// string. An object or array in that position makes deserialization throw.
        /// </summary>
        public string? VisualPropertiesJson { get; set; }
        public string? Label { get; set; }
    }
}
