/*
 * Gathers one yard layout's state into init-only properties: identity, era, game time, weather,
 * and lists of tracks, cars, trains, industries, crews and switchlists.
 */
using System.Text.Json;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// YardContext — snapshot of yard state for tool execution.
/// </summary>
public record YardContext
{
    public Guid LayoutId { get; init; }
    public string YardName { get; init; } = "";
    public RailroadEra Era { get; init; }
    public DateTime GameTime { get; init; }
    public string? Weather { get; init; }

    /// <summary>
    /// Each list defaults to empty rather than null, so code reading an unset collection can
    /// iterate it without a null check.
    /// </summary>
    public List<YardTrackInfo> Tracks { get; init; } = [];
    public List<YardCarInfo> Cars { get; init; } = [];
    public List<InboundTrainInfo> InboundTrains { get; init; } = [];
    public List<OutboundTrainInfo> OutboundTrains { get; init; } = [];
    public List<YardIndustryInfo> Industries { get; init; } = [];
    public List<SwitchCrewInfo> SwitchCrews { get; init; } = [];
    public List<ActiveSwitchlist> ActiveSwitchlists { get; init; } = [];
}
