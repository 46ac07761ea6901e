using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// An image to generate from a prompt.
/// </summary>
public class ImageGenerationRequest
{
    public Guid OrganizationId { get; set; }
    public DppGenerationProvider Provider { get; set; }
    public string Prompt { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public int? NumberOfImages { get; set; }
}

/// <summary>
/// An edit of an existing image asset, described by a prompt.
/// </summary>
public class ImageEditRequest
{
    public Guid OrganizationId { get; set; }
    public DppGenerationProvider Provider { get; set; }
    public string Prompt { get; set; } = string.Empty;
}

/// <summary>
/// Target size of a crop and the side it keeps ("left"/"top", "right"/"bottom"; otherwise centred).
/// </summary>
public class SmartCropRequest
{
    public int TargetWidth { get; set; }
    public int TargetHeight { get; set; }
    public string? FocusPoint { get; set; }
}
