/*
 * Immutable records carrying a yard snapshot for display: track occupancy, the cars on those
 * tracks, cuts grouped by block and the trains present. They only hold values and compute nothing.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.App.Services;

public sealed record YardTrackOccupancy(
    Guid TrackId,
    string TrackName,
    string TrackType,
    int Capacity,
    int CurrentCars,
    int AvailableSpots,
    decimal UtilizationPercent,
    string OccupancyTone,
    bool IsMainline,
    int SortOrder);

/// <summary>
/// A car names its track by TrackName text, not by the TrackId used in YardTrackOccupancy.
/// </summary>
public sealed record YardCar(
    Guid CardId,
    string ReportingMarks,
    string CarType,
    string TrackName,
    string LoadState,
    string Commodity,
    string Status,
    bool IsBadOrder,
    bool IsHazmat,
    bool IsForeign);

public sealed record YardClassificationCut(
    string BlockName,
    int CarCount,
    int LoadedCount,
    string Priority,
    bool HasHazmat);

public sealed record YardTrain(
    Guid TrainId,
    string TrainSymbol,
    string TrainType,
    int CarCount,
    string Direction,
    string StatusHeadline);
