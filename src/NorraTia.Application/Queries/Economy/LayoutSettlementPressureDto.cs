namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Aggregated settlement-pressure dashboard for one <see cref="NorraTia.Domain.Entities.Layout"/>.
/// </summary>
public sealed record LayoutSettlementPressureDto(
    Guid LayoutId,
    long TotalNetPressureMicroCents,
    int ForeignCarsAging,
    int OldestForeignCarAgeDays,
    PressureLevel PressureLevel,
    IReadOnlyList<SettlementPressureCounterpartyDto> Counterparties);
