using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The desktop client's ops-readiness feed: fetches the fleet's
/// <c>/api/rc/layouts/{layoutId}/ops-readiness</c> counts and maps them onto the host's
/// <see cref="OpsReadinessReport"/> via <see cref="OpsReadinessMapper.ToReport"/>. A
/// network/HTTP failure or a signed-out user is reported as null rather than as ready.
/// </summary>
internal sealed class RemoteOpsReadinessCatalog : IOpsReadinessCatalog
{
    private readonly BackendClient _backend;

    public RemoteOpsReadinessCatalog(BackendClient backend) => _backend = backend;

    public async Task<OpsReadinessReport?> GetAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Signed out is reported as null, the same as a failed fetch, so callers cannot tell a
        // missing login from an unreachable server.
        if (!_backend.IsSignedIn)
            return null;

        try
        {
            using var response = await _backend.GetAsync($"/api/rc/layouts/{layoutId}/ops-readiness", cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
            var dto = await response.Content.ReadFromJsonAsync<OpsReadinessDto>(BackendClient.JsonOptions, cancellationToken);
            // A null body is passed to the mapper unchanged; what it makes of null decides the
            // result here.
            return OpsReadinessMapper.ToReport(dto);
        }
        catch
        {
            return null;
        }
    }
}
