namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Gate that keeps source corpora inside their licence.
/// </summary>
public interface ILicenseEnforcementGuard
{
    /// <summary>True when the source's content may be persisted.</summary>
    bool IsPersistable(EconomyDataSourceDescriptor descriptor);

    /// <summary>Ensures the source's content may be persisted.</summary>
    void EnsurePersistable(EconomyDataSourceDescriptor descriptor);
}
