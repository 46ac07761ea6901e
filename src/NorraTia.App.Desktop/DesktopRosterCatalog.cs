/*
 * Serves the roster view by sending one of two parameterless queries through the shared dispatcher
 * and handing the returned DTOs to RosterMapper. It holds no state beyond the dispatcher, and
 * nothing here catches exceptions, so a failing query surfaces to the caller.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Desktop <see cref="IRosterCatalog"/> — dispatches the roster queries and maps to view types.</summary>
internal sealed class DesktopRosterCatalog : IRosterCatalog
{
    private readonly IDispatcher _dispatcher;
    public DesktopRosterCatalog(IDispatcher dispatcher) => _dispatcher = dispatcher;

    public async Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default)
    {
        // The query object carries no parameters, so only the cancellation token differs between
        // calls.
        var dtos = await _dispatcher.QueryAsync(new GetRcRollingStockQuery(), cancellationToken);
        return RosterMapper.ToItems(dtos);
    }

    public async Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default)
    {
        var dtos = await _dispatcher.QueryAsync(new GetConsistsQuery(), cancellationToken);
        return RosterMapper.ToConsists(dtos);
    }
}
