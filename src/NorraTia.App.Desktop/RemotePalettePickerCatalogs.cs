/*
 * Provides cloud-backed catalogs for the layout picker, the layout editor's switchboard, the
 * element palette, conductor data and the crew roster. Each catalog that makes requests follows
 * one pattern. It checks BackendClient sign-in, sends the request, deserializes with the shared
 * JsonOptions and maps to app models. Any non-success status or caught exception becomes an empty
 * list, null or a failed write. The editor's panel lookup reuses its document lookup and takes the
 * first panel. The conductor catalog sends no requests and returns fixed empty or null results.
 */
using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Remote layout catalog (cloud /api/layouts) — feeds the "open a layout"
/// picker across the surfaces.
/// </summary>
internal sealed class RemoteLayoutCatalog : ILayoutCatalog
{
    private readonly BackendClient _backend;

    public RemoteLayoutCatalog(BackendClient backend) => _backend = backend;

    public async Task<IReadOnlyList<LayoutListItem>> GetLayoutsAsync(CancellationToken cancellationToken = default)
    {
        // Signed-out looks the same to the picker as an account with no layouts.
        if (!_backend.IsSignedIn) return [];

        try
        {
            using var response = await _backend.GetAsync("/api/layouts", cancellationToken);
            if (!response.IsSuccessStatusCode) return [];

            var dtos = await response.Content.ReadFromJsonAsync<List<LayoutDto>>(BackendClient.JsonOptions, cancellationToken);
            // A null name falls back to "Layout" and a null list to empty, so {Id, Name: null,
            // Scale: "HO"} becomes (Id, "Layout", "HO").
            return dtos?.Select(l => new LayoutListItem(l.Id, l.Name ?? "Layout", l.Scale)).ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Holds only the three fields the picker reads from each layout.
    /// </summary>
    private sealed class LayoutDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Scale { get; set; }
    }
}

/// <summary>
/// Remote Layout Editor panel catalog — the signed-in user's switchboard panels
/// (panel index 0) over GET /api/rc/layouts/{id}/switchboard.
/// </summary>
internal sealed class RemoteLayoutEditorCatalog : ILayoutEditorCatalog
{
    private readonly BackendClient _backend;

    public RemoteLayoutEditorCatalog(BackendClient backend) => _backend = backend;

    public async Task<EditorSceneModel?> GetPanelAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Reusing GetDocumentAsync gives the panel lookup the same sign-in check and failure
        // handling.
        var document = await GetDocumentAsync(layoutId, cancellationToken);
        // The property pattern fails on a null document, a null Panels list or zero panels, so
        // each of these gives null; otherwise panel 0 is converted to a scene.
        return document is { Panels.Count: > 0 } ? document.Panels[0].ToScene() : null;
    }

    public async Task<EditorDocumentModel?> GetDocumentAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Null here means signed out or failed; callers cannot tell the two apart.
        if (!_backend.IsSignedIn) return null;

