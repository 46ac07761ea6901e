using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>"Can we run?" blockers (hardware alignment §16.4) — severity-sorted.</summary>
public interface IOpsReadinessCatalog
{
    /// <summary>
    /// One report per layout. Its blockers are severity-sorted.
    /// </summary>
    Task<OpsReadinessReport> GetAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
