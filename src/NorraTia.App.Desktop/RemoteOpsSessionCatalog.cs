/*
 * Lists active operations sessions and a session's participants over HTTP GET, and posts requests
 * that create or join a shared session. Every public method first checks the backend's sign-in
 * state and, when signed out, returns an empty list or a "Not signed in." failure without sending
 * a request. The two list methods swallow every exception in a bare catch. Create and join turn an
 * exception's message into a failed result. All calls go through the one BackendClient and
 * deserialize with its shared JSON options.
 */
using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The desktop client's operations-session feed: fetches the fleet's active sessions and their
/// participants, maps the DTOs onto host models in <see cref="OpsSessionSummaryMapper"/>, and
/// creates/joins a shared session. A transport failure is reported as an empty list or a
/// failed result rather than an exception.
/// </summary>
internal sealed class RemoteOpsSessionCatalog : IOpsSessionCatalog
{
    private readonly BackendClient _backend;

    public RemoteOpsSessionCatalog(BackendClient backend) => _backend = backend;

    public async Task<IReadOnlyList<OpsSessionSummary>> ListActiveAsync(CancellationToken cancellationToken = default)
    {
        // Callers get the same empty list when signed out as when there are no sessions, so they
        // cannot tell the two cases apart from the result alone.
        if (!_backend.IsSignedIn)
            return Array.Empty<OpsSessionSummary>();

        try
        {
            using var response = await _backend.GetAsync("/api/rc/sessions", cancellationToken);
            if (!response.IsSuccessStatusCode) return Array.Empty<OpsSessionSummary>();
            var result = await response.Content.ReadFromJsonAsync<GetActiveOpsSessionsResult>(
                BackendClient.JsonOptions, cancellationToken);
            // A body that parses but has Success false is treated like a transport failure and
            // gives an empty list.
            return result is { Success: true }
                ? OpsSessionSummaryMapper.ToSummaries(result.Sessions)
                : Array.Empty<OpsSessionSummary>();
        }
        catch
        {
            // The bare catch also traps OperationCanceledException, so a cancelled call returns an
            // empty list instead of throwing.
            return Array.Empty<OpsSessionSummary>();
        }
    }

    public async Task<IReadOnlyList<OpsParticipant>> GetParticipantsAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn)
            return Array.Empty<OpsParticipant>();

        try
        {
            using var response = await _backend.GetAsync(
                $"/api/rc/sessions/{sessionId}/participants", cancellationToken);
            if (!response.IsSuccessStatusCode) return Array.Empty<OpsParticipant>();
            var result = await response.Content.ReadFromJsonAsync<GetOpsSessionParticipantsResult>(
                BackendClient.JsonOptions, cancellationToken);
            // As in ListActiveAsync, a null body or a Success of false gives an empty list rather
            // than an error.
            return result is { Success: true }
                ? OpsSessionSummaryMapper.ToParticipants(result.Participants)
                : Array.Empty<OpsParticipant>();
        }
        catch
        {
            return Array.Empty<OpsParticipant>();
        }
    }

    public async Task<OpsSessionCreateResult> CreateAsync(
        Guid layoutId, string? sessionName, RailroadEra? era, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn)
            return OpsSessionCreateResult.Fail("Not signed in.");

        try
        {
            // A blank or whitespace-only name, such as "  ", is replaced with "Operations
            // session". A null era is sent as null; otherwise the enum name is sent.
            using var response = await _backend.PostAsync("/api/rc/sessions", new
            {
                layoutId,
                sessionName = string.IsNullOrWhiteSpace(sessionName) ? "Operations session" : sessionName,
                era = era?.ToString()
            }, cancellationToken);
            // For example, a 409 response yields the message "Couldn't create the ops session
            // (409)."
            if (!response.IsSuccessStatusCode)
                return OpsSessionCreateResult.Fail($"Couldn't create the ops session ({(int)response.StatusCode}).");
            var result = await response.Content.ReadFromJsonAsync<CreateResponse>(
                BackendClient.JsonOptions, cancellationToken);
            // Success with an empty SessionId counts as failure, so Ok always carries a usable id.
            return result is { Success: true } && result.SessionId != Guid.Empty
                ? OpsSessionCreateResult.Ok(result.SessionId)
                : OpsSessionCreateResult.Fail(result?.ErrorMessage ?? "Couldn't create the ops session.");
        }
        catch (Exception ex)
        {
            // Cancellation and JSON parse errors also end up here, so the caller sees a failed
            // result carrying the exception's message instead of an exception.
            return OpsSessionCreateResult.Fail(ex.Message);
        }
    }

    public async Task<OpsSessionJoinResult> JoinAsync(
        Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn)
            return OpsSessionJoinResult.Fail("Not signed in.");

        try
        {
            // The participant type is fixed to Human. Both enums are sent by name, so renaming
            // their members changes what the server receives.
            using var response = await _backend.PostAsync($"/api/rc/sessions/{sessionId}/join", new
            {
                participantType = ParticipantType.Human.ToString(),
                authority = authority.ToString()
            }, cancellationToken);
            // Only the status code is checked; any response body is ignored.
            return response.IsSuccessStatusCode
                ? OpsSessionJoinResult.Ok()
                : OpsSessionJoinResult.Fail($"Couldn't join the ops session ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            return OpsSessionJoinResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Any field missing from the response body keeps its default of false, Guid.Empty or null. A
    /// body without SessionId therefore fails the id check in CreateAsync.
    /// </summary>
    private sealed class CreateResponse
    {
        public bool Success { get; set; }
        public Guid SessionId { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
