/*
 * Describes one stop on an imported route: its name, the location it points to, optional order,
 * direction and limits, and whether pickups and drops are allowed. Numeric members are nullable,
 * so a missing value stays distinct from zero.
 */
namespace NorraTia.Application.DTOs.OperationsPro;

public class OperationsProRouteLocation
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public string? LocationId { get; set; }
    public int? Sequence { get; set; }
    public int? TrainDirection { get; set; }
    public int? MaxTrainLength { get; set; }
    public int? MaxCarMoves { get; set; }
    public string? Grade { get; set; }
    public bool Pickups { get; set; }
    public bool Drops { get; set; }
    public string? Comment { get; set; }

    public Dictionary<string, string> RawAttributes { get; set; } = new();
}
