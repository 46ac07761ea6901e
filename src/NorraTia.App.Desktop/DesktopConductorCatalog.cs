using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.Queries.RailCommand.Roles.Conductor;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Desktop <see cref="IConductorCatalog"/> — dispatches the layout, train and Conductor queries and maps to view types.</summary>
internal sealed class DesktopConductorCatalog : IConductorCatalog
{
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Every query below goes through the dispatcher; nothing here calls the network directly.
    /// </summary>
    public DesktopConductorCatalog(IDispatcher dispatcher) => _dispatcher = dispatcher;

    public async Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default)
        => ConductorMapper.ToLayouts(await _dispatcher.QueryAsync(new GetRcLayoutsQuery(), cancellationToken));

    public async Task<IReadOnlyList<OperatorTrain>> ListTrainsAsync(Guid layoutId, CancellationToken cancellationToken = default)
        => ConductorMapper.ToTrains(await _dispatcher.QueryAsync(new GetTrainListQuery { LayoutId = layoutId }, cancellationToken));

    public async Task<IReadOnlyList<ConductorProcedureStep>> GetProcedureStackAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetConductorProcedureStackQuery { TrainId = trainId }, cancellationToken);
        // A failed query shows as an empty list, so the view cannot tell a failure from a train
        // with no steps.
        return result.IsSuccess ? ConductorMapper.ToSteps(result.Value) : [];
    }

    public async Task<IReadOnlyList<ConductorSwitchlistCard>> GetSwitchlistAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetConductorSwitchlistQuery { TrainId = trainId }, cancellationToken);
        // As with the procedure stack, a failure and an empty switchlist look the same.
        return result.IsSuccess ? ConductorMapper.ToCards(result.Value) : [];
    }

    /// <summary>Null when the query fails, as in the remote half.</summary>
    public async Task<ConductorTrainSummary?> GetTrainSummaryAsync(Guid trainId, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetConductorTrainSummaryQuery { TrainId = trainId }, cancellationToken);
        // Also null when the query succeeds without a value.
        return result.IsSuccess && result.Value is not null ? ConductorMapper.ToSummary(result.Value) : null;
    }

    public async Task<ConductorCarDetail?> GetCarDetailAsync(Guid rollingStockId, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetConductorCarDetailQuery { RollingStockId = rollingStockId }, cancellationToken);
        // Null for a failed query and for one that succeeds without a car.
        return result.IsSuccess && result.Value is not null ? ConductorMapper.ToCarDetail(result.Value) : null;
    }
}
