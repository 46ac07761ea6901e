/*
 * Creates and transforms images for an organization. Prompt-based generation, edits and variations
 * call the Imagen predict endpoint and are tracked as generation jobs in the database. Cropping,
 * upscaling and per-platform resizing run locally with ImageSharp, and background removal posts to
 * an external HTTP service. Each image-producing method uploads its output through the asset
 * storage service as a new Generated asset. Job-based methods save the job before any remote call,
 * then catch any failure, mark the job failed, save again and return the job either way. The
 * direct transforms create no job and let exceptions reach the caller.
 */
using NorraTia.Application.DTOs.Dpp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.Dpp.AI;

public class DppImageGenerationService : IDppImageGenerationService
{
    /// <summary>
    /// Jobs and results added to this context are only written on SaveChangesAsync, so everything a
    /// job method adds after its first save is persisted together by its final save.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly IDppAssetStorageService _assetStorage;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DppImageGenerationService> _logger;

    public DppImageGenerationService(
        TenantDbContext dbContext,
        IDppAssetStorageService assetStorage,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<DppImageGenerationService> logger)
    {
        _dbContext = dbContext;
        _assetStorage = assetStorage;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    #region AI Generation

    /// <summary>
    /// Returns a job whose status tells the outcome; generation, upload and result errors are
    /// caught and stored on the job instead of thrown. Only a failure of the first save escapes as
    /// an exception.
    /// </summary>
    public async Task<DppGenerationJob> GenerateImageAsync(ImageGenerationRequest request, CancellationToken ct = default)
    {
        var job = DppGenerationJob.Create(
            request.OrganizationId,
            DppGenerationType.ImageGeneration,
            request.Provider,
            request.Prompt);

        // The job is saved before generation so that a failed or slow provider call still leaves a
        // persisted record that GetJobAsync can find.
        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        try
        {
            job.Start();

            // Both Gemini and Imagen route to the same Imagen call; any other provider throws
            // here, which the catch below turns into a failed job.
            byte[] imageBytes = request.Provider switch
            {
                DppGenerationProvider.Gemini => await GenerateWithImagen(request, ct),
                DppGenerationProvider.Imagen => await GenerateWithImagen(request, ct),
                _ => throw new NotSupportedException($"Provider {request.Provider} not supported for image generation")
            };

            using var stream = new MemoryStream(imageBytes);
            var asset = await _assetStorage.UploadAsync(
                stream,
                $"generated_{Guid.NewGuid():N}.png",
                DppAssetType.Image,
                request.OrganizationId,
                DppAssetCategory.Generated,
                ct);

            // The result points at the uploaded blob and is linked to the new asset, so the job's
            // Results lead back to the stored image.
            var result = DppGenerationResult.Create(job.Id, asset.BlobUrl, "image/png");
            result.LinkAsset(asset.Id);
            _dbContext.Set<DppGenerationResult>().Add(result);

            job.Complete();
            _logger.LogInformation("Generated image {AssetId} for job {JobId}", asset.Id, job.Id);
        }
        catch (Exception ex)
        {
            job.Fail(ex.Message);
            _logger.LogError(ex, "Image generation failed for job {JobId}", job.Id);
        }

        // Persists the new result together with the completed or failed status set above.
        await _dbContext.SaveChangesAsync(ct);
        return job;
    }

    /// <summary>
    /// A missing source asset throws before any job exists, so no job record is created in that
    /// case.
    /// </summary>
    public async Task<DppGenerationJob> EditImageAsync(Guid sourceAssetId, ImageEditRequest request, CancellationToken ct = default)
    {
        var sourceAsset = await _assetStorage.GetAssetAsync(sourceAssetId, ct)
            ?? throw new InvalidOperationException($"Source asset {sourceAssetId} not found");

        var job = DppGenerationJob.Create(
            request.OrganizationId,
            DppGenerationType.ImageEdit,
            request.Provider,
            request.Prompt);
        job.SetSourceAsset(sourceAssetId);

        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        try
        {
            job.Start();

            // The source bytes are downloaded inside the try, so a download failure marks the job
            // failed. The fixed 1024x1024 size maps to the "1:1" aspect ratio, and the inner call
            // always uses Imagen even though the job records the requested provider.
            var imageBytes = await GenerateWithImagen(new ImageGenerationRequest
            {
                Prompt = request.Prompt,
                Width = 1024,
                Height = 1024,
                Provider = DppGenerationProvider.Imagen,
                OrganizationId = request.OrganizationId
            }, ct, await _assetStorage.DownloadBytesAsync(sourceAssetId, ct));

            using var uploadStream = new MemoryStream(imageBytes);
            var asset = await _assetStorage.UploadAsync(
                uploadStream,
                $"edited_{Guid.NewGuid():N}.png",
                DppAssetType.Image,
                request.OrganizationId,
                DppAssetCategory.Generated,
                ct);

            var result = DppGenerationResult.Create(job.Id, asset.BlobUrl, "image/png");
            result.LinkAsset(asset.Id);
            _dbContext.Set<DppGenerationResult>().Add(result);

            job.Complete();
            _logger.LogInformation("Edited image {AssetId} for job {JobId}", asset.Id, job.Id);
        }
        catch (Exception ex)
        {
            job.Fail(ex.Message);
            _logger.LogError(ex, "Image edit failed for job {JobId}", job.Id);
        }

        await _dbContext.SaveChangesAsync(ct);
        return job;
    }

    /// <summary>
    /// The organization comes from the source asset rather than from a request.
    /// </summary>
    public async Task<DppGenerationJob> VariationsAsync(Guid sourceAssetId, int count, CancellationToken ct = default)
    {
        var sourceAsset = await _assetStorage.GetAssetAsync(sourceAssetId, ct)
            ?? throw new InvalidOperationException($"Source asset {sourceAssetId} not found");

        var job = DppGenerationJob.Create(
            sourceAsset.OrganizationId,
            DppGenerationType.ImageVariation,
            DppGenerationProvider.Imagen,
            $"Create {count} variations");
        job.SetSourceAsset(sourceAssetId);

        _dbContext.Set<DppGenerationJob>().Add(job);
        await _dbContext.SaveChangesAsync(ct);

        try
        {
            job.Start();

            // When count is 0, no image is generated and the job still completes with no results.
            // Each iteration runs one provider call with the source image and one upload, one
            // after another.
            var sourceBytes = await _assetStorage.DownloadBytesAsync(sourceAssetId, ct);
            // A negative count behaves like zero. If an iteration fails, results added by earlier
            // iterations stay tracked and are saved alongside the failed status.
            for (int i = 0; i < count; i++)
            {
                // Each prompt wraps the job prompt; for count 3 the second call sends "Create
                // variation 2: Create 3 variations".
                var imageBytes = await GenerateWithImagen(new ImageGenerationRequest
                {
                    Prompt = $"Create variation {i + 1}: {job.Prompt}",
                    Width = 1024,
                    Height = 1024,
                    Provider = DppGenerationProvider.Imagen,
                    OrganizationId = sourceAsset.OrganizationId
                }, ct, sourceBytes);

                using var uploadStream = new MemoryStream(imageBytes);
                var asset = await _assetStorage.UploadAsync(
                    uploadStream,
                    $"variation_{Guid.NewGuid():N}.png",
                    DppAssetType.Image,
                    sourceAsset.OrganizationId,
                    DppAssetCategory.Generated,
                    ct);

                var result = DppGenerationResult.Create(job.Id, asset.BlobUrl, "image/png");
                result.LinkAsset(asset.Id);
                _dbContext.Set<DppGenerationResult>().Add(result);
            }

            job.Complete();
            _logger.LogInformation("Created {Count} variations for job {JobId}", count, job.Id);
        }
        catch (Exception ex)
        {
            job.Fail(ex.Message);
            _logger.LogError(ex, "Image variation failed for job {JobId}", job.Id);
        }

        await _dbContext.SaveChangesAsync(ct);
        return job;
    }

    /// <summary>
    /// Runs locally with no job record; a missing asset throws, and any download, crop or upload
    /// error propagates to the caller.
    /// </summary>
    public async Task<DppAsset> SmartCropAsync(Guid assetId, SmartCropRequest request, CancellationToken ct = default)
    {
        var sourceAsset = await _assetStorage.GetAssetAsync(assetId, ct)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        var sourceBytes = await _assetStorage.DownloadBytesAsync(assetId, ct);
        var croppedBytes = await CropImageAsync(sourceBytes, request, ct);

        using var stream = new MemoryStream(croppedBytes);
        // The new file name keeps the source name, including its extension, behind a "cropped_"
        // prefix, although the bytes are always PNG.
        var asset = await _assetStorage.UploadAsync(
            stream,
            "cropped_" + sourceAsset.FileName,
            DppAssetType.Image,
            sourceAsset.OrganizationId,
            DppAssetCategory.Generated,
            ct);

        _logger.LogInformation("Smart cropped asset {SourceId} to {NewId}", assetId, asset.Id);
        return asset;
    }

    /// <summary>
    /// The output name always ends in .png, e.g. "photo.jpg" becomes "nobg_photo.png". When no
    /// background-removal key is configured, the helper hands back the source bytes unchanged and
    /// they are uploaded under this name.
    /// </summary>
    public async Task<DppAsset> RemoveBackgroundAsync(Guid assetId, CancellationToken ct = default)
    {
        var sourceAsset = await _assetStorage.GetAssetAsync(assetId, ct)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        var sourceBytes = await _assetStorage.DownloadBytesAsync(assetId, ct);
        var resultBytes = await RemoveBackgroundWithApiAsync(sourceBytes, ct);

        using var stream = new MemoryStream(resultBytes);
        var asset = await _assetStorage.UploadAsync(
            stream,
            "nobg_" + Path.GetFileNameWithoutExtension(sourceAsset.FileName) + ".png",
            DppAssetType.Image,
            sourceAsset.OrganizationId,
            DppAssetCategory.Generated,
            ct);

        _logger.LogInformation("Removed background from asset {SourceId} to {NewId}", assetId, asset.Id);
        return asset;
    }

    /// <summary>
    /// When the image already meets both target dimensions, the original bytes are uploaded
    /// unchanged under the "upscaled_" name.
    /// </summary>
    public async Task<DppAsset> UpscaleAsync(Guid assetId, int targetWidth, int targetHeight, CancellationToken ct = default)
    {
        var sourceAsset = await _assetStorage.GetAssetAsync(assetId, ct)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        var sourceBytes = await _assetStorage.DownloadBytesAsync(assetId, ct);
        var upscaledBytes = await UpscaleImageAsync(sourceBytes, targetWidth, targetHeight, ct);

        using var stream = new MemoryStream(upscaledBytes);
        var asset = await _assetStorage.UploadAsync(
            stream,
            "upscaled_" + sourceAsset.FileName,
            DppAssetType.Image,
            sourceAsset.OrganizationId,
            DppAssetCategory.Generated,
            ct);

        _logger.LogInformation("Upscaled asset {SourceId} to {Width}x{Height}", assetId, targetWidth, targetHeight);
        return asset;
    }

    /// <summary>
    /// Returns one asset per configured size of each listed platform, in list order; an empty list
    /// yields an empty result. A platform listed twice is processed twice.
    /// </summary>
    public async Task<List<DppAsset>> ResizeForPlatformsAsync(Guid assetId, List<DppPlatform> platforms, CancellationToken ct = default)
    {
        var sourceAsset = await _assetStorage.GetAssetAsync(assetId, ct)
            ?? throw new InvalidOperationException($"Asset {assetId} not found");

        var sourceBytes = await _assetStorage.DownloadBytesAsync(assetId, ct);
        var results = new List<DppAsset>();

        foreach (var platform in platforms)
        {
            // Platforms without an entry in the size table are skipped silently, so the logged
            // platform count can exceed the number actually processed.
            if (!PlatformImageSizes.Sizes.TryGetValue(platform, out var sizes))
                continue;

            foreach (var size in sizes)
            {
                // Each size is resized from the original source bytes, not from the previous
                // variant, and resizing and uploads run one after another.
                var resizedBytes = await ResizeImageAsync(sourceBytes, size.Width, size.Height, ct);
                using var stream = new MemoryStream(resizedBytes);
                var asset = await _assetStorage.UploadAsync(
                    stream,
                    $"{platform}_{size.Name}_{sourceAsset.FileName}",
                    DppAssetType.Image,
                    sourceAsset.OrganizationId,
                    DppAssetCategory.Generated,
                    ct);
                results.Add(asset);
            }
        }

        _logger.LogInformation("Resized asset {AssetId} for {PlatformCount} platforms, created {ResultCount} variants",
            assetId, platforms.Count, results.Count);
        return results;
    }

    /// <summary>
    /// Eager-loads Results so callers can read the generated assets without another query; returns
    /// null when no job has that id.
    /// </summary>
    public async Task<DppGenerationJob?> GetJobAsync(Guid jobId, CancellationToken ct = default)
    {
        return await _dbContext.Set<DppGenerationJob>()
            .Include(j => j.Results)
            .FirstOrDefaultAsync(j => j.Id == jobId, ct);
    }

    #endregion

    #region Imagen API

    /// <summary>
    /// Configuration is read on every call. A missing key throws here, and the job-based callers
    /// catch it and mark the job failed. A given source image is sent with the prompt as the image
    /// to edit.
    /// </summary>
    private async Task<byte[]> GenerateWithImagen(ImageGenerationRequest request, CancellationToken ct, byte[]? sourceImage = null)
    {
        // The model falls back to a built-in default when Gemini:ImageModel is absent.
        var apiKey = _configuration["Gemini:ApiKey"];
        var imageModel = _configuration["Gemini:ImageModel"] ?? "imagen-4.0-fast-generate-001";

        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("Gemini:ApiKey is not configured for Imagen image generation");

        // An unnamed client is used here, so the full URL carries the endpoint and key.
        var httpClient = _httpClientFactory.CreateClient();

        var aspectRatio = GetImagenAspectRatio(request.Width, request.Height);

        // With a source image, the instance carries the image as base64 next to the prompt;
        // otherwise it sends the prompt alone.
        var imagenRequest = new
        {
            instances = new object[]
            {
                sourceImage == null
                    ? new { prompt = request.Prompt }
                    : new { prompt = request.Prompt, image = new { bytesBase64Encoded = Convert.ToBase64String(sourceImage) } }
            },
            parameters = new
            {
                sampleCount = request.NumberOfImages ?? 1,
                aspectRatio = aspectRatio,
                outputOptions = new
                {
                    mimeType = "image/png"
                }
            }
        };

        var jsonContent = new StringContent(
            JsonSerializer.Serialize(imagenRequest),
            Encoding.UTF8,
            "application/json");

        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{imageModel}:predict?key={apiKey}";

        var response = await httpClient.PostAsync(url, jsonContent, ct);

        // The error body is read, logged with the prompt and included in the thrown exception, so
        // a job that fails here stores the provider's message.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            _logger.LogError("Imagen generation failed with {StatusCode}: {Error}. Prompt: {Prompt}",
                response.StatusCode, error, request.Prompt);
            throw new HttpRequestException($"Imagen generation failed ({response.StatusCode}): {error}");
        }

