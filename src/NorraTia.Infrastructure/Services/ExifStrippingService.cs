using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Processing;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for stripping EXIF data from images
/// Uses SixLabors.ImageSharp (already in the project dependencies)
/// </summary>
public class ExifStrippingService : IExifStrippingService
{
    private readonly ILogger<ExifStrippingService> _logger;

    public ExifStrippingService(ILogger<ExifStrippingService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Strip all EXIF data from an image stream using SixLabors.ImageSharp
    /// Preserves DateTaken if requested
    /// </summary>
    public async Task<Stream> StripExifDataAsync(Stream inputStream, bool preserveDateTaken = true)
    {
        // Copy the input into a seekable buffer for decoding
        var backupStream = new MemoryStream();
        try
        {
            inputStream.Position = 0;
            await inputStream.CopyToAsync(backupStream);
            backupStream.Position = 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading input stream for EXIF stripping");
            // If we can't read the input, return it as-is
            return inputStream;
        }

        try
        {
            using var image = await Image.LoadAsync(backupStream);

            // Normalize orientation from EXIF so the pixel rotation remains correct
            NormalizeOrientation(image);

            // Limit the image to 4096 pixels on its longest side
            if (image.Width > 4096 || image.Height > 4096)
            {
                var oldWidth = image.Width;
                var oldHeight = image.Height;
                var scale = 4096f / Math.Max(image.Width, image.Height);
                var newWidth = (int)Math.Round(image.Width * scale);
                var newHeight = (int)Math.Round(image.Height * scale);
                image.Mutate(ctx => ctx.Resize(newWidth, newHeight));
                _logger.LogInformation("Resized image from {OldW}x{OldH} to {NewW}x{NewH} during EXIF processing",
                    oldWidth, oldHeight, newWidth, newHeight);
            }

            // Optionally preserve the date taken if present
            DateTime? dateTaken = null;
            if (preserveDateTaken && image.Metadata.ExifProfile != null)
            {
                if (image.Metadata.ExifProfile.GetValue(ExifTag.DateTimeOriginal) is { } dateOriginal && dateOriginal?.Value != null)
                {
                    dateTaken = ParseExifDate(dateOriginal.Value);
                }
                else if (image.Metadata.ExifProfile.GetValue(ExifTag.DateTime) is { } dateVal && dateVal?.Value != null)
                {
                    dateTaken = ParseExifDate(dateVal.Value);
                }
            }

            // Remove all EXIF, XMP and IPTC data
            image.Metadata.ExifProfile = null;
            image.Metadata.XmpProfile = null;
            image.Metadata.IptcProfile = null;

            // If we have a date, preserve it in the metadata as DateTimeOriginal
            if (preserveDateTaken && dateTaken.HasValue)
            {
                image.Metadata.ExifProfile = new ExifProfile();
                image.Metadata.ExifProfile.SetValue(
                    ExifTag.DateTimeOriginal,
                    dateTaken.Value.ToString("yyyy:MM:dd HH:mm:ss"));
            }

            // Re-encode the image to strip EXIF data
            var outputStream = new MemoryStream();
            await image.SaveAsJpegAsync(outputStream);
            outputStream.Position = 0;

            _logger.LogInformation("Stripped EXIF data from image (PreserveDateTaken={PreserveDateTaken}, DateFound={DateFound})",
                preserveDateTaken, dateTaken.HasValue);

            return outputStream;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stripping EXIF data from image");

            // If decoding fails, do not return the original image with its metadata
            backupStream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Try to parse an EXIF date string into a DateTime on a best-effort basis.
    /// </summary>
    private DateTime? ParseExifDate(string exifDate)
    {
        // Common EXIF date format is yyyy:MM:dd HH:mm:ss
        if (DateTime.TryParseExact(exifDate, "yyyy:MM:dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var parsed))
        {
            return parsed;
        }

        // Try standard parsing as a fallback
        if (DateTime.TryParse(exifDate, out var fallback))
        {
            return fallback;
        }

        return null;
    }

    /// <summary>
    /// Check if an image contains EXIF data (for logging purposes)
    /// </summary>
    public bool ContainsSensitiveExifData(Stream imageStream)
    {
        try
        {
            imageStream.Position = 0;
            using var image = Image.Load(imageStream);
            imageStream.Position = 0;

            // Check for GPS data specifically
            if (image.Metadata.ExifProfile != null)
            {
                var hasGps = image.Metadata.ExifProfile.GetValue(ExifTag.GPSLatitude) != null ||
                             image.Metadata.ExifProfile.GetValue(ExifTag.GPSLongitude) != null;
                var hasLocation = image.Metadata.ExifProfile.GetValue(ExifTag.Make) != null ||
                                  image.Metadata.ExifProfile.GetValue(ExifTag.Model) != null;
                
                return hasGps || hasLocation;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking EXIF data");
            return false;
        }
    }

    /// <summary>
    /// Strip GPS coordinates from EXIF data while preserving other metadata
    /// </summary>
    public async Task<Stream> StripGpsDataAsync(Stream inputStream)
    {
        var backupStream = new MemoryStream();
        try
        {
            inputStream.Position = 0;
            await inputStream.CopyToAsync(backupStream);
            backupStream.Position = 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading input stream for GPS stripping");
            return inputStream;
        }

        try
        {
            using var image = await Image.LoadAsync(backupStream);

            if (image.Metadata.ExifProfile == null)
            {
                _logger.LogDebug("No EXIF profile found, returning original image");
                backupStream.Position = 0;
                return backupStream;
            }

            // Get all GPS-related tags
            var gpsTagsRemoved = 0;

            // Strip specific GPS tags
            void RemoveGpsTag<T>(ExifTag<T> tag)
            {
                if (image.Metadata.ExifProfile.GetValue(tag) != null)
                {
                    image.Metadata.ExifProfile.RemoveValue(tag);
                    gpsTagsRemoved++;
                }
            }

            // Remove all GPS tags
            RemoveGpsTag(ExifTag.GPSLatitude);
            RemoveGpsTag(ExifTag.GPSLatitudeRef);
            RemoveGpsTag(ExifTag.GPSLongitude);
            RemoveGpsTag(ExifTag.GPSLongitudeRef);
            RemoveGpsTag(ExifTag.GPSAltitude);
            RemoveGpsTag(ExifTag.GPSAltitudeRef);
            RemoveGpsTag(ExifTag.GPSTimestamp);
            RemoveGpsTag(ExifTag.GPSDateStamp);
            RemoveGpsTag(ExifTag.GPSProcessingMethod);
            RemoveGpsTag(ExifTag.GPSAreaInformation);
            RemoveGpsTag(ExifTag.GPSVersionID);
            RemoveGpsTag(ExifTag.GPSMapDatum);
            RemoveGpsTag(ExifTag.GPSDestLatitude);
            RemoveGpsTag(ExifTag.GPSDestLatitudeRef);
            RemoveGpsTag(ExifTag.GPSDestLongitude);
            RemoveGpsTag(ExifTag.GPSDestLongitudeRef);
            RemoveGpsTag(ExifTag.GPSDestBearing);
            RemoveGpsTag(ExifTag.GPSDestBearingRef);
            RemoveGpsTag(ExifTag.GPSDestDistance);
            RemoveGpsTag(ExifTag.GPSDestDistanceRef);
            RemoveGpsTag(ExifTag.GPSSpeed);
            RemoveGpsTag(ExifTag.GPSSpeedRef);
            RemoveGpsTag(ExifTag.GPSTrack);
            RemoveGpsTag(ExifTag.GPSTrackRef);
            RemoveGpsTag(ExifTag.GPSImgDirection);
            RemoveGpsTag(ExifTag.GPSImgDirectionRef);
            RemoveGpsTag(ExifTag.GPSSatellites);
            RemoveGpsTag(ExifTag.GPSStatus);
            RemoveGpsTag(ExifTag.GPSMeasureMode);
            RemoveGpsTag(ExifTag.GPSDOP);
            RemoveGpsTag(ExifTag.GPSDifferential);
            // GPSHPositioningError (0x001F) has no named tag in ImageSharp 2.1, so it is found by its number.
            if (image.Metadata.ExifProfile.Values.FirstOrDefault(v => (ushort)v.Tag == 0x001F) is { } hPositioningError && image.Metadata.ExifProfile.RemoveValue(hPositioningError.Tag)) gpsTagsRemoved++;

            if (gpsTagsRemoved > 0)
            {
                _logger.LogInformation("Stripped {Count} GPS EXIF tags from image for security", gpsTagsRemoved);
                
                var outputStream = new MemoryStream();
                await image.SaveAsJpegAsync(outputStream);
                outputStream.Position = 0;
                return outputStream;
            }

            _logger.LogDebug("No GPS data found in image");
            backupStream.Position = 0;
            return backupStream;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stripping GPS data from image");
            backupStream.Position = 0;
            return backupStream;
        }
    }

    /// <summary>
    /// Normalize EXIF orientation (rotate pixels to match EXIF orientation)
    /// </summary>
    private void NormalizeOrientation(Image image)
    {
        try
        {
            var exif = image.Metadata.ExifProfile;
            if (exif == null)
            {
                return;
            }

            // EXIF orientation tag ID = 274 (0x0112)
            if (exif.GetValue(ExifTag.Orientation) is not { } orientationValue)
            {
                return;
            }

            // IExifValue<T> exposes a Value property
            if (orientationValue?.Value == null)
            {
                return;
            }

            // Value might be returned as ushort (UShort). Convert to int in a robust way.
            var raw = orientationValue.Value;
            if (!int.TryParse(raw.ToString(), out var orientation))
            {
                return;
            }

            // Apply rotation based on EXIF orientation value
            // 1: Normal, 3: 180°, 6: 90° CW, 8: 270° CW
            switch (orientation)
            {
                case 3:
                    image.Mutate(x => x.Rotate(RotateMode.Rotate180));
                    break;
                case 6:
                    image.Mutate(x => x.Rotate(RotateMode.Rotate90));
                    break;
                case 8:
                    image.Mutate(x => x.Rotate(RotateMode.Rotate270));
                    break;
                default:
                    // No rotation needed for orientation 1 or unsupported mirror modes
                    return;
            }

            _logger.LogDebug("Normalized image orientation from EXIF tag value {Orientation}", orientation);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to normalize EXIF orientation; continuing without rotation");
        }
    }
}
