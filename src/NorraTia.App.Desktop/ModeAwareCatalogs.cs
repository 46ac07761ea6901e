/*
 * Adapts app-level catalog and writer interfaces for the desktop host in two ways. The scoped
 * adapters open a new dependency-injection scope on every call, resolve a concrete desktop
 * implementation from it, await the result, and then dispose the scope. The mode-aware adapters
 * each hold an online and an offline implementation of the same interface. On every call they read
 * IBriefcaseContext.IsMounted and forward to the offline implementation when it is true, and to
 * the online one otherwise. No adapter caches a scope, a resolved service or the mount state
 * between calls, so callers need no call order.
 */
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Layout-editor writes. Each call creates a short-lived scope and forwards to
/// <see cref="DesktopLayoutEditorWriter"/>, so each write resolves its dependencies
/// from the current configuration rather than the one live when the process started.
/// </summary>
internal sealed class ScopedDesktopLayoutEditorWriter : ILayoutEditorWriter
{
    /// <summary>
    /// The factory is the only state this class keeps. Two concurrent calls each create their own
    /// scope; whether they also share a writer instance depends on how DesktopLayoutEditorWriter is
    /// registered.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopLayoutEditorWriter(IServiceScopeFactory scopes) => _scopes = scopes;

    /// <summary>
    /// Every interface member funnels through here, so scope handling lives in one place. If op
    /// throws, the using still disposes the scope and the exception reaches the caller. If
    /// DesktopLayoutEditorWriter is not registered, GetRequiredService throws
    /// InvalidOperationException before op runs.
    /// </summary>
    private async Task<T> InScopeAsync<T>(Func<ILayoutEditorWriter, Task<T>> op)
    {
        using var scope = _scopes.CreateScope();
        var harnessWriter = scope.ServiceProvider.GetRequiredService<DesktopLayoutEditorWriter>();
        // Awaiting inside the using block keeps the scope alive until the writer's task finishes.
        // Returning op's task without awaiting would dispose the scope as soon as the task was
        // handed back, while the writer might still be using dependencies resolved from it.
        return await op(harnessWriter);
    }

    /// <summary>
    /// Each lambda captures the request and the token and passes them through unchanged. The Guid
    /// or bool the writer returns comes back as is, with no checks added here.
    /// </summary>
    public Task<Guid> CreateCellAsync(CreateCellRequest request, CancellationToken cancellationToken = default)
        => InScopeAsync(w => w.CreateCellAsync(request, cancellationToken));

    public Task<bool> UpdateCellAsync(UpdateCellRequest request, CancellationToken cancellationToken = default)
        => InScopeAsync(w => w.UpdateCellAsync(request, cancellationToken));

    public Task<bool> MoveCellAsync(MoveCellRequest request, CancellationToken cancellationToken = default)
        => InScopeAsync(w => w.MoveCellAsync(request, cancellationToken));

    public Task<bool> DeleteCellAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default)
        => InScopeAsync(w => w.DeleteCellAsync(panelId, cellId, cancellationToken));

    public Task<Guid> CreatePanelAsync(CreatePanelRequest request, CancellationToken cancellationToken = default)
        => InScopeAsync(w => w.CreatePanelAsync(request, cancellationToken));

    public Task<bool> UpdatePanelDimensionsAsync(Guid panelId, int gridWidth, int gridHeight, CancellationToken cancellationToken = default)
        => InScopeAsync(w => w.UpdatePanelDimensionsAsync(panelId, gridWidth, gridHeight, cancellationToken));

    /// <summary>
    /// This call gets its own scope, separate from any earlier create, move or delete. A write
    /// followed by DeriveGraphAsync therefore shares no scoped services between the two calls.
    /// </summary>
    public Task<GraphDeriveResult> DeriveGraphAsync(Guid layoutId, CancellationToken cancellationToken = default)
        => InScopeAsync(w => w.DeriveGraphAsync(layoutId, cancellationToken));
}

