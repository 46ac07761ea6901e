using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

/// <summary>
/// Yard car lookup for one layout, with optional type and number filters. Both filters treat null
/// as no filter, and the type filter also treats an empty string as no filter.
/// </summary>
public record GetYardCarInventoryQuery : IQuery<Result<IReadOnlyList<YardCarInventoryItemDto>>>
{
    /// <summary>Yard layout to look up car_details for.</summary>
    public Guid LayoutId { get; init; }

    /// <summary>Optional car-type filter. Matches YardCarType enum name (Shortline / Intermodal /
    /// Newton / HiDump / LowDump); empty string or null means no type filter.</summary>
    public string? CarTypeFilter { get; init; }

    /// <summary>Optional header_car_number substring search.</summary>
    public string? SearchText { get; init; }
}
