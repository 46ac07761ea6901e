/*
 * Converts backend RailCommand DTOs into the operator records used by the Conductor screens. Each
 * mapper is static and handles one shape. The list mappers return an empty list for null input,
 * and ToSteps also returns one when Steps is null. Decimal measurements are cast to double.
 */
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.DTOs.RailCommand.Roles;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>DTO → operator-vocabulary mapper for the Conductor surface (layouts, trains, checklist, card stack).</summary>
internal static class ConductorMapper
{
    public static IReadOnlyList<OperatorLayout> ToLayouts(IEnumerable<RcLayoutDto>? dtos)
        => dtos?.Select(d => new OperatorLayout(d.Id, d.Name)).ToList() ?? [];

    public static IReadOnlyList<OperatorTrain> ToTrains(IEnumerable<TrainListItemDto>? dtos)
        => dtos?.Select(d => new OperatorTrain(d.Id, d.Name, d.Symbol)).ToList() ?? [];

    public static IReadOnlyList<ConductorProcedureStep> ToSteps(ConductorProcedureStackDto? dto)
        => dto?.Steps?.Select(s => new ConductorProcedureStep(s.StepKind, s.Title, s.Status)).ToList() ?? [];

    /// <summary>
    /// Values pass by position, so the argument order must match the ConductorSwitchlistCard
    /// constructor.
    /// </summary>
    public static IReadOnlyList<ConductorSwitchlistCard> ToCards(IEnumerable<ConductorSwitchlistCardDto>? dtos)
        => dtos?.Select(c => new ConductorSwitchlistCard(
                c.CardId, c.MoveKind, c.CarReportingMark, c.CarType, c.LoadState, c.Destination, c.TrackPosition, c.Note))
            .ToList()
        ?? [];

    /// <summary>
    /// Unlike the list mappers, this dereferences d without a null check.
    /// </summary>
    public static ConductorTrainSummary ToSummary(ConductorTrainSummaryDto d)
        => new(d.TrainId, d.TrainSymbol, d.CarCount, d.LocomotiveCount, (double)d.LengthFeet, (double)d.TonsTotal, d.BrakeStatus, d.NextStopName);

    /// <summary>
    /// Nullable lengths and weights stay null rather than becoming 0, and null InspectionNotes
    /// become an empty collection.
    /// </summary>
    public static ConductorCarDetail ToCarDetail(ConductorCarDetailDto d)
        => new(
            d.CardId,
            d.CarReportingMark,
            d.CarType,
            d.Commodity,
            d.BillOfLadingNumber,
            d.LengthFeet is { } len ? (double)len : null,
            d.EmptyTons is { } empty ? (double)empty : null,
            d.LoadTons is { } load ? (double)load : null,
            d.BrakeType,
            d.AarMechanical,
            d.DccAddress,
            d.HasSound,
            d.InspectionNotes ?? []);
}