/// <summary>
/// Session discovery/start. While a briefcase is mounted this routes through the
/// offline catalog; unmounted, through the online one. Each call resolves the current
/// briefcase state.
/// </summary>
internal sealed class ModeAwareSessionCatalog : ISessionCatalog
{
    /// <summary>
    /// The context is read on every call and never stored as a snapshot. The two catalogs are used
    /// exactly as injected; this class never disposes or replaces them.
    /// </summary>
    private readonly IBriefcaseContext _briefcase;
    private readonly ISessionCatalog _online;
    private readonly ISessionCatalog _offline;

    public ModeAwareSessionCatalog(IBriefcaseContext briefcase, ISessionCatalog online, ISessionCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// Evaluated on each access, so mount state is checked once per call, when the method is
    /// invoked. For example, with IsMounted true the call goes to _offline. A call already running
    /// stays on the catalog it started with, even if the briefcase is unmounted before it
    /// completes.
    /// </summary>
    private ISessionCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<IReadOnlyList<SessionListItem>> GetActiveSessionsAsync(CancellationToken cancellationToken = default)
        => Active.GetActiveSessionsAsync(cancellationToken);

    /// <summary>
    /// Options, including null, and layoutName are forwarded without inspection. A session started
    /// while unmounted and then listed after mounting is looked up in the offline catalog.
    /// </summary>
    public Task<StartSessionResult> StartSessionAsync(
        Guid layoutId, string layoutName, SessionStartOptions? options = null,
        CancellationToken cancellationToken = default)
        => Active.StartSessionAsync(layoutId, layoutName, options, cancellationToken);
}

/// <summary>
/// Session discovery and start for the desktop. Resolves <see cref="DesktopSessionCatalog"/>
/// in a fresh scope for each call.
/// </summary>
internal sealed class ScopedDesktopSessionCatalog : ISessionCatalog
{
    /// <summary>
    /// No scope is kept between calls. Listing and starting each resolve a separate
    /// DesktopSessionCatalog from a separate scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopSessionCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<IReadOnlyList<SessionListItem>> GetActiveSessionsAsync(
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopSessionCatalog>();
        // The await keeps the scope open until the catalog finishes. The scope is disposed on
        // success, failure or cancellation alike.
        return await catalog.GetActiveSessionsAsync(cancellationToken);
    }

    public async Task<StartSessionResult> StartSessionAsync(
        Guid layoutId, string layoutName, SessionStartOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopSessionCatalog>();
        // Because this runs in its own scope, nothing resolved during an earlier
        // GetActiveSessionsAsync call is reused here.
        return await catalog.StartSessionAsync(layoutId, layoutName, options, cancellationToken);
    }
}

/// <summary>
/// Routes <see cref="IOpsSessionCatalog"/> like its peers: while a briefcase is
/// mounted it delegates to the offline catalog, otherwise to the online one.
/// </summary>
internal sealed class ModeAwareOpsSessionCatalog : IOpsSessionCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly IOpsSessionCatalog _online;
    private readonly IOpsSessionCatalog _offline;

    public ModeAwareOpsSessionCatalog(IBriefcaseContext briefcase, IOpsSessionCatalog online, IOpsSessionCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// This property picks the target on each call, so successive calls can reach different
    /// catalogs if the mount state changes between them.
    /// </summary>
    private IOpsSessionCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<IReadOnlyList<OpsSessionSummary>> ListActiveAsync(CancellationToken cancellationToken = default)
        => Active.ListActiveAsync(cancellationToken);

    public Task<IReadOnlyList<OpsParticipant>> GetParticipantsAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Active.GetParticipantsAsync(sessionId, cancellationToken);

    public Task<OpsSessionCreateResult> CreateAsync(Guid layoutId, string sessionName, RailroadEra? era, CancellationToken cancellationToken = default)
        => Active.CreateAsync(layoutId, sessionName, era, cancellationToken);

    /// <summary>
    /// The sessionId is forwarded to whichever catalog is active at this moment. Nothing here
    /// checks that the ID came from that same catalog's CreateAsync or ListActiveAsync.
    /// </summary>
    public Task<OpsSessionJoinResult> JoinAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default)
        => Active.JoinAsync(sessionId, authority, cancellationToken);
}

