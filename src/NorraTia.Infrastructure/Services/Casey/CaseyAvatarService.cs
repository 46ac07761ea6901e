using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Casey;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Casey;
using NorraTia.Domain.Entities.Casey;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.AzureAi;

namespace NorraTia.Infrastructure.Services.Casey;

/// <summary>
/// Infrastructure-layer implementation of <see cref="ICaseyAvatarService"/>. Composes the
/// FLUX image-generation client, blob storage, and EF Core to materialize the era-mapped
/// portraits, persist the current generation, and supersede prior rows.
/// </summary>
/// <remarks>
/// <para>
/// Two-step commit (blob → DB): the FLUX result is uploaded to blob storage first; only
/// after a successful upload is the database transaction opened. A failure in the database
/// step can leave an orphan blob behind.
/// </para>
/// <para>
/// Idempotency: the current row per era is identified by <c>IsCurrent = true</c>. On every
/// successful regeneration that flag is flipped to false on the prior current row inside
/// the same transaction, then a new current row is inserted, guaranteeing exactly one
/// current row per era in steady state.
/// </para>
/// </remarks>
public class CaseyAvatarService : ICaseyAvatarService
{
    /// <summary>
    /// Versioned blob naming format — `{era-code}/{version}.{ext}` with version timestamped
    /// in UTC `yyyyMMdd-HHmmss` so each generation has a unique, chronologically sortable
    /// blob address.
    /// </summary>
    public const string BlobPathFormat = "{0}/{1}.{2}";

    /// <summary>
    /// `{era-code}/latest.{ext}` blob path. The underlying bytes are overwritten on each
    /// regeneration so the stable URL reflects the newest portrait.
    /// </summary>
    public const string LatestBlobPathFormat = "{0}/latest.{1}";

    private readonly IFluxImageGenerationClient _fluxClient;
    private readonly IStorageService _storageService;
    private readonly IApplicationDbContext _dbContext;
    private readonly string _containerName;
    private readonly ILogger<CaseyAvatarService> _logger;
    private readonly TimeProvider _timeProvider;

