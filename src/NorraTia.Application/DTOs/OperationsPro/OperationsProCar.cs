namespace NorraTia.Application.DTOs.OperationsPro;

public class OperationsProCar
{
    public string Id { get; set; } = string.Empty;
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;

    public int? Length { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Two weight fields are kept as strings, each as given in the roster, without parsing.
    /// </summary>
    public string? Weight { get; set; }
    public string? WeightTons { get; set; }
    public string? Load { get; set; }
    public string? Owner { get; set; }
    public string? Built { get; set; }
    /// <summary>
    /// Cars sharing a Kernel value are grouped; it is stored as read.
    /// </summary>
    public string? Kernel { get; set; }

    /// <summary>
    /// Type flags are independent booleans; more than one may be set.
    /// </summary>
    public bool IsCaboose { get; set; }
    public bool HasFred { get; set; }
    public bool IsPassenger { get; set; }

    /// <summary>ID of the location this car is at.</summary>
    public string? LocationId { get; set; }

    /// <summary>ID of the track within the location.</summary>
    public string? TrackId { get; set; }

    /// <summary>Raw attributes captured from the source data.</summary>
    public Dictionary<string, string> RawAttributes { get; set; } = new();
}
