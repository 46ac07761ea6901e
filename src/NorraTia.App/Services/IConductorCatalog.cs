/*
 * Each method is keyed by an identifier the previous one supplies: ListLayoutsAsync yields layout
 * ids for ListTrainsAsync, and each train id then keys the procedure stack, switchlist and summary
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Read-only Operations Layer 5 (Conductor) catalog — API-backed; offline uses embedded JSON.</summary>
public interface IConductorCatalog
{
    Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OperatorTrain>> ListTrainsAsync(Guid layoutId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ConductorProcedureStep>> GetProcedureStackAsync(Guid trainId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ConductorSwitchlistCard>> GetSwitchlistAsync(Guid trainId, CancellationToken cancellationToken = default);

    Task<ConductorTrainSummary> GetTrainSummaryAsync(Guid trainId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a rolling-stock id rather than a train id, unlike the other per-item calls here.
    /// </summary>
    Task<ConductorCarDetail> GetCarDetailAsync(Guid rollingStockId, CancellationToken cancellationToken = default);
}
