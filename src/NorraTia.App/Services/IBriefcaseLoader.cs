using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Opens and validates briefcases for the current user and server context.</summary>
public interface IBriefcaseLoader
{
    /// <summary>
    /// A null expectedOrganizationId passes no organization to check against. A value names the
    /// organization the briefcase is expected to belong to.
    /// </summary>
    Task<BriefcaseLoadResult> LoadAsync(string filePath, Guid? expectedOrganizationId = null, CancellationToken cancellationToken = default);
}

/// <summary>Remote layout sync (list / pull / push).</summary>
public interface IBriefcaseSyncService
{
    /// <summary>
    /// Check this before listing, pulling or pushing.
    /// </summary>
    bool CanSync { get; }

    Task<IReadOnlyList<BriefcaseLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Pull and push address a layout by the id returned from ListLayoutsAsync.
    /// </summary>
    Task<BriefcasePullResult> PullAsync(Guid layoutId, CancellationToken cancellationToken = default);

    Task<BriefcasePushResult> PushAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
