/*
 * Holds one imported engine: its identity, optional model and physical data, and the IDs of the
 * location and track it sits on. Weight and horsepower are kept as text, not numbers, and
 * RawAttributes is a string-to-string map that starts empty.
 */
namespace NorraTia.Application.DTOs.OperationsPro;

public class OperationsProEngine
{
    public string Id { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;

    public string? Model { get; set; }
    public int? Length { get; set; }
    public string? WeightTons { get; set; }
    public string? HorsePower { get; set; }
    public string? Owner { get; set; }
    public string? Built { get; set; }
    public string? Consist { get; set; }
    public bool IsBUnit { get; set; }

    public string? LocationId { get; set; }
    public string? TrackId { get; set; }

    public Dictionary<string, string> RawAttributes { get; set; } = new();
}
