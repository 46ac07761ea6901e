/*
 * Adds free-text notes and an item list, empty by default, to the kit summary.
 */
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.Kits;

public class KitDetailDto : KitSummaryDto
{
    public string? Notes { get; set; }
    public List<KitItemDto> Items { get; set; } = new List<KitItemDto>();
}
