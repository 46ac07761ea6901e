namespace NorraTia.Application.DTOs.OperationsPro;

/// <summary>
/// Holds one imported schedule line. Car type, loads, road, count, wait cycles and destination are
/// all optional and stay null when absent, plus an attribute map that starts empty.
/// </summary>
public class OperationsProScheduleItem
{
    public string Id { get; set; } = string.Empty;
    public int? Sequence { get; set; }
    public string? CarType { get; set; }
    public string? ReceiveLoad { get; set; }
    public string? ShipLoad { get; set; }
    public string? Road { get; set; }
    public int? Count { get; set; }
    public int? WaitCycles { get; set; }

    /// <summary>ID of the destination location.</summary>
    public string? DestinationLocationId { get; set; }

    public Dictionary<string, string> RawAttributes { get; set; } = new();
}