/// <summary>
/// Interface preferences, routed by briefcase mount state like its peers.
/// </summary>
internal sealed class ModeAwareUserPreferencesCatalog : IUserPreferencesCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly IUserPreferencesCatalog _online;
    private readonly IUserPreferencesCatalog _offline;

    public ModeAwareUserPreferencesCatalog(IBriefcaseContext briefcase, IUserPreferencesCatalog online, IUserPreferencesCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// Get and Save choose their target independently. Preferences saved while unmounted go to
    /// _online, and a later read while mounted comes from _offline.
    /// </summary>
    private IUserPreferencesCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<InterfacePreferences> GetInterfaceAsync(CancellationToken cancellationToken = default)
        => Active.GetInterfaceAsync(cancellationToken);

    public Task<bool> SaveInterfaceAsync(InterfacePreferences preferences, CancellationToken cancellationToken = default)
        => Active.SaveInterfaceAsync(preferences, cancellationToken);
}

/// <summary>
/// Resolves DesktopUserPreferencesCatalog in a new scope for each call, awaits it, and disposes the
/// scope afterwards, the same way ScopedDesktopSessionCatalog does.
/// </summary>
internal sealed class ScopedDesktopUserPreferencesCatalog : IUserPreferencesCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopUserPreferencesCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<InterfacePreferences> GetInterfaceAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopUserPreferencesCatalog>();
        // GetRequiredService throws InvalidOperationException if DesktopUserPreferencesCatalog is
        // not registered. In that case no preferences are read and the scope is still disposed.
        return await catalog.GetInterfaceAsync(cancellationToken);
    }

    public async Task<bool> SaveInterfaceAsync(InterfacePreferences preferences, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopUserPreferencesCatalog>();
        // The save runs in its own scope and does not depend on a prior GetInterfaceAsync call.
        // The bool result is passed back unchanged.
        return await catalog.SaveInterfaceAsync(preferences, cancellationToken);
    }
}

/// <summary>
/// Crew members and assignments: the offline catalog while a briefcase is mounted,
/// the online one otherwise.
/// </summary>
internal sealed class ModeAwareCrewCatalog : ICrewCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly ICrewCatalog _online;
    private readonly ICrewCatalog _offline;

    public ModeAwareCrewCatalog(IBriefcaseContext briefcase, ICrewCatalog online, ICrewCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// This property is re-evaluated per call, like the other routers. An assignment created while
    /// mounted goes to _offline, and a ReleaseAsync made after unmounting is sent to _online with
    /// that assignmentId.
    /// </summary>
    private ICrewCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<IReadOnlyList<CrewMember>> ListMembersAsync(CancellationToken cancellationToken = default)
        => Active.ListMembersAsync(cancellationToken);

    public Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(CancellationToken cancellationToken = default)
        => Active.ListAssignmentsAsync(cancellationToken);

    public Task<CrewWriteResult> CreateMemberAsync(CrewMemberCreate member, CancellationToken cancellationToken = default)
        => Active.CreateMemberAsync(member, cancellationToken);

    public Task<CrewWriteResult> AssignAsync(CrewAssignRequest request, CancellationToken cancellationToken = default)
        => Active.AssignAsync(request, cancellationToken);

    /// <summary>
    /// A null reason is passed through as is; whether it is allowed is up to the active catalog.
    /// </summary>
    public Task<CrewWriteResult> ReleaseAsync(Guid assignmentId, string? reason, CancellationToken cancellationToken = default)
        => Active.ReleaseAsync(assignmentId, reason, cancellationToken);
}

