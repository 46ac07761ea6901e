using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Services.Economy;

namespace NorraTia.Application.Interfaces;

public interface ISettlementClearingService
{
    /// <summary>
    /// Takes only a period, unlike accrual, which also takes a layout.
    /// </summary>
    Task<SettlementClearingResult> ClearPeriodAsync(
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken ct = default);
}

/// <summary>
/// Counts of one period's clearing run: batches settled or left for a person, accounts touched,
/// and the micro-cents settled and carried as grace.
/// </summary>
public sealed record SettlementClearingResult(
    int BatchesConsidered,
    int BatchesAutoSettled,
    int BatchesAwaitingHuman,
    int AccountsTouched,
    int AccountsExceedingThreshold,
    long TotalSettledMicroCents,
    long TotalGraceMicroCents);
