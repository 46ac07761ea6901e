/*
 * Describes one kind of switchboard element as a catalog row: its band, rendering templates,
 * config schema, connection data, default stacking order, sort position and flags for track
 * elements, activity and system locking. It has an integer key and its own timestamps. Of its
 * properties, only OrganizationId and DeletedAt can be set from outside.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

public class SwitchboardElementType
{
    // PK is the stable integer Id. Code is the stable business key.
    public int Id { get; private set; }
    public string Code { get; private set; } = string.Empty; // Stable business key (e.g 'TRK_STR'); Id is the PK
    public string DisplayName { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public SwitchboardBand Band { get; private set; }
    public string? SvgTemplate { get; private set; }
    public string? UE5AssetPath { get; private set; }
    public string? ConfigSchema { get; private set; }
    public string? ConnectionsJson { get; private set; }
    public bool IsTrackElement { get; private set; }
    public bool IsActive { get; private set; } = true;
    public short DefaultZIndex { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsSystemLocked { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? UpdatedAt { get; private set; }
    public Guid? OrganizationId { get; set; }
    public Guid? LayoutId { get; private set; }
    public DateTime? DeletedAt { get; set; }
}
