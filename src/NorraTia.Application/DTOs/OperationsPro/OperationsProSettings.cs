namespace NorraTia.Application.DTOs.OperationsPro;

/// <summary>
/// Holds layout-wide settings from an import, each of them optional, plus a string-to-string map of
/// further setting attributes that starts empty.
/// </summary>
public class OperationsProSettings
{
    public string? YearModeled { get; set; }
    public string? ScaleCode { get; set; }
    public string? Owner { get; set; }
    public string? Comment { get; set; }
    public int? MaxEngines { get; set; }
    public int? MaxTrainLength { get; set; }
    public string? LengthUnit { get; set; }

    public Dictionary<string, string> RawSettingsAttributes { get; set; } = new();
}
