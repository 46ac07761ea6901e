using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// The registry-decoupled <see cref="ILicenseEnforcementGuard"/> entry point: any
/// EconomyDataSource loader calls <see cref="EnsurePersistable"/> with its descriptor
/// BEFORE the writer and the persist, and the guard defers the license decision to the
/// shared governance core (<see cref="LicenseCatalog"/>).
/// </summary>
/// <remarks>
/// Thin by design: the guard owns no license rules — it consumes the catalog. A blocked
/// descriptor raises <see cref="LicenseExclusionException"/> with the matched-token reason
/// and writes a <c>LogError</c> line; an allow-listed descriptor that declares
/// IsPersistable = false is blocked the same way. Threading: stateless apart from the
/// injected logger; singleton-safe.
/// </remarks>
public sealed class LicenseEnforcementGuard : ILicenseEnforcementGuard
{
    private readonly ILogger<LicenseEnforcementGuard> _logger;

    /// <summary>Initialises a new instance of the LicenseEnforcementGuard class.</summary>
    /// <param name="logger">Emits the per-source audit line (allowed at Debug, blocked at Error).</param>
    public LicenseEnforcementGuard(ILogger<LicenseEnforcementGuard> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsPersistable(EconomyDataSourceDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // This checks only the catalog. It ignores descriptor.IsPersistable, so it can return true
        // for a source that EnsurePersistable would still block.
        return LicenseCatalog.IsPersistable(descriptor.License);
    }

    /// <inheritdoc />
    public void EnsurePersistable(EconomyDataSourceDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        // The catalog verdict is checked before the descriptor's own flag, so a denied license is
        // always reported with its catalog reason, whatever the descriptor declares.
        string? exclusionReason = LicenseCatalog.ExclusionReason(descriptor.License);
        if (exclusionReason is not null)
        {
            _logger.LogError(
                "License-enforcement guard BLOCKED data source '{SourceKey}' (license '{License}'): {Reason}",
                descriptor.SourceKey,
                descriptor.License,
                exclusionReason);
            // The log line is written before the throw, so every blocked source leaves an Error
            // entry even when a caller swallows the exception.
            throw new LicenseExclusionException(descriptor.SourceKey, descriptor.License, exclusionReason);
        }

        // Allow-listed, but the descriptor itself declares the source not persistable:
        // the declaration wins and the source is blocked.
        if (!descriptor.IsPersistable)
        {
            // This reason text starts with "is" because the exception message places it straight
            // after "license '...'", so it reads as a sentence.
            const string declaredReason =
                "is persistable per the license catalog, but the loader's descriptor declares IsPersistable = false";
            _logger.LogError(
                "License-enforcement guard BLOCKED data source '{SourceKey}' (license '{License}'): {Reason}",
                descriptor.SourceKey,
                descriptor.License,
                declaredReason);
            throw new LicenseExclusionException(descriptor.SourceKey, descriptor.License, declaredReason);
        }

        // Only Debug is logged on success, so allowed sources stay quiet at normal log levels
        // while blocked ones always appear at Error.
        _logger.LogDebug(
            "License-enforcement guard ALLOWED data source '{SourceKey}' (license '{License}').",
            descriptor.SourceKey,
            descriptor.License);
    }
}

/// <summary>
/// Thrown by <see cref="LicenseEnforcementGuard"/> when a data source's license is not
/// persistable — share-alike (ODbL, CC-BY-SA), non-commercial (CC-BY-NC), proprietary
/// (GADM, Comtrade full-scale), or any unrecognized license. Carries the source key, the
/// offending license, and the guard's reason.
/// </summary>
/// <remarks>The message names the source, the license, the reason, and the fix path.</remarks>
public sealed class LicenseExclusionException : InvalidOperationException
{
    /// <summary>The data-source key of the blocked import.</summary>
    public string SourceKey { get; }

    /// <summary>The license string carried by the blocked descriptor.</summary>
    public string License { get; }

    /// <summary>
    /// Initialises a new instance of the LicenseExclusionException class.
    /// </summary>
    /// <param name="sourceKey">The blocked data-source key.</param>
    /// <param name="license">The offending license string.</param>
    /// <param name="reason">Why the license is not persistable (names the matched exclusion token).</param>
    public LicenseExclusionException(string sourceKey, string license, string reason)
        : base(
            $"Refusing to persist data source '{sourceKey}': license '{license}' {reason}. "
            + "Share-alike / non-commercial / proprietary sources are reference-only and must never be " +
            "stored (data-source map §3). Use a clean-license alternative or downgrade this source to " +
            "in-editor reference / QA-only.")
    {
        SourceKey = sourceKey;
        License = license;
    }
}