        // Only the first prediction is decoded; a response without predictions or without its
        // base64 field throws while parsing.
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var prediction = result.GetProperty("predictions")[0];
        var imageData = prediction.GetProperty("bytesBase64Encoded").GetString()!;
        return Convert.FromBase64String(imageData);
    }

    /// <summary>
    /// Only three ratios are produced, chosen by which side is longer, not by the exact proportion:
    /// 1920x1080 and 1100x1000 both give "16:9", 1024x1024 gives "1:1".
    /// </summary>
    private static string GetImagenAspectRatio(int width, int height)
    {
        if (width > height) return "16:9";
        if (height > width) return "9:16";
        return "1:1";
    }

    #endregion

    #region Image Processing

    /// <summary>
    /// Crops the largest region with the target aspect ratio, then resizes it to exactly the target
    /// size, so the output is never stretched.
    /// </summary>
    private async Task<byte[]> CropImageAsync(byte[] source, SmartCropRequest request, CancellationToken ct)
    {
        using var image = SixLabors.ImageSharp.Image.Load(source);

        var targetWidth = request.TargetWidth;
        var targetHeight = request.TargetHeight;
        var targetRatio = (float)targetWidth / targetHeight;

        int cropX, cropY, cropWidth, cropHeight;

        // When the source is wider than the target ratio, full height is kept and width is
        // trimmed. Example: 2000x1000 to 800x800 (ratio 1.0) gives a 1000x1000 crop at
        // x=(2000-1000)/2=500, then a resize to 800x800.
        if ((float)image.Width / image.Height > targetRatio)
        {
            cropHeight = image.Height;
            cropWidth = (int)(cropHeight * targetRatio);
            cropY = 0;
            // In this horizontal case "top" acts like "left" and "bottom" like "right"; null or
            // unknown focus values centre the crop.
            cropX = request.FocusPoint?.ToLowerInvariant() switch
            {
                "left" or "top" => 0,
                "right" or "bottom" => image.Width - cropWidth,
                _ => (image.Width - cropWidth) / 2
            };
        }
        else
        {
            // A taller source keeps full width and trims height. Example: 1000x2000 to 1600x900
            // (ratio about 1.778) gives height 562 after truncation and a centred y of
            // (2000-562)/2=719. Here "left" and "right" fall through to centring.
            cropWidth = image.Width;
            cropHeight = (int)(cropWidth / targetRatio);
            cropX = 0;
            cropY = request.FocusPoint?.ToLowerInvariant() switch
            {
                "top" => 0,
                "bottom" => image.Height - cropHeight,
                _ => (image.Height - cropHeight) / 2
            };
        }

        image.Mutate(ctx =>
            ctx.Crop(new SixLabors.ImageSharp.Rectangle(cropX, cropY, cropWidth, cropHeight))
               .Resize(targetWidth, targetHeight));

        using var ms = new MemoryStream();
        await image.SaveAsPngAsync(ms, ct);
        return ms.ToArray();
    }

    private async Task<byte[]> RemoveBackgroundWithApiAsync(byte[] source, CancellationToken ct)
    {
        // Without a configured key the source bytes are returned untouched, so background removal
        // silently becomes a pass-through.
        var apiKey = _configuration["RemoveBg:ApiKey"];
        if (string.IsNullOrEmpty(apiKey))
        {
            return source;
        }

        var httpClient = _httpClientFactory.CreateClient("RemoveBg");
        // The key is sent as a request header, and the image is posted as a multipart form with
        // the "auto" size option.
        httpClient.DefaultRequestHeaders.Add("X-Api-Key", apiKey);

        using var formContent = new MultipartFormDataContent();
        formContent.Add(new ByteArrayContent(source), "image_file", "image.png");
        formContent.Add(new StringContent("auto"), "size");

        var response = await httpClient.PostAsync("https://api.remove.bg/v1.0/removebg", formContent, ct);
        // A non-success status throws here and reaches RemoveBackgroundAsync's caller, since that
        // path has no job to record the failure.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Upscales only when the image is smaller than the target in at least one dimension.
    /// </summary>
    private async Task<byte[]> UpscaleImageAsync(byte[] source, int targetWidth, int targetHeight, CancellationToken ct)
    {
        using var image = SixLabors.ImageSharp.Image.Load(source);

        // Returning the source avoids re-encoding an image that is already large enough; such
        // bytes keep their original format.
        if (image.Width >= targetWidth && image.Height >= targetHeight)
            return source;

        // Max mode fits the image inside the target box while keeping its aspect ratio, so 500x500
        // with a 1000x800 target becomes 800x800; Lanczos3 is used as the resampler.
        image.Mutate(ctx => ctx.Resize(new SixLabors.ImageSharp.Processing.ResizeOptions
        {
            Size = new SixLabors.ImageSharp.Size(targetWidth, targetHeight),
            Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max,
            Sampler = SixLabors.ImageSharp.Processing.KnownResamplers.Lanczos3
        }));

        using var ms = new MemoryStream();
        await image.SaveAsPngAsync(ms, ct);
        return ms.ToArray();
    }

    /// <summary>
    /// Like the upscale helper but without the size check, so every call re-encodes to PNG and fits
    /// the image inside width by height while keeping its aspect ratio.
    /// </summary>
    private async Task<byte[]> ResizeImageAsync(byte[] source, int width, int height, CancellationToken ct)
    {
        using var image = SixLabors.ImageSharp.Image.Load(source);

        image.Mutate(ctx => ctx.Resize(new SixLabors.ImageSharp.Processing.ResizeOptions
        {
            Size = new SixLabors.ImageSharp.Size(width, height),
            Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max,
            Sampler = SixLabors.ImageSharp.Processing.KnownResamplers.Lanczos3
        }));

        using var ms = new MemoryStream();
        await image.SaveAsPngAsync(ms, ct);
        return ms.ToArray();
    }

    #endregion
}
