/*
 * Holds equipment identifiers under several national numbering schemes, formatting the fields of
 * the chosen scheme into one display string, and carries the outcome of a summary generation with
 * a factory for failures.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Equipment identification across 9 international identification systems.
/// </summary>
public record EquipmentIdentification
{
    /// <summary>
    /// Defaults to NAR, so an instance that never sets System is formatted from ReportingMark and
    /// RoadNumber.
    /// </summary>
    public IdentificationSystem System { get; init; } = IdentificationSystem.NAR;
    public string? ReportingMark { get; init; }
    public string? RoadNumber { get; init; }
    public string? EuropeanVehicleNumber { get; init; }
    public string? VehicleKeeperMarking { get; init; }
    public string? CountryCode { get; init; }
    public string? ChineseTypePrefix { get; init; }
    public string? ChineseSerialNumber { get; init; }
    public string? ChineseTypeName { get; init; }
    public string? JapaneseClassCode { get; init; }
    public string? JapaneseSeriesNumber { get; init; }
    public string? JapaneseUnitNumber { get; init; }
    public string? IndianZonalCode { get; init; }
    public string? IndianSerialNumber { get; init; }
    public string? OsjdCode { get; init; }
    public string? AustralianOperatorCode { get; init; }
    public string? AustralianClassNumber { get; init; }
    public string? UrvisIdentifier { get; init; }
    public string? CustomIdentifier { get; init; }
    public string? EquipmentType { get; init; }

    /// <summary>
    /// Only the selected scheme's fields are read. Null parts print as empty and Trim drops the
    /// leftover space, so ReportingMark "ABC" with no RoadNumber gives "ABC". Japan trims only
    /// hyphens: "E", "233" and no unit give "E233". Unlisted enum values fall back to the NAR
    /// format.
    /// </summary>
    public string GetDisplayIdentifier() => System switch
    {
        IdentificationSystem.NAR => $"{ReportingMark} {RoadNumber}".Trim(),
        IdentificationSystem.UIC => $"{VehicleKeeperMarking} {EuropeanVehicleNumber}".Trim(),
        IdentificationSystem.China => $"{ChineseTypePrefix} {ChineseSerialNumber}".Trim(),
        IdentificationSystem.Japan => $"{JapaneseClassCode}{JapaneseSeriesNumber}-{JapaneseUnitNumber}".Trim('-'),
        IdentificationSystem.India => $"{IndianZonalCode} {IndianSerialNumber}".Trim(),
        IdentificationSystem.Russia => OsjdCode ?? "",
        IdentificationSystem.Australia => $"{AustralianOperatorCode} {AustralianClassNumber}".Trim(),
        IdentificationSystem.UrVIS => UrvisIdentifier ?? "",
        IdentificationSystem.Custom => CustomIdentifier ?? "",
        _ => $"{ReportingMark} {RoadNumber}".Trim()
    };
}

/// <summary>
/// Result from Grok summary generation.
/// </summary>
public record GrokSummaryResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? Summary { get; init; }
    /// <summary>
    /// Starts empty, so callers can enumerate it without a null check.
    /// </summary>
    public List<string> Highlights { get; init; } = new();
    public int FactsUsed { get; init; }

    /// <summary>
    /// Sets only the message, so Summary stays null, Highlights empty and FactsUsed zero.
    /// </summary>
    public static GrokSummaryResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}
