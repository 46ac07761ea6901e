/*
 * Copies Trainmaster wire DTOs field by field into the view records the Trainmaster view reads,
 * without computing or defaulting any value. The list mappers share one rule: a null input
 * sequence becomes an empty array rather than null, and a non-null sequence becomes a list in its
 * original order. The single-record mappers take the DTO as given and do no null check.
 */
using System.Linq;
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand.Roles;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Maps the Trainmaster wire DTOs (<see cref="NorraTia.Application.DTOs.RailCommand.Roles.TrainmasterScorecardDto"/>,
/// <see cref="NorraTia.Application.DTOs.RailCommand.Roles.OpenIncidentDto"/>, <see cref="NorraTia.Application.DTOs.RailCommand.Roles.IncidentDetailDto"/>,
/// <see cref="NorraTia.Application.DTOs.RailCommand.Roles.HosRiskCrewDto"/>, <see cref="NorraTia.Application.DTOs.RailCommand.Roles.IncidentHistoryDto"/>,
/// <see cref="NorraTia.Application.DTOs.RailCommand.Roles.IncidentThresholdDto"/>, <see cref="NorraTia.Application.DTOs.RailCommand.RcLayoutDto"/>)
/// to the Trainmaster view's <see cref="NorraTia.App.Services"/> view records.
/// </summary>
internal static class TrainmasterMapper
{
    /// <summary>
    /// Only the id and name of each layout are kept. For example, three layout DTOs give three
    /// OperatorLayout rows, and null gives an empty array.
    /// </summary>
    public static IReadOnlyList<OperatorLayout> ToLayouts(IEnumerable<NorraTia.Application.DTOs.RailCommand.RcLayoutDto>? dtos)
    {
        return dtos is null
            ? Array.Empty<OperatorLayout>()
            : dtos.Select(d => new OperatorLayout(d.Id, d.Name)).ToList();
    }

    /// <summary>
    /// The counts, the average resolution minutes and the rate band are passed straight through;
    /// nothing is recomputed here.
    /// </summary>
    public static TrainmasterScorecard ToScorecard(NorraTia.Application.DTOs.RailCommand.Roles.TrainmasterScorecardDto d) =>
        new(d.LayoutId, d.OpenIncidents, d.CriticalOpenIncidents, d.HosHardViolations,
            d.HosSoftWarnings, d.OpenEquipmentFailures, d.ResolvedInWindow, d.AverageResolutionMinutes,
            d.SafetyRateBand);

    public static IReadOnlyList<OpenIncident> ToOpenIncidents(IEnumerable<NorraTia.Application.DTOs.RailCommand.Roles.OpenIncidentDto>? dtos)
    {
        return dtos is null
            ? Array.Empty<OpenIncident>()
            : dtos.Select(i => new OpenIncident(
                i.IncidentId, i.SourceRefId, i.SourceKind, i.LayoutId, i.Territory,
                i.Category, i.Status, i.Severity, i.Title, i.Description,
                i.OpenedAt, i.IsPromoted)).ToList();
    }

    /// <summary>
    /// Unlike the open-incident row, the detail also carries the acknowledged and resolved times,
    /// the escalated role, the resolution and its minutes.
    /// </summary>
    public static IncidentDetail ToDetail(NorraTia.Application.DTOs.RailCommand.Roles.IncidentDetailDto d) =>
        new(d.IncidentId, d.SourceRefId, d.SourceKind, d.LayoutId, d.Territory, d.Category,
            d.Status, d.Severity, d.Title, d.Description, d.OpenedAt, d.AcknowledgedAt,
            d.ResolvedAt, d.EscalatedToRole, d.Resolution, d.ResolutionMinutes, d.IsPromoted);

    public static IReadOnlyList<HosRiskCrew> ToHosRiskCrews(IEnumerable<NorraTia.Application.DTOs.RailCommand.Roles.HosRiskCrewDto>? dtos)
    {
        return dtos is null
            ? Array.Empty<HosRiskCrew>()
            : dtos.Select(c => new HosRiskCrew(
                c.CrewAssignmentId, c.CrewName, c.Callsign, c.OnDutyMinutes, c.RiskLevel)).ToList();
    }

    /// <summary>
    /// History rows keep only part of the incident fields, with no source, territory or
    /// description.
    /// </summary>
    public static IReadOnlyList<IncidentHistoryRow> ToHistory(IEnumerable<NorraTia.Application.DTOs.RailCommand.Roles.IncidentHistoryDto>? dtos)
    {
        return dtos is null
            ? Array.Empty<IncidentHistoryRow>()
            : dtos.Select(h => new IncidentHistoryRow(
                h.IncidentId, h.Category, h.Status, h.Severity, h.Title,
                h.OpenedAt, h.ResolvedAt, h.ResolutionMinutes)).ToList();
    }

    /// <summary>
    /// Each threshold keeps its key, value, notes and tenant-override flag as received.
    /// </summary>
    public static IReadOnlyList<IncidentThreshold> ToThresholds(IEnumerable<NorraTia.Application.DTOs.RailCommand.Roles.IncidentThresholdDto>? dtos)
    {
        return dtos is null
            ? Array.Empty<IncidentThreshold>()
            : dtos.Select(t => new IncidentThreshold(t.ThresholdKey, t.Value, t.Notes, t.IsTenantOverride)).ToList();
    }
}
