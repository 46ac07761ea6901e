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
