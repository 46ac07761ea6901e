/*
 * Request records for capturing forms from images, either one image at a time or as a batch tied
 * to a session and organization.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

public record FormCaptureRequest
{
    public byte[] ImageData { get; init; } = [];
    public string FileName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to JPEG unless the caller states another type.
    /// </summary>
    public string ContentType { get; init; } = "image/jpeg";
    public Guid SessionId { get; init; }
    public Guid OrganizationId { get; init; }
    public string? PreDecodedSerial { get; init; }
}

public record BatchFormCaptureRequest
{
    public Guid SessionId { get; init; }
    public Guid OrganizationId { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so an unset batch holds no images.
    /// </summary>
    public List<FormImageItem> Images { get; init; } = new List<FormImageItem>();
}
