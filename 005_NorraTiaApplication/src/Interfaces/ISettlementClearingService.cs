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
