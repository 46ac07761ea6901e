/*
 * Places one element on a switchboard panel's grid at a column and row, along with its drawing
 * band, elevation, stacking order, orientation and span. Create checks the orientation and
 * defaults ZIndex from the band. After creation, each setter changes one attribute and stamps
 * UpdatedAt. Optional references tie the cell to a track-graph node or edge, a division, a power
 * district, a DCC accessory address and a per-cell JSON config.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A cell in the switchboard panel - either a track element or infrastructure
/// </summary>
public class SwitchboardCell : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Publicly settable for ITenantEntity, unlike the other properties, which change only through
    /// the methods below.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid PanelId { get; private set; }
    public int Col { get; private set; }
    public int Row { get; private set; }
    public SwitchboardBand Band { get; private set; }
    public short Elevation { get; private set; }
    public short ZIndex { get; private set; } // rendering order within a z-plane (higher = in front). Optional override; falls back to band order
    public int ElementTypeId { get; private set; }
    /// <summary>
    /// Kept in the range 0 through 7 by both Create and SetOrientation.
    /// </summary>
    public byte Orientation { get; private set; }
    /// <summary>
    /// A cell covers a single grid cell unless SetSpan enlarges it.
    /// </summary>
    public int SpanWidth { get; private set; } = 1;
    public int SpanHeight { get; private set; } = 1;
    public bool IsBlockSegment { get; private set; }
    public string? Name { get; private set; } // Display name e.g "Yard Lead Interlocker"
    public int? DccAddress { get; private set; } // For mapping to DCC Accessory Controller Switching Desk
    public OperationalTrackClass? TrackClass { get; private set; }
    public Guid? GraphNodeId { get; private set; }
    public Guid? GraphEdgeId { get; private set; }
    public string? ConfigJson { get; private set; }
    public Guid? DivisionId { get; private set; } // FK to Division, null = inherits panel default
    public string? PowerDistrictPublicId { get; private set; }
    public AspectParadigm? AspectParadigmOverride { get; private set; } // null = inherits division/panel default

    private SwitchboardCell() { } // EF Core

    public static SwitchboardCell Create(
        Guid panelId, Guid organizationId, int col, int row,
        SwitchboardBand band, short elevation, int elementTypeId, byte orientation,
        short? zIndex = null)
    {
        // Values above 7 are rejected; the byte type already excludes negatives.
        if (orientation > 7) throw new ArgumentOutOfRangeException(nameof(orientation), "Orientation must be 0-7");
        // Without an explicit zIndex, ZIndex is the band enum's numeric value cast to short.
        return new SwitchboardCell
        {
            PanelId = panelId,
            OrganizationId = organizationId,
            Col = col,
            Row = row,
            Band = band,
            Elevation = elevation,
            ElementTypeId = elementTypeId,
            Orientation = orientation,
            ZIndex = zIndex ?? (short)band,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetName(string? name)
    {
        Name = name;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDivision(Guid? divisionId)
    {
        // Guid.Empty is refused so that clearing the division always uses null.
        if (divisionId == Guid.Empty)
            throw new ArgumentException("DivisionId cannot be Guid.Empty; use null to clear", nameof(divisionId));
        DivisionId = divisionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetAspectParadigmOverride(AspectParadigm? paradigm)
    {
        AspectParadigmOverride = paradigm;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDccAddress(int? address)
    {
        DccAddress = address;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSpan(int width, int height)
    {
        // Width and height are stored as given; no lower limit is checked here.
        SpanWidth = width;
        SpanHeight = height;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetIsBlockSegment(bool value)
    {
        IsBlockSegment = value;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetConfig(string? configJson)
    {
        ConfigJson = configJson;
        UpdatedAt = DateTime.UtcNow;
    }

    // Graph reference methods
    public void SetGraphNodeId(Guid? nodeId)
    {
        GraphNodeId = nodeId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetGraphEdgeId(Guid? edgeId)
    {
        GraphEdgeId = edgeId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTrackClass(OperationalTrackClass? trackClass)
    {
        TrackClass = trackClass;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetElevation(short elevation)
    {
        Elevation = elevation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetZIndex(short zIndex)
    {
        ZIndex = zIndex;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MoveTo(int col, int row)
    {
        // The new position is stored as given; nothing here compares it with the panel's grid size
        // or its minimum column and row.
        Col = col;
        Row = row;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetOrientation(byte orientation)
    {
        // Same 0 through 7 range as Create.
        if (orientation > 7) throw new ArgumentOutOfRangeException(nameof(orientation), "Orientation must be 0-7");
        Orientation = orientation;
        UpdatedAt = DateTime.UtcNow;
    }
}
