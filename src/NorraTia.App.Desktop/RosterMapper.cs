/*
 * Turns roster DTO collections into presentation records while tolerating null input. A null
 * collection becomes an empty list, and each nullable text field is replaced by an empty string so
 * views never receive a null name, road or type. Decoder family and model are passed through
 * unchanged. Consist members are mapped inside each consist, and a null member list becomes an
 * empty one.
 */
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Maps the rolling-stock / consist application DTOs the REST catalog
/// returns onto the presentation-facing <see cref="RosterItem"/> /
/// <see cref="RosterConsist"/> records.
/// </summary>
internal static class RosterMapper
{
    public static IReadOnlyList<RosterItem> ToItems(
        IEnumerable<NorraTia.Application.DTOs.RailCommand.RcRollingStockDto>? dtos)
    {
        if (dtos is null) return [];
        return dtos.Select(d => new RosterItem(
            d.Id,
            d.Name ?? string.Empty,
            d.RoadName ?? string.Empty,
            d.RoadNumber ?? string.Empty,
            d.DccAddress,
            d.RollingStockType ?? string.Empty,
            d.Scale ?? string.Empty,
            d.DecoderFamily,
            d.DecoderModel,
            d.OdometerMiles,
            d.HasSpeedProfile,
            d.HasPhoto,
            d.ActiveConsistId)).ToList();
    }

    public static IReadOnlyList<RosterConsist> ToConsists(
        IEnumerable<NorraTia.Application.DTOs.RailCommand.ConsistDto>? dtos)
    {
        if (dtos is null) return [];
        // For example, a consist whose Members is null maps to a RosterConsist with zero members.
        // Member order follows the DTO order, not Position.
        return dtos.Select(c => new RosterConsist(
            c.Id,
            c.Name ?? string.Empty,
            c.ConsistAddress,
            c.ConsistType ?? string.Empty,
            c.IsActive,
            c.LeadLocomotiveId,
            (c.Members ?? new List<NorraTia.Application.DTOs.RailCommand.ConsistMemberDto>())
                .Select(m => new RosterConsistMember(
                    m.RollingStockId, m.DccAddress, m.Position, m.FacingForward))
                .ToList())).ToList();
    }
}
