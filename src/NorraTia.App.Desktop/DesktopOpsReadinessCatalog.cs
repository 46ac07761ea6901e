using NorraTia.App.Services;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// In-process Desktop implementation of the <see cref="IOpsReadinessCatalog"/> port. Same
/// <see cref="IDispatcher"/> seam as the other Desktop adapters.
/// </summary>
internal sealed class DesktopOpsReadinessCatalog : IOpsReadinessCatalog
{
    /// <summary>
    /// Readiness is fetched fresh on every call; nothing is cached in this adapter.
    /// </summary>
    private readonly IDispatcher _dispatcher;

    /// <summary>Wraps the dispatcher; resolved from DI.</summary>
    public DesktopOpsReadinessCatalog(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    public async Task<OpsReadinessReport> GetAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Cancellation is forwarded to the query, so a cancelled request ends before any mapping
        // happens.
        var dto = await _dispatcher.QueryAsync(
            new GetOpsReadinessQuery { LayoutId = layoutId }, cancellationToken);
        // All shaping of the query DTO into the editor's report lives in OpsReadinessMapper,
        // keeping this adapter a pass-through.
        return OpsReadinessMapper.ToReport(dto);
    }
}
