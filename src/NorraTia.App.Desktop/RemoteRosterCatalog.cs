/*
 * Loads rolling stock and consists as two independent GETs through the shared backend client. Each
 * method hands its deserialized list to RosterMapper for conversion. Both follow one pattern: a
 * signed-out user, a non-2xx status or any exception, cancellation included, yields an empty array
 * rather than an error. Callers therefore see an outage and an empty roster the same way.
 */
using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The desktop client's roster feed: fetches the fleet's
/// <c>/api/rc/rollingstock</c> + <c>/api/rc/consists</c> lists and maps them onto the
/// host's roster models in <see cref="RosterMapper"/>.
/// </summary>
internal sealed class RemoteRosterCatalog : IRosterCatalog
{
    private readonly BackendClient _backend;

    public RemoteRosterCatalog(BackendClient backend) => _backend = backend;

    public async Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn)
            return Array.Empty<RosterItem>();

        try
        {
            using var response = await _backend.GetAsync("/api/rc/rollingstock", cancellationToken);
            if (!response.IsSuccessStatusCode) return Array.Empty<RosterItem>();
            var items = await response.Content.ReadFromJsonAsync<List<RcRollingStockDto>>(BackendClient.JsonOptions, cancellationToken);
            // A JSON null body reaches RosterMapper.ToItems as null; what happens then is up to
            // the mapper.
            return RosterMapper.ToItems(items);
        }
        catch
        {
            return Array.Empty<RosterItem>();
        }
    }

    public async Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn)
            return Array.Empty<RosterConsist>();

        try
        {
            using var response = await _backend.GetAsync("/api/rc/consists", cancellationToken);
            if (!response.IsSuccessStatusCode) return Array.Empty<RosterConsist>();
            var items = await response.Content.ReadFromJsonAsync<List<ConsistDto>>(BackendClient.JsonOptions, cancellationToken);
            // This call is independent of ListRollingStockAsync, so one list can load while the
            // other comes back empty.
            return RosterMapper.ToConsists(items);
        }
        catch
        {
            return Array.Empty<RosterConsist>();
        }
    }
}