        try
        {
            using var response = await _backend.GetAsync($"/api/rc/layouts/{layoutId}/switchboard", cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            var document = await response.Content.ReadFromJsonAsync<SwitchboardEditorDto>(BackendClient.JsonOptions, cancellationToken);
            // The deserialized document may be null; it goes to the mapper together with the
            // requested layoutId.
            return SwitchboardEditorMapper.ToDocument(document, layoutId);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Remote element-palette catalog — the service element types persisted by the
/// cloud backend (GET /api/rc/element-types).
/// </summary>
internal sealed class RemoteElementPaletteCatalog : IElementPaletteCatalog
{
    private readonly BackendClient _backend;

    public RemoteElementPaletteCatalog(BackendClient backend) => _backend = backend;

    public async Task<IReadOnlyList<ElementTypeView>> GetElementTypesAsync(CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return [];

        try
        {
            using var response = await _backend.GetAsync("/api/rc/element-types", cancellationToken);
            if (!response.IsSuccessStatusCode) return [];

            var dtos = await response.Content.ReadFromJsonAsync<List<ElementTypeDto>>(BackendClient.JsonOptions, cancellationToken);
            // Band is cast straight to SwitchboardBand, so the backend's numeric band values must
            // match the enum. A blank display name falls back to Code, so Code "SIG" with
            // DisplayName "  " shows as "SIG". A null Code becomes an empty string.
            return dtos?.Select(d => new ElementTypeView(
                    d.Id, d.Code ?? string.Empty, (SwitchboardBand)d.Band,
                    string.IsNullOrWhiteSpace(d.DisplayName) ? d.Code ?? string.Empty : d.DisplayName,
                    d.IsTrackElement, d.DefaultZIndex, d.ConfigSchema))
                .ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Mirrors the JSON shape of one element type; Band arrives as a plain integer before the cast.
    /// </summary>
    private sealed class ElementTypeDto
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public int Band { get; set; }
        public string? DisplayName { get; set; }
        public string? ConfigSchema { get; set; }
        public bool IsTrackElement { get; set; }
        /// <summary>
        /// Kept as short so it passes straight into ElementTypeView without conversion.
        /// </summary>
        public short DefaultZIndex { get; set; }
    }
}

/// <summary>
/// Remote per-train conductor data — the cloud build has none yet; every
/// lookup degrades to empty or null here.
/// </summary>
internal sealed class RemoteConductorCatalog : IConductorCatalog
{
    // The cloud build exposes no trains/layouts; its train-keyed lookups return null.
    public Task<IReadOnlyList<OperatorLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OperatorLayout>>(Array.Empty<OperatorLayout>());

    /// <summary>
    /// Each lookup returns an already-completed task holding an empty array, so no request is made
    /// and awaiting does not suspend.
    /// </summary>
    public Task<IReadOnlyList<OperatorTrain>> ListTrainsAsync(Guid layoutId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OperatorTrain>>(Array.Empty<OperatorTrain>());

    public Task<IReadOnlyList<ConductorProcedureStep>> GetProcedureStackAsync(Guid trainId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ConductorProcedureStep>>(Array.Empty<ConductorProcedureStep>());

    public Task<IReadOnlyList<ConductorSwitchlistCard>> GetSwitchlistAsync(Guid trainId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ConductorSwitchlistCard>>(Array.Empty<ConductorSwitchlistCard>());

    /// <summary>
    /// Summary and car-detail lookups return null, so callers must handle an absent result for
    /// every id.
    /// </summary>
    public Task<ConductorTrainSummary?> GetTrainSummaryAsync(Guid trainId, CancellationToken cancellationToken = default) =>
        Task.FromResult<ConductorTrainSummary?>(null);

    public Task<ConductorCarDetail?> GetCarDetailAsync(Guid rollingStockId, CancellationToken cancellationToken = default) =>
        Task.FromResult<ConductorCarDetail?>(null);
}

/// <summary>
/// Remote crew catalog — the signed-in user's roster plus the event's assignment
/// board, over the /api/rc/crew endpoints. Failures degrade to an empty list /
/// a failed write.
/// </summary>
internal sealed class RemoteCrewCatalog : ICrewCatalog
{
    private readonly BackendClient _backend;

    public RemoteCrewCatalog(BackendClient backend) => _backend = backend;

    public async Task<IReadOnlyList<CrewMember>> ListMembersAsync(CancellationToken cancellationToken = default)
    {
        // Signed-out gives an empty roster, the same as a failed request.
        if (!_backend.IsSignedIn) return [];

        try
        {
            using var response = await _backend.GetAsync("/api/rc/crew/members", cancellationToken);
            if (!response.IsSuccessStatusCode) return [];

            var dtos = await response.Content.ReadFromJsonAsync<List<CrewMemberDto>>(BackendClient.JsonOptions, cancellationToken);
            // The possibly null list is handed to CrewMapper for conversion.
            return CrewMapper.ToMembers(dtos);
        }
        catch
        {
            // Cancellation is caught here too and yields an empty roster.
            return [];
        }
    }

    public async Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return [];

        try
        {
            // The assignment board is fetched separately from the roster, so the two lists can
            // come from different moments.
            using var response = await _backend.GetAsync("/api/rc/crew/assignments", cancellationToken);
            if (!response.IsSuccessStatusCode) return [];

            var dtos = await response.Content.ReadFromJsonAsync<List<CrewAssignmentDto>>(BackendClient.JsonOptions, cancellationToken);
            return CrewMapper.ToAssignments(dtos);
        }
        catch
        {
            return [];
        }
    }

    public async Task<CrewWriteResult> CreateMemberAsync(CrewMemberCreate member, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return CrewWriteResult.Fail("Not signed in.");

        try
        {
            // The anonymous object's property names come from the member's Name, Callsign and
            // QualifiedRoles properties.
            using var response = await _backend.PostAsync(
                "/api/rc/crew/members",
                new { member.Name, member.Callsign, member.QualifiedRoles },
                cancellationToken);
            return response.IsSuccessStatusCode
                ? CrewWriteResult.Ok()
                : CrewWriteResult.Fail($"Couldn't add the crew member ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            // As with the other writes, a cancellation or network error reaches the caller only as
            // the failure message.
            return CrewWriteResult.Fail(ex.Message);
        }
    }

    public async Task<CrewWriteResult> AssignAsync(CrewAssignRequest request, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return CrewWriteResult.Fail("Not signed in.");

        try
        {
            // Sends the crew member, train, DCC address and role together as one assignment.
            using var response = await _backend.PostAsync(
                "/api/rc/crew/assignments",
                new { request.CrewMemberId, request.TrainId, request.DccAddress, request.Role },
                cancellationToken);
            return response.IsSuccessStatusCode
                ? CrewWriteResult.Ok()
                : CrewWriteResult.Fail($"Couldn't assign the crew member ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            return CrewWriteResult.Fail(ex.Message);
        }
    }

    public async Task<CrewWriteResult> ReleaseAsync(Guid assignmentId, string? reason, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return CrewWriteResult.Fail("Not signed in.");

        try
        {
            // Release is a POST to the assignment's release sub-path, not a DELETE, and the reason
            // is passed as ReleaseReason even when null.
            using var response = await _backend.PostAsync(
                $"/api/rc/crew/assignments/{assignmentId}/release", new { ReleaseReason = reason }, cancellationToken);
            return response.IsSuccessStatusCode
                ? CrewWriteResult.Ok()
                : CrewWriteResult.Fail($"Couldn't release the crew member ({(int)response.StatusCode}).");
        }
        catch (Exception ex)
        {
            // The exception message becomes the user-facing failure text, as in the other crew
            // writes.
            return CrewWriteResult.Fail(ex.Message);
        }
    }
}
