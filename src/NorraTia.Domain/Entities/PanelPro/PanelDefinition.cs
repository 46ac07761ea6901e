/*
 * Stores one drawable control panel for a layout, owned by an organization, with its canvas size,
 * grid settings and default flag. Panels are built only through Create, which checks the name and
 * canvas size and adds a starting layer. Later changes go through the mutators, each of which
 * stamps UpdatedAt. Delete marks the panel deleted rather than removing it, and refuses to run
 * twice.
 */
using NorraTia.Domain.Enums.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro;

/// <summary>
/// Panel design and metadata - JMRI-style panel definition
/// </summary>
public class PanelDefinition : BaseEntity, NorraTia.SharedKernel.ITenantEntity
{
    // Tenant & Ownership
    public Guid OrganizationId { get; set; }
    
    // Layout Context
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    // Panel Identity
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public PanelType PanelType { get; private set; }
    public string? BackgroundImageUrl { get; private set; }
    
    // Canvas Settings
    public int CanvasWidth { get; private set; } = 1920;
    public int CanvasHeight { get; private set; } = 1080;
    public string BackgroundColor { get; private set; } = "#1a1a2e";
    public int GridSize { get; private set; } = 20;
    public bool SnapToGrid { get; private set; } = true;
    public bool ShowGrid { get; private set; } = true;
    
    // Visibility & Order
    public int SortOrder { get; private set; }
    public bool IsDefault { get; private set; }
    
    // Navigation Properties
    public virtual ICollection<PanelItem> Items { get; private set; } = new List<PanelItem>();
    public virtual ICollection<PanelLayer> Layers { get; private set; } = new List<PanelLayer>();

    // Private constructor for EF Core
    private PanelDefinition() { }

    /// <summary>
    /// Checks the input before building anything, so a bad name or size throws and no panel or
    /// layer exists. Zero counts as invalid for both dimensions: a 0 by 1080 canvas throws on
    /// width.
    /// </summary>
    public static PanelDefinition Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        PanelType panelType,
        int canvasWidth = 1920,
        int canvasHeight = 1080)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Panel name is required", nameof(name));

        if (canvasWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(canvasWidth), "Canvas width must be positive");

        if (canvasHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(canvasHeight), "Canvas height must be positive");

        var panel = new PanelDefinition
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            PanelType = panelType,
            CanvasWidth = canvasWidth,
            CanvasHeight = canvasHeight,
            CreatedAt = DateTime.UtcNow
        };

        // Add default background layer
        var defaultLayer = PanelLayer.Create(panel.Id, organizationId, "Background", 0);
        // Every panel from Create therefore starts with exactly one layer, named Background, at
        // sort order 0. The new layer is linked by whatever Id the panel holds at this point.
        panel.Layers.Add(defaultLayer);

        return panel;
    }

    /// <summary>
    /// Only the name is checked. Color and grid size are stored as given, and the canvas size is
    /// left alone; Resize changes that.
    /// </summary>
    public void Update(string name, string? description, string backgroundColor, 
        int gridSize, bool snapToGrid, bool showGrid)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Panel name is required", nameof(name));

        Name = name;
        Description = description;
        BackgroundColor = backgroundColor;
        GridSize = gridSize;
        SnapToGrid = snapToGrid;
        ShowGrid = showGrid;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Passing null removes the background image.
    /// </summary>
    public void SetBackground(string? imageUrl)
    {
        BackgroundImageUrl = imageUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the flag on this panel only. No other panel of the layout is cleared here, so keeping a
    /// single default is up to the caller, for example by calling ClearDefault on the old one
    /// first.
    /// </summary>
    public void SetAsDefault()
    {
        IsDefault = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearDefault()
    {
        IsDefault = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both sizes are checked before either is written, so a call with a bad height leaves the old
    /// width in place.
    /// </summary>
    public void Resize(int width, int height)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Canvas width must be positive");

        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height), "Canvas height must be positive");

        CanvasWidth = width;
        CanvasHeight = height;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft delete: the row stays and DeletedAt records when it was deleted. A second call throws
    /// instead of moving the timestamp.
    /// </summary>
    public void Delete()
    {
        if (DeletedAt.HasValue)
            throw new InvalidOperationException("Panel is already deleted");

        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
