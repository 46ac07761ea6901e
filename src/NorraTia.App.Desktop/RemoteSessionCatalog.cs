using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.Domain.Enums;


namespace NorraTia.App.Desktop.Hosting;


/// <summary>
/// Desktop implementation of <see cref="ISessionCatalog"/> that targets the
/// hosted RailCommand backend rather than a local database. Pulls the
/// joinable-session list from <c>/api/rc/operating-sessions</c> and creates
/// new sessions through the same endpoint.
/// </summary>
internal sealed class RemoteSessionCatalog : ISessionCatalog
{
    private readonly BackendClient _backend;

    public RemoteSessionCatalog(BackendClient backend) => _backend = backend;

    public async Task<IReadOnlyList<SessionListItem>>
        GetActiveSessionsAsync(CancellationToken cancellationToken = default)
    {
        // Signed-out callers get an empty list without a network round trip, so the UI shows no
        // sessions rather than an error.
        if (!_backend.IsSignedIn) return [];
        try
        {
            using var response = await _backend.GetAsync(
                "/api/rc/operating-sessions", cancellationToken);
            // Any non-success status, including auth failures, is treated as "no joinable
            // sessions"; callers cannot tell this apart from a genuinely empty list.
            if (!response.IsSuccessStatusCode) return [];

            var payload = await response.Content
                .ReadFromJsonAsync<NorraTia.Application.Queries.Simulation
                    .GetActiveSessionsResult>(
                    BackendClient.JsonOptions, cancellationToken);

            // A missing body or Success other than true yields an empty list, so
            // ToSessionListItems is only reached with a payload that reported success.
            return payload?.Success != true
                ? Array.Empty<SessionListItem>()
                : SessionListItemMapper.ToSessionListItems(payload.Sessions);
        }
        catch
        {
            // Every exception, cancellation included, is swallowed here, so this method never
            // throws to the caller.
            return [];
        }
    }

    /// <summary>
    /// Creates a session on the hosting backend (<c>POST /api/rc/operating-
    /// sessions</c>).
    /// </summary>
    public async Task<StartSessionResult> StartSessionAsync(
        Guid layoutId,
        string layoutName,
        SessionStartOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return StartSessionResult.Fail("Not signed in.");
        try
        {
            // Anonymous record: the backend maps by property name, not by CLR
            // type identity, so the JSON contract is what matters.
            var request = new
            {
                layoutId,
                layoutName,
                role = options?.Role.ToString(),
                era = options?.Era.ToString(),
            };

            // Role and era are sent as enum names, or null when no options are given, leaving the
            // backend to apply its own defaults.
            using var response = await _backend.PostAsync(
                "/api/rc/operating-sessions", request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return StartSessionResult.Fail(
                    $"Couldn't start the session ({(int)response.StatusCode}).");

            var payload = await response.Content.ReadFromJsonAsync<StartResponse>(
                BackendClient.JsonOptions, cancellationToken);
            // An empty SessionId counts as failure even on a 2xx reply; the backend's Error text
            // is used when present, otherwise a generic message.
            return payload is not null && payload.SessionId != Guid.Empty
                ? StartSessionResult.Ok(payload.SessionId)
                : StartSessionResult.Fail(payload?.Error ?? "Couldn't start the session.");
        }
        catch (Exception ex)
        {
            // Exceptions surface as the failure message instead of propagating, so cancellation
            // also arrives as a failed result.
            return StartSessionResult.Fail(ex.Message);
        }
    }

    private sealed class StartResponse
    {
        public Guid SessionId { get; set; }
        public string? Error { get; set; }
    }
}
