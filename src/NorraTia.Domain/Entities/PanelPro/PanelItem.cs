/*
 * Holds one element placed on a panel canvas: its type, position, size, rotation, stacking order,
 * layer, label, lock and visibility flags, and click action. It can be tied to a single layout
 * turnout, sensor, block or signal. Each BindTo method clears all four links before setting its
 * own, so binding through them leaves at most one link set. Width and height may be zero but never
 * negative, and every setter checks its input before writing anything. Visual and click parameters
 * are kept as raw JSON strings and are not parsed here.
 */
using NorraTia.Domain.Enums.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro;

/// <summary>
/// Individual item within a panel (track, turnout, signal, decorator, etc.)
/// </summary>
public class PanelItem : BaseEntity, NorraTia.SharedKernel.ITenantEntity
{
    // Tenant & Ownership
    public Guid OrganizationId { get; set; }
    
    // Panel Context
    public Guid PanelDefinitionId { get; private set; }
    public virtual PanelDefinition PanelDefinition { get; private set; } = null!;

    // Item Identity
    public PanelItemType PanelItemType { get; private set; }
    
    // Layer Assignment
    public Guid? PanelLayerId { get; private set; }
    public virtual PanelLayer? PanelLayer { get; private set; }

    // Canvas Position & Size
    public decimal X { get; private set; }
    public decimal Y { get; private set; }
    public decimal Width { get; private set; }
    public decimal Height { get; private set; }
    public decimal Rotation { get; private set; }
    public int ZIndex { get; private set; } = 0;
    
    // Binding to Layout Elements
    public Guid? BoundTurnoutId { get; private set; }
    public virtual LayoutTurnout? BoundTurnout { get; private set; }
    
    public Guid? BoundSensorId { get; private set; }
    public virtual LayoutSensor? BoundSensor { get; private set; }
    
    /// <summary>
    /// Unlike the other three links, the block link is a bare id with no navigation property.
    /// </summary>
    public Guid? BoundBlockId { get; private set; }
    
    public Guid? BoundSignalId { get; private set; }
    public virtual LayoutSignalHead? BoundSignal { get; private set; }
    
    // Visual Properties (JSON)
    public string? VisualPropertiesJson { get; private set; }
    
    // Display Properties
    public string? Label { get; private set; }
    public bool IsVisible { get; private set; } = true;
    public bool IsLocked { get; private set; }
    
    // Click Action
    public string? OnClickAction { get; private set; }
    public string? OnClickParametersJson { get; private set; }

    // Private constructor for EF Core
    private PanelItem() { }

    /// <summary>
    /// Position is not checked, so negative X or Y is accepted. Size only has to be non-negative,
    /// so a 0 by 0 item is valid. The item starts with no layer, no binding, visible and unlocked.
    /// </summary>
    public static PanelItem Create(
        Guid panelDefinitionId,
        Guid organizationId,
        PanelItemType itemType,
        decimal x,
        decimal y,
        decimal width,
        decimal height)
    {
        if (width < 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Width cannot be negative");

        if (height < 0)
            throw new ArgumentOutOfRangeException(nameof(height), "Height cannot be negative");

        return new PanelItem
        {
            PanelDefinitionId = panelDefinitionId,
            OrganizationId = organizationId,
            PanelItemType = itemType,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Move(decimal x, decimal y)
    {
        X = x;
        Y = y;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Uses the same rule as Create, and checks before assigning so a failed call changes nothing.
    /// </summary>
    public void Resize(decimal width, decimal height)
    {
        if (width < 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Width cannot be negative");

        if (height < 0)
            throw new ArgumentOutOfRangeException(nameof(height), "Height cannot be negative");

        Width = width;
        Height = height;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stores the value as given. It is not normalized, so 450 stays 450 rather than becoming 90.
    /// </summary>
    public void Rotate(decimal rotation)
    {
        Rotation = rotation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetZIndex(int zIndex)
    {
        ZIndex = zIndex;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The id is stored without checking that the layer belongs to this item's panel. Null detaches
    /// the item from any layer.
    /// </summary>
    public void SetLayer(Guid? layerId)
    {
        PanelLayerId = layerId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the sensor, block and signal links first, so an item bound to a sensor and then to a
    /// turnout keeps only the turnout link. The other three BindTo methods work the same way.
    /// </summary>
    public void BindToTurnout(Guid turnoutId)
    {
        ClearBindings();
        BoundTurnoutId = turnoutId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void BindToSensor(Guid sensorId)
    {
        ClearBindings();
        BoundSensorId = sensorId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void BindToBlock(Guid blockId)
    {
        ClearBindings();
        BoundBlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void BindToSignal(Guid signalId)
    {
        ClearBindings();
        BoundSignalId = signalId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Can also be called on its own to unbind the item entirely.
    /// </summary>
    public void ClearBindings()
    {
        BoundTurnoutId = null;
        BoundSensorId = null;
        BoundBlockId = null;
        BoundSignalId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVisualProperties(string json)
    {
        VisualPropertiesJson = json;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetLabel(string? label)
    {
        Label = label;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Action and parameters are always replaced together. Passing nulls removes the click
    /// behaviour.
    /// </summary>
    public void SetClickAction(string? action, string? parametersJson)
    {
        OnClickAction = action;
        OnClickParametersJson = parametersJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Lock()
    {
        IsLocked = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unlock()
    {
        IsLocked = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVisibility(bool visible)
    {
        IsVisible = visible;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces every editable field in one call, the way an editor save would. It leaves the item
    /// type and all bindings untouched. Width and height are checked before any assignment, so a
    /// rejected call leaves the item exactly as it was.
    /// </summary>
    public void Update(
        decimal x,
        decimal y,
        decimal width,
        decimal height,
        decimal rotation,
        int zIndex,
        Guid? panelLayerId,
        string? label,
        bool isLocked,
        bool isVisible,
        string? visualPropertiesJson,
        string? onClickAction,
        string? onClickParametersJson)
    {
        if (width < 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Width cannot be negative");

        if (height < 0)
            throw new ArgumentOutOfRangeException(nameof(height), "Height cannot be negative");

        X = x;
        Y = y;
        Width = width;
        Height = height;
        Rotation = rotation;
        ZIndex = zIndex;
        PanelLayerId = panelLayerId;
        Label = label;
        IsLocked = isLocked;
        IsVisible = isVisible;
        VisualPropertiesJson = visualPropertiesJson;
        OnClickAction = onClickAction;
        OnClickParametersJson = onClickParametersJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft delete like the panel's: it sets DeletedAt and throws if it is already set.
    /// </summary>
    public void Delete()
    {
        if (DeletedAt.HasValue)
            throw new InvalidOperationException("Panel item is already deleted");

        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
