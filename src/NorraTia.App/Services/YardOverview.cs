using Microsoft.Extensions.DependencyInjection;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Interfaces;

namespace NorraTia.App.Services;

/// <summary>
/// Yard utilization, track capacity, and rail operations
/// statistics for a yard location defined in a yard layout.
/// </summary>
public sealed record YardOverview(
    Guid LayoutId,
    Guid YardLocationId,
    string YardName,
    string YardType,
    int TrackCount,
    int TotalCarCapacity,
    int CurrentCarCount,
    decimal UtilizationPercent,
    int TracksNearCapacity,
    int CarsToClassify,
    int InboundTrainCount,
    int OutboundTrainCount);
