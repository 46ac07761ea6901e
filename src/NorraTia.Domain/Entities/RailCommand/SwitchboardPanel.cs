/*
 * Holds one switchboard screen of a layout: its index, name, grid size, grid origin and cell size.
 * Create checks the name and a positive grid size and can take a caller-chosen id, while
 * UpdateDimensions later resizes the grid.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Panel/screen data (Index = panel index)
/// </summary>
public class SwitchboardPanel : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public int Index { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public int GridWidth { get; private set; }
    public int GridHeight { get; private set; }
    public int MinCol { get; private set; }
    public int MinRow { get; private set; }
    public short CellSize { get; private set; } = 80;

    private SwitchboardPanel() { } // EF Core

    public static SwitchboardPanel Create(
        Guid layoutId, Guid organizationId, string name, int index,
        int gridWidth, int gridHeight, int minCol = 0, int minRow = 0,
        short cellSize = 80,
        Guid panelId = default)
    {
        // Only Create enforces these checks; UpdateDimensions below stores any width and height.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Panel name is required", nameof(name));
        if (gridWidth <= 0) throw new ArgumentOutOfRangeException(nameof(gridWidth));
        if (gridHeight <= 0) throw new ArgumentOutOfRangeException(nameof(gridHeight));

        var panel = new SwitchboardPanel
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            Index = index,
            GridWidth = gridWidth,
            GridHeight = gridHeight,
            CellSize = cellSize,
            MinCol = minCol,
            MinRow = minRow,
        };

        // A default or empty panelId keeps whatever Id the base entity already holds; any other
        // value replaces it, letting a caller fix the panel's id in advance.
        if (panelId != Guid.Empty) panel.Id = panelId;

        panel.CreatedAt = DateTime.UtcNow;
        return panel;
    }

    public void UpdateDimensions(int gridWidth, int gridHeight)
    {
        GridWidth = gridWidth;
        GridHeight = gridHeight;
        UpdatedAt = DateTime.UtcNow;
    }
}
