/*
 * Describes one switchboard element type: its code, band, display name, optional SVG template and
 * config schema, connections, track and lock flags, and default z-index.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.DTOs.RailCommand;

public record ElementTypeDto
{
    public int Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public SwitchboardBand Band { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string? SvgTemplate { get; init; }
    /// <summary>
    /// Connections are carried as raw JSON text.
    /// </summary>
    public string ConnectionsJson { get; init; }
    public string? ConfigSchema { get; init; }
    public bool IsTrackElement { get; init; }
    public short DefaultZIndex { get; init; }
    public bool IsSystemLocked { get; init; }
}
