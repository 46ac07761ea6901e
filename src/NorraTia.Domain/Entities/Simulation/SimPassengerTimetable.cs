/*
 * Describes one timetabled run of a passenger service: train number, departure and arrival clock
 * times, optional season bounds, days of week, intermediate stops as JSON and a direction code.
 * The class has no factory or mutators, so outside code can only read it.
 */
using System;

namespace NorraTia.Domain.Entities.Simulation;

public class SimPassengerTimetable
{
    public int Id { get; private set; }
    public int ServiceId { get; private set; }
    public SimPassengerService Service { get; private set; } = null!;
    public string? TrainNumber { get; private set; }
    /// <summary>
    /// TimeOnly carries no date, so an arrival after midnight compares as earlier than its
    /// departure.
    /// </summary>
    public TimeOnly DepartureTime { get; private set; }
    public TimeOnly ArrivalTime { get; private set; }
    public int? SeasonStart { get; private set; }
    public int? SeasonEnd { get; private set; }
    public string DaysOfWeek { get; private set; } = string.Empty;
    public string? IntermediateStopsJson { get; private set; }
    // 'Outbound' / 'Inbound' / 'Roundtrip'
    public string DirectionCode { get; private set; } = string.Empty;

    private SimPassengerTimetable() { }
}
