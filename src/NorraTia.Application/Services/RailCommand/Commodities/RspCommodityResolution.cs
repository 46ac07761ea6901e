using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Services.RailCommand.Commodities;

/// <summary>
/// Taxonomy resolution for one RSP code: the parsed <see cref="RspCommodityCode"/>,
/// the matching <see cref="CommodityCategory"/>, and the base leaf <c>FreightType</c>.
/// </summary>
public sealed record RspCommodityResolution(
    RspCommodityCode Code,
    CommodityCategory Category,
    FreightType Commodity);
