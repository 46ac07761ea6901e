/*
 * Converts Yardmaster wire DTOs into the Yardmaster view records, putting fixed fallback text
 * wherever a string field is null, empty or whitespace. Collection mappers turn a null sequence
 * into an empty array and otherwise map each item through its single-item mapper into a list.
 * Nested parts, such as inbound and outbound trains or a track's cars, therefore follow the same
 * rules as top-level ones. Numeric and flag fields are copied as received.
 */
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand.Roles;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Maps the Yardmaster wire DTOs (<see cref="NorraTia.Application.DTOs.RailCommand.Roles.YardOverviewDto"/>,
/// <see cref="NorraTia.Application.DTOs.RailCommand.Roles.YardTrackOccupancyDto"/>, <see cref="NorraTia.Application.DTOs.RailCommand.Roles.YardCarInventoryItemDto"/>,
/// <see cref="NorraTia.Application.DTOs.RailCommand.Roles.YardClassificationCutDto"/>, <see cref="NorraTia.Application.DTOs.RailCommand.Roles.YardInboundOutboundDto"/>, <see cref="NorraTia.Application.DTOs.RailCommand.Roles.YardTrackDetailDto"/> +
/// nested <see cref="NorraTia.Application.DTOs.RailCommand.Roles.YardCarInventoryItemDto"/>/<see cref="NorraTia.Application.DTOs.RailCommand.Roles.YardTrainRefDto"/>) to the Yardmaster
/// view's <see cref="NorraTia.App.Services"/> view records.
/// </summary>
internal static class YardmasterMapper
{
    /// <summary>
    /// The yard name and the yard type both fall back to "Yard". For example, a YardName of "  "
    /// shows as "Yard", while the counts and utilization pass through.
    /// </summary>
    public static YardOverview ToOverview(NorraTia.Application.DTOs.RailCommand.Roles.YardOverviewDto d) =>
        new(d.LayoutId, d.YardLocationId, string.IsNullOrWhiteSpace(d.YardName) ? "Yard" : d.YardName,
            string.IsNullOrWhiteSpace(d.YardType) ? "Yard" : d.YardType, d.TrackCount, d.TotalCarCapacity,
            d.CurrentCarCount, d.UtilizationPercent, d.TracksNearCapacity,
            d.CarsToClassify, d.InboundTrainCount, d.OutboundTrainCount);

    public static IReadOnlyList<YardTrackOccupancy> ToOccupancy(
        IEnumerable<NorraTia.Application.DTOs.RailCommand.Roles.YardTrackOccupancyDto>? dtos)
        => dtos is null ? Array.Empty<YardTrackOccupancy>() : dtos.Select(ToOccupancyRow).ToList();

    /// <summary>
    /// A blank occupancy tone becomes "open". Name and type both fall back to "Track", the same
    /// defaults the track detail mapper uses.
    /// </summary>
    public static YardTrackOccupancy ToOccupancyRow(NorraTia.Application.DTOs.RailCommand.Roles.YardTrackOccupancyDto d) =>
        new(d.TrackId, string.IsNullOrWhiteSpace(d.TrackName) ? "Track" : d.TrackName,
            string.IsNullOrWhiteSpace(d.TrackType) ? "Track" : d.TrackType, d.Capacity, d.CurrentCars,
            d.AvailableSpots, d.UtilizationPercent, string.IsNullOrWhiteSpace(d.OccupancyTone) ? "open" : d.OccupancyTone,
            d.IsMainline, d.SortOrder);

    public static IReadOnlyList<YardCar> ToCars(
        IEnumerable<NorraTia.Application.DTOs.RailCommand.Roles.YardCarInventoryItemDto>? dtos)
        => dtos is null ? Array.Empty<YardCar>() : dtos.Select(ToCar).ToList();

    /// <summary>
    /// Reporting marks and car type fall back to a dash, the track to "Unassigned", load state and
    /// commodity to "Empty", and status to "InYard". The three flags pass through.
    /// </summary>
    public static YardCar ToCar(NorraTia.Application.DTOs.RailCommand.Roles.YardCarInventoryItemDto d) =>
        new(d.CardId, string.IsNullOrWhiteSpace(d.ReportingMarks) ? "—" : d.ReportingMarks,
            string.IsNullOrWhiteSpace(d.CarType) ? "—" : d.CarType,
            string.IsNullOrWhiteSpace(d.TrackName) ? "Unassigned" : d.TrackName,
            string.IsNullOrWhiteSpace(d.LoadState) ? "Empty" : d.LoadState,
            string.IsNullOrWhiteSpace(d.Commodity) ? "Empty" : d.Commodity,
            string.IsNullOrWhiteSpace(d.Status) ? "InYard" : d.Status,
            d.IsBadOrder, d.IsHazmat, d.IsForeign);

    public static IReadOnlyList<YardClassificationCut> ToClassification(
        IEnumerable<NorraTia.Application.DTOs.RailCommand.Roles.YardClassificationCutDto>? dtos)
        => dtos is null ? Array.Empty<YardClassificationCut>() : dtos.Select(ToCut).ToList();

    public static YardClassificationCut ToCut(NorraTia.Application.DTOs.RailCommand.Roles.YardClassificationCutDto d) =>
        new(string.IsNullOrWhiteSpace(d.BlockName) ? "Cut" : d.BlockName, d.CarCount, d.LoadedCount,
            string.IsNullOrWhiteSpace(d.Priority) ? "Normal" : d.Priority, d.HasHazmat);

    /// <summary>
    /// Both train lists go through ToTrains, so a null Inbound or Outbound becomes an empty list
    /// rather than null.
    /// </summary>
    public static YardInboundOutbound ToArrivalDeparture(NorraTia.Application.DTOs.RailCommand.Roles.YardInboundOutboundDto d) =>
        new(d.YardLocationId, ToTrains(d.Inbound), ToTrains(d.Outbound));

    public static IReadOnlyList<YardTrain> ToTrains(
        IEnumerable<NorraTia.Application.DTOs.RailCommand.Roles.YardTrainRefDto>? dtos)
        => dtos is null ? Array.Empty<YardTrain>() : dtos.Select(ToTrain).ToList();

    /// <summary>
    /// Unlike the other text fields, a blank but non-null status headline is kept as is; only null
    /// becomes an empty string. A blank direction reads "Inbound" even for a train in the outbound
    /// list.
    /// </summary>
    public static YardTrain ToTrain(NorraTia.Application.DTOs.RailCommand.Roles.YardTrainRefDto d) =>
        new(d.TrainId, string.IsNullOrWhiteSpace(d.TrainSymbol) ? "Train" : d.TrainSymbol,
            string.IsNullOrWhiteSpace(d.TrainType) ? "Manifest" : d.TrainType, d.CarCount,
            string.IsNullOrWhiteSpace(d.Direction) ? "Inbound" : d.Direction, d.StatusHeadline ?? string.Empty);

    /// <summary>
    /// A null accepted-car-types list becomes an empty array. The track's cars go through ToCars,
    /// so each car gets the same fallbacks as the inventory list.
    /// </summary>
    public static YardTrackDetail ToTrackDetail(NorraTia.Application.DTOs.RailCommand.Roles.YardTrackDetailDto d) =>
        new(d.TrackId, string.IsNullOrWhiteSpace(d.TrackName) ? "Track" : d.TrackName,
            string.IsNullOrWhiteSpace(d.TrackType) ? "Track" : d.TrackType, d.Capacity, d.CurrentCars,
            d.AvailableSpots, d.UtilizationPercent, d.LengthFeet,
            d.AcceptedCarTypes ?? Array.Empty<string>(), ToCars(d.Cars));
}
