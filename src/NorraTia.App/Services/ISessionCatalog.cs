using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Session catalog for Start/Resume menus.
/// "Active" in the workstation Start menu means any lifecycle state except
/// <c>closed</c>, so the menu renders a closed session visibly
/// disabled instead of filtering it out.
/// </summary>
public interface ISessionCatalog
{
    /// <summary>Non-closed sessions for the organization (optionally scoped to a layout upstream).</summary>
    Task<IReadOnlyList<SessionListItem>> GetActiveSessionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Idempotent resume-or-create for a layout (duplicate-open guard). Offline
    /// (embedded fallback) sessions are workstation-LOCAL — never a network
    /// call — marked one-per-era, and carry
    /// <see cref="SessionStartOptions.Era"/> / <see cref="SessionStartOptions.SessionName"/>
    /// as the offline create contract: Era is required for a new set, blank
    /// SessionName generates the v2 draw-pile name.
    /// </summary>
    Task<StartSessionResult> StartSessionAsync(
        Guid layoutId,
        string layoutName,
        SessionStartOptions? options = null,
        CancellationToken cancellationToken = default);
}