/// <summary>
/// Per-call scoped adapter over DesktopCrewCatalog. Each of its five members creates, uses and
/// disposes its own scope, so member creation and assignment never share scoped services across
/// calls.
/// </summary>
internal sealed class ScopedDesktopCrewCatalog : ICrewCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopCrewCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<IReadOnlyList<CrewMember>> ListMembersAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopCrewCatalog>();
        return await catalog.ListMembersAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopCrewCatalog>();
        return await catalog.ListAssignmentsAsync(cancellationToken);
    }

    public async Task<CrewWriteResult> CreateMemberAsync(CrewMemberCreate member, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopCrewCatalog>();
        return await catalog.CreateMemberAsync(member, cancellationToken);
    }

    public async Task<CrewWriteResult> AssignAsync(CrewAssignRequest request, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopCrewCatalog>();
        // The await keeps the scope open until the assignment write completes. The CrewWriteResult
        // is returned as the desktop catalog produced it.
        return await catalog.AssignAsync(request, cancellationToken);
    }

    public async Task<CrewWriteResult> ReleaseAsync(Guid assignmentId, string? reason, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopCrewCatalog>();
        return await catalog.ReleaseAsync(assignmentId, reason, cancellationToken);
    }
}

/// <summary>
/// Rolling stock/consist roster, routed by briefcase mount state like the crew/session peers.
/// </summary>
internal sealed class ModeAwareRosterCatalog : IRosterCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly IRosterCatalog _online;
    private readonly IRosterCatalog _offline;

    public ModeAwareRosterCatalog(IBriefcaseContext briefcase, IRosterCatalog online, IRosterCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// This property is re-read for every call, so ListRollingStockAsync and ListConsistsAsync may
    /// be answered by different catalogs if the mount state changes between them.
    /// </summary>
    private IRosterCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default)
        => Active.ListRollingStockAsync(cancellationToken);

    public Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default)
        => Active.ListConsistsAsync(cancellationToken);
}

/// <summary>
/// Scoped adapter over DesktopRosterCatalog. Each read gets a fresh scope that is disposed once the
/// awaited list is returned.
/// </summary>
internal sealed class ScopedDesktopRosterCatalog : IRosterCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopRosterCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopRosterCatalog>();
        return await catalog.ListRollingStockAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopRosterCatalog>();
        return await catalog.ListConsistsAsync(cancellationToken);
    }
}

/// <summary>
/// Track-side hardware pairings, routed like the crew/roster peers. Reads and writes
/// follow the current mode: the online catalog unmounted, the offline one while a
/// briefcase is mounted.
/// </summary>
internal sealed class ModeAwareHardwareConnectionCatalog : IHardwareConnectionCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly IHardwareConnectionCatalog _online;
    private readonly IHardwareConnectionCatalog _offline;

    public ModeAwareHardwareConnectionCatalog(IBriefcaseContext briefcase, IHardwareConnectionCatalog online, IHardwareConnectionCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// The target is chosen per call. An UpdateAsync or DeleteAsync receives whatever connectionId
    /// the caller supplies, even one that came from the other catalog's ListAsync.
    /// </summary>
    private IHardwareConnectionCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<IReadOnlyList<HardwareConnection>> ListAsync(Guid layoutId, CancellationToken cancellationToken = default)
        => Active.ListAsync(layoutId, cancellationToken);

    public Task<HardwareWriteResult> CreateAsync(Guid layoutId, HardwareConnectionEdit edit, CancellationToken cancellationToken = default)
        => Active.CreateAsync(layoutId, edit, cancellationToken);

    public Task<HardwareWriteResult> UpdateAsync(Guid connectionId, HardwareConnectionEdit edit, CancellationToken cancellationToken = default)
        => Active.UpdateAsync(connectionId, edit, cancellationToken);

    public Task<HardwareWriteResult> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default)
        => Active.DeleteAsync(connectionId, cancellationToken);
}

