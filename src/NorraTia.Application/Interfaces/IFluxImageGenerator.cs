/*
 * Request and result shapes for generating an image from a text prompt, optionally guided by a
 * reference image and a seed.
 */
namespace NorraTia.Application.Interfaces;

public sealed class FluxImageGenerationRequest
{
    public string Prompt { get; init; } = string.Empty;
    public string? NegativePrompt { get; init; }
    /// <summary>
    /// Unless overridden, a request asks for 1024x1024, hd quality, png output.
    /// </summary>
    public string Size { get; init; } = "1024x1024";
    public string Quality { get; init; } = "hd";
    public string Format { get; init; } = "png";
    public byte[]? ReferenceImage { get; init; }
    /// <summary>
    /// Describes ReferenceImage and defaults to PNG even when no reference image is given.
    /// </summary>
    public string ReferenceImageContentType { get; init; } = "image/png";
    public long? Seed { get; init; }
}

public sealed class FluxImageGenerationResult
{
    public required byte[] ImageBytes { get; init; }
    public required string ContentType { get; init; }
    public required string Prompt { get; init; }
    public required string DeploymentName { get; init; }
    /// <summary>
    /// Nullable, so a result may carry no seed.
    /// </summary>
    public long? Seed { get; init; }
    public TimeSpan GenerationDuration { get; init; }
    public DateTime GeneratedAt { get; init; }
}
