/*
 * Registers an uploaded DPP asset for the current organization. The handler builds the entity from
 * the command's file data, applies the optional thumbnail, metadata, dimensions, duration and
 * folder, then adds and saves it. Failures come back as a result with Success false instead of an
 * exception.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Dpp.Asset;

/// <summary>
/// Upload DPP asset command
/// </summary>
public class UploadDppAssetCommand : ICommand<UploadDppAssetResult>
{
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DppAssetType AssetType { get; set; }
    public DppAssetCategory Category { get; set; } = DppAssetCategory.Uncategorized;
    public string BlobUrl { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    public string FileName { get; set; } = null!;
    public long FileSizeBytes { get; set; }
    public string MimeType { get; set; } = null!;
    public string? AltText { get; set; }
    public string? Notes { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? DurationSeconds { get; set; }
    public Guid? FolderId { get; set; }
}

/// <summary>
/// Result of uploading DPP asset
/// </summary>
public class UploadDppAssetResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? BlobUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? ErrorMessage { get; set; }
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}

public class UploadDppAssetCommandHandler : ICommandHandler<UploadDppAssetCommand, UploadDppAssetResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UploadDppAssetCommandHandler> _logger;

    public UploadDppAssetCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UploadDppAssetCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Never throws: every outcome, including a missing tenant or a failed save, comes back as a
    /// result object.
    /// </summary>
    public async Task<UploadDppAssetResult> HandleAsync(UploadDppAssetCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the handler returns before logging, building an entity or touching
            // the database, so nothing is saved.
            if (!tenantId.HasValue)
            {
                return new UploadDppAssetResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Uploading DPP asset for organization {OrganizationId}",
                tenantId.Value);

            // The asset's organization is taken from the current tenant id, not from any field of
            // the command.
            var asset = NorraTia.Domain.Entities.Dpp.DppAsset.Create(
                tenantId.Value,
                command.Name,
                command.AssetType,
                command.Category,
                command.BlobUrl,
                command.FileName,
                command.FileSizeBytes,
                command.MimeType);

            if (!string.IsNullOrWhiteSpace(command.ThumbnailUrl))
            {
                asset.SetThumbnail(command.ThumbnailUrl);
            }

            // Runs when either text has content; the first two arguments are null, and the other
            // text is passed as given, for example AltText "Front view" with Notes null calls
            // UpdateMetadata(null, null, "Front view", null).
            if (!string.IsNullOrWhiteSpace(command.AltText) || !string.IsNullOrWhiteSpace(command.Notes))
            {
                asset.UpdateMetadata(null, null, command.AltText, command.Notes);
            }

            // Dimensions are set only when both values are present; a width without a height is
            // dropped.
            if (command.Width.HasValue && command.Height.HasValue)
            {
                asset.SetDimensions(command.Width.Value, command.Height.Value);
            }

            if (command.DurationSeconds.HasValue)
            {
                asset.SetDuration(command.DurationSeconds.Value);
            }

            // With no FolderId the folder setter is not called.
            if (command.FolderId.HasValue)
            {
                asset.MoveToFolder(command.FolderId);
            }

            // AddAsync only starts tracking the entity; the row is written by SaveChangesAsync on
            // the next line.
            await _context.DppAssets.AddAsync(asset, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Uploaded DPP asset {AssetId} for organization {OrganizationId}",
                asset.Id,
                tenantId.Value);

            // The URLs are read back from the saved entity rather than copied from the command.
            return new UploadDppAssetResult
            {
                Success = true,
                Id = asset.Id,
                BlobUrl = asset.BlobUrl,
                ThumbnailUrl = asset.ThumbnailUrl
            };
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, ends up here; the details go only to the log,
            // and the caller receives a generic message.
            _logger.LogError(ex, "Error uploading DPP asset");
            return new UploadDppAssetResult
            {
                Success = false,
                ErrorMessage = "An error occurred while uploading the asset"
            };
        }
    }
}
