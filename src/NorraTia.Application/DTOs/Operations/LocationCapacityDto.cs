/*
 * Gives capacity figures for a location, plus a nested list with the same figures per track. Each
 * class stores only a capacity and a car count, and derives spare spots and a percentage from them
 * each time they are read.
 */
namespace NorraTia.Application.DTOs.Operations;

/// <summary>Capacity and utilization information for a location and its tracks.</summary>
public class LocationCapacityDto
{
    public Guid LocationId { get; set; }
    public string LocationName { get; set; } = string.Empty;
    public int TotalCapacity { get; set; }
    public int CurrentCars { get; set; }
    public int AvailableSpots => TotalCapacity - CurrentCars;
    /// <summary>
    /// For example, 7 cars on a capacity of 20 gives 35.0. A capacity of zero or less gives 0
    /// instead of dividing by zero. More cars than capacity gives values above 100, and
    /// AvailableSpots then goes negative.
    /// </summary>
    public decimal UtilizationPercent => TotalCapacity > 0
        ? Math.Round((decimal)CurrentCars / TotalCapacity * 100, 1)
        : 0;
    public List<TrackCapacityDto> TrackCapacities { get; set; } = [];
}

public class TrackCapacityDto
{
    public Guid TrackId { get; set; }
    public string TrackName { get; set; } = string.Empty;
    public string TrackType { get; set; } = string.Empty;
    public int Capacity { get; set; }
    public int CurrentCars { get; set; }
    public int AvailableSpots => Capacity - CurrentCars;
    public decimal UtilizationPercent => Capacity > 0
        ? Math.Round((decimal)CurrentCars / Capacity * 100, 1)
        : 0;
}
