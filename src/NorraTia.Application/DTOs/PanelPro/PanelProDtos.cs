/*
 * Data shapes for Panel Pro: panel definitions, items placed on a panel canvas, layers, templates
 * and automation rules. PanelDefinitionDetailDto adds item and layer lists, and
 * AutomationRuleDetailDto adds the JSON trees; each inherits every summary property, so code
 * taking the summary type also accepts a detail instance. None of these types holds logic. Lists
 * start empty and non-nullable strings start as empty strings.
 */
using NorraTia.Domain.Enums.PanelPro;

namespace NorraTia.Application.DTOs.PanelPro;

/// <summary>
/// A control panel of a layout, with the counts of its live items and layers.
/// </summary>
public class PanelDefinitionDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public PanelType PanelType { get; set; }
    public int CanvasWidth { get; set; }
    public int CanvasHeight { get; set; }
    public string BackgroundColor { get; set; } = string.Empty;
    public string? BackgroundImageUrl { get; set; }
    public int GridSize { get; set; }
    public bool SnapToGrid { get; set; }
    public bool ShowGrid { get; set; }
    public int SortOrder { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>
    /// ItemCount and LayerCount are separate from the Items and Layers lists of the detail
    /// subclass, so a detail instance can carry counts that differ from its list lengths.
    /// </summary>
    public int ItemCount { get; set; }
    public int LayerCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// A panel with its items and layers.
/// </summary>
public class PanelDefinitionDetailDto : PanelDefinitionDto
{
    public List<PanelItemDto> Items { get; set; } = new();
    public List<PanelLayerDto> Layers { get; set; } = new();
}

/// <summary>
/// One item on a panel canvas. Position, size and rotation are decimals, and PanelLayerId is
/// nullable, so an item need not reference a layer.
/// </summary>
public class PanelItemDto
{
    public Guid Id { get; set; }
    public Guid PanelDefinitionId { get; set; }
    public PanelItemType ItemType { get; set; }
    public Guid? PanelLayerId { get; set; }
    public decimal X { get; set; }
    public decimal Y { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public decimal Rotation { get; set; }
    public int ZIndex { get; set; }
    /// <summary>
    /// The four bindings are separate nullable ids, and nothing in this type stops more than one
    /// from being set at once.
    /// </summary>
    public Guid? BoundTurnoutId { get; set; }
    public Guid? BoundSensorId { get; set; }
    public Guid? BoundBlockId { get; set; }
    public Guid? BoundSignalId { get; set; }
    /// <summary>
    /// VisualPropertiesJson and OnClickParametersJson are raw strings that this class neither
    /// parses nor validates.
    /// </summary>
    public string? VisualPropertiesJson { get; set; }
    public string? Label { get; set; }
    public bool IsLocked { get; set; }
    public bool IsVisible { get; set; }
    public string? OnClickAction { get; set; }
    public string? OnClickParametersJson { get; set; }
}

/// <summary>
/// A layer with its own visibility, lock and opacity. Opacity is a decimal, and no range is
/// enforced here.
/// </summary>
public class PanelLayerDto
{
    public Guid Id { get; set; }
    public Guid PanelDefinitionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsVisible { get; set; }
    public bool IsLocked { get; set; }
    public decimal Opacity { get; set; }
    public int ItemCount { get; set; }
}

/// <summary>
/// A template summary with counts of its tracks, turnouts and signals; it has no layout id.
/// </summary>
public class PanelTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ThumbnailUrl { get; set; }
    public PanelType PanelType { get; set; }
    public int TrackCount { get; set; }
    public int TurnoutCount { get; set; }
    public int SignalCount { get; set; }
}

/// <summary>
/// An automation rule of a layout, without its expression and action trees.
/// </summary>
public class AutomationRuleDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsEnabled { get; set; }
    public int Priority { get; set; }
    public int TriggerCount { get; set; }
    public DateTime? LastTriggeredAt { get; set; }
    public int DebounceMs { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// An automation rule with its expression and action trees as stored JSON.
/// </summary>
public class AutomationRuleDetailDto : AutomationRuleDto
{
    /// <summary>
    /// Both trees default to empty strings rather than null, so any consumer that parses them must
    /// handle empty input.
    /// </summary>
    public string ExpressionTreeJson { get; set; } = string.Empty;
    public string ActionTreeJson { get; set; } = string.Empty;
    public DateTime? UpdatedAt { get; set; }
}