/// <summary>
/// Scoped adapter over DesktopHardwareConnectionCatalog. Reads and each of the three writes run in
/// separate scopes, so a list followed by an update shares no scoped state.
/// </summary>
internal sealed class ScopedDesktopHardwareConnectionCatalog : IHardwareConnectionCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopHardwareConnectionCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<IReadOnlyList<HardwareConnection>> ListAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopHardwareConnectionCatalog>();
        return await catalog.ListAsync(layoutId, cancellationToken);
    }

    public async Task<HardwareWriteResult> CreateAsync(Guid layoutId, HardwareConnectionEdit edit, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopHardwareConnectionCatalog>();
        return await catalog.CreateAsync(layoutId, edit, cancellationToken);
    }

    public async Task<HardwareWriteResult> UpdateAsync(Guid connectionId, HardwareConnectionEdit edit, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopHardwareConnectionCatalog>();
        // The await holds the scope open for the whole update. Disposal happens whether the write
        // succeeds, throws or is cancelled.
        return await catalog.UpdateAsync(connectionId, edit, cancellationToken);
    }

    public async Task<HardwareWriteResult> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopHardwareConnectionCatalog>();
        return await catalog.DeleteAsync(connectionId, cancellationToken);
    }
}

/// <summary>
/// Composite pre-run readiness, routed by briefcase mount state like the other ops-tier peers.
/// </summary>
internal sealed class ModeAwareOpsReadinessCatalog : IOpsReadinessCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly IOpsReadinessCatalog _online;
    private readonly IOpsReadinessCatalog _offline;

    public ModeAwareOpsReadinessCatalog(IBriefcaseContext briefcase, IOpsReadinessCatalog online, IOpsReadinessCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// The mount state is read inline here rather than through an Active property, but the choice
    /// is the same: _offline when mounted, _online otherwise, decided once per call.
    /// </summary>
    public Task<OpsReadinessReport> GetAsync(Guid layoutId, CancellationToken cancellationToken = default)
        => (_briefcase.IsMounted ? _offline : _online).GetAsync(layoutId, cancellationToken);
}

/// <summary>
/// Scoped adapter over DesktopOpsReadinessCatalog. Every readiness request builds its report inside
/// a new scope that is disposed after the await.
/// </summary>
internal sealed class ScopedDesktopOpsReadinessCatalog : IOpsReadinessCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopOpsReadinessCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<OpsReadinessReport> GetAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopOpsReadinessCatalog>();
        return await catalog.GetAsync(layoutId, cancellationToken);
    }
}

/// <summary>
/// Scoped adapter over DesktopOpsSessionCatalog, following the same per-call scope pattern as the
/// other scoped adapters in this file.
/// </summary>
internal sealed class ScopedDesktopOpsSessionCatalog : IOpsSessionCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopOpsSessionCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<IReadOnlyList<OpsSessionSummary>> ListActiveAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopOpsSessionCatalog>();
        return await catalog.ListActiveAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<OpsParticipant>> GetParticipantsAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopOpsSessionCatalog>();
        return await catalog.GetParticipantsAsync(sessionId, cancellationToken);
    }

    public async Task<OpsSessionCreateResult> CreateAsync(Guid layoutId, string sessionName, RailroadEra? era, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopOpsSessionCatalog>();
        // A nullable era is forwarded as given. Create and a later JoinAsync each resolve their
        // own DesktopOpsSessionCatalog, so any link between them must come from the returned
        // session data, not from shared scoped state.
        return await catalog.CreateAsync(layoutId, sessionName, era, cancellationToken);
    }

    public async Task<OpsSessionJoinResult> JoinAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<DesktopOpsSessionCatalog>();
        // The authority level is passed through without any check here. The scope is released only
        // after the join's task completes.
        return await catalog.JoinAsync(sessionId, authority, cancellationToken);
    }
}
