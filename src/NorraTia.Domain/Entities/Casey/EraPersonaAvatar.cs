using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Casey;

/// <summary>
/// A generated portrait of Casey for one era. Global rows have no organization; a tenant's own
/// row wins over the global one. Regenerating marks the earlier row superseded, so one row per
/// era and tenant is current.
/// </summary>
public class EraPersonaAvatar : BaseEntity
{
    public Guid? OrganizationId { get; private set; }
    public string EraCode { get; private set; } = string.Empty;
    public string BlobUri { get; private set; } = string.Empty;
    public string? GenerationModel { get; private set; }

    /// <summary>The prompt template as it stood when the image was generated.</summary>
    public string Prompt { get; private set; } = string.Empty;
    public string Version { get; private set; } = string.Empty;
    public bool IsCurrent { get; private set; }
    public DateTime GeneratedAt { get; private set; }

    private EraPersonaAvatar() { } // EF Core

    public static EraPersonaAvatar Create(
        string eraCode,
        string blobUri,
        DateTime generatedAt,
        string prompt,
        string version,
        Guid? organizationId,
        string? generationModel,
        bool isCurrent)
    {
        if (string.IsNullOrWhiteSpace(eraCode))
            throw new ArgumentException("Era code is required", nameof(eraCode));
        if (string.IsNullOrWhiteSpace(blobUri))
            throw new ArgumentException("Blob URI is required", nameof(blobUri));

        return new EraPersonaAvatar
        {
            EraCode = eraCode,
            BlobUri = blobUri,
            GeneratedAt = generatedAt,
            Prompt = prompt,
            Version = version,
            OrganizationId = organizationId,
            GenerationModel = generationModel,
            IsCurrent = isCurrent,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void MarkSuperseded()
    {
        IsCurrent = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
