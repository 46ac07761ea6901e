using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand.Commodities;

/// <summary>
/// Mapping resolution for one RTT car-type token (the <c>CarType</c> field V2
/// scans out of the canonical tape). Surfaces whether RSP could attribute it at
/// all — unresolved tokens (null <see cref="RspCode"/>) are the ones the
/// commodity curation must fix; <see cref="Source"/> records which tier won so
/// the consolidated load-profile UI can flag guessed or gap rows.
/// </summary>
public sealed record CarTypeCommodityMapping(
    string CarType,
    string? RspCode,
    CarTypeMappingSource Source,
    string Note)
{
    /// <summary>Whether an RSP code was attributed.</summary>
    public bool IsResolved => RspCode != null;
}
