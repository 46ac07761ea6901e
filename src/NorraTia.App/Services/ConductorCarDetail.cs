namespace NorraTia.App.Services;

/// <summary>
/// Conductor-UI read model for a single rolling stock card.
/// Surfaces the equipment bits an on-site crew member needs to verify against the physical car —
/// reporting mark, car class, commodity, BOL number, length, weighed empty/load — plus locomotive
/// metadata (brake type, AAR mechanical class, DCC address, sound presence) and inspection notes.
/// </summary>
public sealed record ConductorCarDetail(
    Guid CardId,
    string CarReportingMark,
    string CarType,
    string Commodity,
    string? BillOfLadingNumber,
    double? LengthFeet,
    double? EmptyTons,
    double? LoadTons,
    string? BrakeType,
    string? AarMechanical,
    string? DccAddress,
    bool HasSound,
    IReadOnlyList<string> InspectionNotes);
