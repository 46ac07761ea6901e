using System;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Contract for a package content section provider.
/// Contributors are resolved by DI and executed in <see cref="Order"/> during bundle assembly.
/// </summary>
public interface IRspkgContentContributor
{
    /// <summary>Section name written into the archive manifest (e.g. "layout", "rules").</summary>
    string Section { get; }

    /// <summary>Execution order within the RSPKG bundle (lower = earlier).</summary>
    int Order { get; }

    /// <summary>
    /// Writes this package's content → the archive entries for this section.
    /// </summary>
    Task ContributeAsync(
        ZipArchive archive,
        Guid layoutId,
        Guid organizationId,
        CancellationToken ct);
}
