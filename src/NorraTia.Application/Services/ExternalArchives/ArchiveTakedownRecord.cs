/*
 * Holds one takedown request for an archive item, found by the same ExternalId and Source pair
 * that ArchiveItem carries, with IsProcessed and ProcessedAt recording when it was handled.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.ExternalArchives;

/// <summary>
/// DMCA / rights-holder takedown record for an external archives item.
/// </summary>
public class ArchiveTakedownRecord
{
    public Guid Id { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public ExternalArchiveSource Source { get; set; }
    public string Reason { get; set; } = string.Empty;
    public DateTimeOffset RequestedAt { get; set; }
    public string? RequestedBy { get; set; }
    public bool IsProcessed { get; set; }
    public DateTimeOffset? ProcessedAt { get; set; }
}
