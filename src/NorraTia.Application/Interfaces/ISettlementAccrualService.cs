using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Services.Economy;

namespace NorraTia.Application.Interfaces;

public interface ISettlementAccrualService
{
    /// <summary>
    /// Works on one layout over one period for one era code.
    /// </summary>
    Task<SettlementAccrualResult> AccrueForLayoutAsync(
        Guid layoutId,
        DateTime periodStart,
        DateTime periodEnd,
        string eraCode,
        CancellationToken ct = default);
}

/// <summary>
/// Counts of one layout's accrual run and the micro-cents it posted.
/// </summary>
public sealed record SettlementAccrualResult(
    Guid LayoutId,
    int LegsConsidered,
    int LegsSkippedSameOrg,
    int BatchesAffected,
    int LineItemsCreated,
    long TotalAccruedMicroCents);