    public CaseyAvatarService(
        IFluxImageGenerationClient fluxClient,
        IStorageService storageService,
        IApplicationDbContext dbContext,
        IOptions<FluxImageGenerationOptions> options,
        ILogger<CaseyAvatarService> logger,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(fluxClient);
        ArgumentNullException.ThrowIfNull(storageService);
        ArgumentNullException.ThrowIfNull(dbContext);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _fluxClient = fluxClient;
        _storageService = storageService;
        _dbContext = dbContext;
        // A blank or whitespace container name falls back to the default container.
        _containerName = string.IsNullOrWhiteSpace(options.Value.AvatarContainerName)
            ? "casey-avatars"
            : options.Value.AvatarContainerName;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public string PreviewPromptForEra(string eraCode)
    {
        return CaseyAvatarPromptCatalog.GetByEra(eraCode).FluxPromptTemplate;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<EraPersonaAvatarDto>> GetCurrentAvatarsAsync(
        Guid? organizationId,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Pull the current platform rows plus, when a tenant is given, that tenant's current
        // rows, and project to DTOs in-memory.
        var current = await _dbContext.CaseyAvatarRegistry
            .AsNoTracking()
            .Where(a => a.IsCurrent
                        && (a.OrganizationId == null
                            || (organizationId.HasValue && a.OrganizationId == organizationId.Value)))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Era codes match case-insensitively here, so "x" and "X" rows collapse to one entry.
        var byEraCode = new Dictionary<string, EraPersonaAvatar>(StringComparer.OrdinalIgnoreCase);
        foreach (var avatar in current)
        {
            // Prefer the tenant-level row over the platform-level row when both are
            // present for the same era.
            if (!byEraCode.TryGetValue(avatar.EraCode, out var existing))
            {
                byEraCode[avatar.EraCode] = avatar;
                continue;
            }

            // Once a tenant row holds the slot it is kept; a platform row only gives way to a
            // tenant row, never to another platform row.
            if (existing.OrganizationId is not null) continue;
            if (avatar.OrganizationId is not null) byEraCode[avatar.EraCode] = avatar;
        }

        // The output follows catalog order and has exactly one entry per catalog era, whatever
        // rows exist.
        var result = new List<EraPersonaAvatarDto>(7);
        foreach (var definition in CaseyAvatarPromptCatalog.All)
        {
            if (byEraCode.TryGetValue(definition.EraCode, out var entity))
            {
                result.Add(ToDto(entity, definition));
            }
            else
            {
                // Not yet generated — surface a DTO with empty BlobUri / Prompt so the UI
                // can show an empty avatar tile and offer a "Generate" affordance.
                result.Add(new EraPersonaAvatarDto
                {
                    OrganizationId = organizationId,
                    EraCode = definition.EraCode,
                    EraDisplayName = definition.EraDisplayName,
                    PersonaName = definition.PersonaName,
                    MediumDescription = definition.MediumDescription,
                    AvatarStyleClassifier = definition.AvatarStyleClassifier,
                    BlobUri = string.Empty,
                    GenerationModel = string.Empty,
                    Prompt = definition.FluxPromptTemplate,
                    Version = string.Empty,
                    GeneratedAt = default,
                    IsCurrent = false,
                });
            }
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<EraPersonaAvatarDto> RegenerateForEraAsync(
        string eraCode,
        Guid? organizationId,
        CancellationToken ct = default)
    {
        // Rejected before any image is generated, so a blank code costs no model call.
        ArgumentException.ThrowIfNullOrWhiteSpace(eraCode);
        ct.ThrowIfCancellationRequested();

        var definition = CaseyAvatarPromptCatalog.GetByEra(eraCode);
        return await RegenerateOneAsync(definition, organizationId, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<EraPersonaAvatarDto>> RegenerateAllAsync(
        Guid? organizationId,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var results = new List<EraPersonaAvatarDto>(CaseyAvatarPromptCatalog.All.Count);
        foreach (var definition in CaseyAvatarPromptCatalog.All)
        {
            // Checked per era so a cancel stops between eras; eras already done stay committed and
            // are not rolled back.
            ct.ThrowIfCancellationRequested();
            var dto = await RegenerateOneAsync(definition, organizationId, ct).ConfigureAwait(false);
            results.Add(dto);
        }

        return results;
    }

    private async Task<EraPersonaAvatarDto> RegenerateOneAsync(
        EraPersonaPortraitDefinition definition,
        Guid? organizationId,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Regenerating Casey avatar: era={EraCode} persona={Persona} org={OrgId}",
            definition.EraCode,
            definition.PersonaName,
            organizationId);

        var generation = await _fluxClient.GenerateAsync(
            new FluxImageGenerationRequest
            {
                Prompt = definition.FluxPromptTemplate,
                NegativePrompt = string.IsNullOrWhiteSpace(definition.NegativePrompt)
                    ? null
                    : definition.NegativePrompt,
                Size = "1024x1024",
                Quality = "hd",
                Format = "png",
            },
            ct).ConfigureAwait(false);

        // Version has one-second resolution: two regenerations of the same era and tenant in the
        // same second yield the same versioned path, e.g. 20240101-120000.
        var version = _timeProvider.GetUtcNow().UtcDateTime.ToString("yyyyMMdd-HHmmss");
        // "N" formats the Guid as 32 hex digits without hyphens, so tenant blobs live under
        // org/{32 hex}/ and platform ones under platform/.
        var orgSegment = organizationId.HasValue
            ? $"org/{organizationId.Value:N}"
            : "platform";

        // The extension comes from the returned content type, not the requested format; anything
        // other than JPEG maps to png.
        var extension = ResolveExtension(generation.ContentType);
        var versionedBlobPath = orgSegment + "/"
                                + string.Format(BlobPathFormat, definition.EraCode, version, extension);
        var latestBlobPath = orgSegment + "/"
                                + string.Format(LatestBlobPathFormat, definition.EraCode, extension);

        // Step 1: upload the authoritative (versioned) blob first. If this fails the
        // transaction has not been opened yet — nothing to roll back. The response URL
        // returned here is the audit address recorded on the EraPersonaAvatar row.
        var blobUri = await UploadAvatarBlobsAsync(
                versionedBlobPath,
                latestBlobPath,
                generation,
                ct)
            .ConfigureAwait(false);

        // Step 2: open the DB transaction and mutate state. Supersede prior current rows
        // for the same era + tenant, then insert the new current row.
        EraPersonaAvatar? inserted = null;
        // The scope handle must be disposed even if the transaction throws, hence the try/finally
        // below.
        IDisposable? tenantScope = null;
        if (_dbContext is TenantDbContext tenantDbContext)
        {
            // A platform-level call (organizationId == null) runs inside a system content
            // scope on the tenant context.
            if (!organizationId.HasValue)
            {
                // Only platform-level calls open the system scope; tenant calls run under the
                // context's normal tenant filtering.
                tenantScope = tenantDbContext.BeginSystemContentScope();
            }

            try
            {
                await _dbContext.ExecuteInTransactionAsync(
                    async innerCt =>
                    {
                        inserted = await PersistAvatarAsync(
                                definition,
                                organizationId,
                                version,
                                blobUri,
                                generation,
                                innerCt)
                            .ConfigureAwait(false);
                    },
                    ct).ConfigureAwait(false);
            }
            finally
            {
                // Disposed after the transaction completes, so the whole persist runs inside the
                // scope.
                tenantScope?.Dispose();
            }
        }
        else
        {
            await _dbContext.ExecuteInTransactionAsync(
                async innerCt =>
                {
                    inserted = await PersistAvatarAsync(
                            definition,
                            organizationId,
                            version,
                            blobUri,
                            generation,
                            innerCt)
                        .ConfigureAwait(false);
                },
                ct).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Casey avatar regeneration complete: era={EraCode} version={Version} blobUri={BlobUri} durationMs={DurationMs}",
            definition.EraCode,
            version,
            blobUri,
            generation.GenerationDuration.TotalMilliseconds);

        // inserted is set inside the transaction delegate; reaching here means the delegate ran
        // and returned.
        return ToDto(inserted!, definition);
    }

    /// <summary>
    /// Uploads the generated portrait at the era's authoritative (versioned) path and then
    /// refreshes the `latest` blob. The "latest" write is best-effort: a `latest` upload that
    /// returns !IsSuccess is logged at warning and the versioned URL is still returned.
    /// </summary>
    /// <remarks>
    /// Uploads <paramref name="generation"/>'s image bytes to <paramref name="versionedBlobPath"/>
    /// (the audit address recorded on the entity), then overwrites <paramref name="latestBlobPath"/>
    /// with the same bytes. Returns the versioned blob's URL on success. Throws
    /// <see cref="InvalidOperationException"/> on versioned-blob upload failure; logs at warning
    /// on <c>latest</c>-pointer upload failure.
    /// </remarks>
    protected virtual async Task<string> UploadAvatarBlobsAsync(
        string versionedBlobPath,
        string latestBlobPath,
        FluxImageGenerationResult generation,
        CancellationToken ct)
    {
        var versionedUpload = await _storageService.UploadFileToPathAsync(
                generation.ImageBytes,
                versionedBlobPath,
                generation.ContentType,
                _containerName,
                ct,
                overwrite: true)
            .ConfigureAwait(false);

        // Throw at the failure site so the IsSuccess invariant holds at this method's exit.
        if (!versionedUpload.IsSuccess || versionedUpload.Value is null)
        {
            throw new InvalidOperationException(
                $"Casey avatar versioned blob upload failed for {versionedBlobPath}: {versionedUpload.Error}");
        }

        // Best-effort 'latest' write — log and continue using the versioned URL as the
        // persisted value.
        var latestUpload = await _storageService.UploadFileToPathAsync(
                generation.ImageBytes,
                latestBlobPath,
                generation.ContentType,
                _containerName,
                ct,
                overwrite: true)
            .ConfigureAwait(false);

        // Only success is checked; a latest failure leaves the previous latest bytes in place, so
        // the stable URL can lag the recorded version.
        if (!latestUpload.IsSuccess)
        {
            _logger.LogWarning(
                "Casey avatar 'latest' pointer upload failed for {LatestBlobPath}: {Error}. Versioned blob {VersionedUri} is still authoritative.",
                latestBlobPath,
                latestUpload.Error,
                versionedUpload.Value.Url);
        }

        return versionedUpload.Value.Url;
    }

    private async Task<EraPersonaAvatar> PersistAvatarAsync(
        EraPersonaPortraitDefinition definition,
        Guid? organizationId,
        string version,
        string blobUri,
        FluxImageGenerationResult generation,
        CancellationToken ct)
    {
        // Flip the prior current row(s) for this era + tenant to IsCurrent = false.
        var priors = await _dbContext.CaseyAvatarRegistry
            .Where(a => a.IsCurrent && a.EraCode == definition.EraCode && a.OrganizationId == organizationId)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var prior in priors)
        {
            prior.MarkSuperseded();
        }

        // The supersede save runs before the insert so the old flags are cleared first within the
        // same transaction.
        if (priors.Count > 0)
        {
            await _dbContext.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        // The stored prompt is the catalog template at generation time, so later catalog edits do
        // not change recorded rows.
        var avatar = EraPersonaAvatar.Create(
            definition.EraCode,
            blobUri,
            generation.GeneratedAt,
            definition.FluxPromptTemplate,
            version,
            organizationId,
            generation.DeploymentName,
            isCurrent: true);

        _dbContext.CaseyAvatarRegistry.Add(avatar);
        await _dbContext.SaveChangesAsync(ct).ConfigureAwait(false);

        return avatar;
    }

    private static EraPersonaAvatarDto ToDto(EraPersonaAvatar entity, EraPersonaPortraitDefinition definition)
    {
        return new EraPersonaAvatarDto
        {
            OrganizationId = entity.OrganizationId,
            EraCode = entity.EraCode,
            EraDisplayName = definition.EraDisplayName,
            PersonaName = definition.PersonaName,
            MediumDescription = definition.MediumDescription,
            AvatarStyleClassifier = definition.AvatarStyleClassifier,
            BlobUri = entity.BlobUri,
            GenerationModel = entity.GenerationModel,
            Prompt = entity.Prompt,
            Version = entity.Version,
            GeneratedAt = entity.GeneratedAt,
            IsCurrent = entity.IsCurrent,
        };
    }

    private static string ResolveExtension(string contentType)
    {
        // A null content type falls to the default and gives png.
        return contentType?.ToLowerInvariant() switch
        {
            "image/jpeg" => "jpg",
            "image/jpg" => "jpg",
            _ => "png",
        };
    }
}
