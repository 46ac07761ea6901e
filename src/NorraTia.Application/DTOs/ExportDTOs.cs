using NorraTia.Domain;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs;

/// <summary>
/// Extension methods for ExportFormat enum to provide MIME types and file extensions.
/// </summary>
public static class ExportFormatExtensions
{
    /// <summary>
    /// Gets the MIME type for this export format.
    /// </summary>
    public static string GetMimeType(this ExportFormat format) => format switch
    {
        ExportFormat.Pdf => "application/pdf",
        ExportFormat.Csv => "text/csv",
        ExportFormat.Excel => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ExportFormat.Text => "text/plain",
        ExportFormat.Json => "application/json",
        ExportFormat.Xml => "application/xml",
        ExportFormat.Html => "text/html",
        ExportFormat.Markdown => "text/markdown",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Gets the file extension for this export format (including leading dot).
    /// </summary>
    public static string GetFileExtension(this ExportFormat format) => format switch
    {
        ExportFormat.Pdf => ".pdf",
        ExportFormat.Csv => ".csv",
        ExportFormat.Excel => ".xlsx",
        ExportFormat.Text => ".txt",
        ExportFormat.Json => ".json",
        ExportFormat.Xml => ".xml",
        ExportFormat.Html => ".html",
        ExportFormat.Markdown => ".md",
        _ => ".bin"
    };

    /// <summary>
    /// Gets a display name for this export format.
    /// </summary>
    public static string GetDisplayName(this ExportFormat format) => format switch
    {
        ExportFormat.Pdf => "PDF Document",
        ExportFormat.Csv => "CSV (Excel-compatible)",
        ExportFormat.Excel => "Excel Workbook",
        ExportFormat.Text => "Plain Text",
        ExportFormat.Json => "JSON Data",
        ExportFormat.Xml => "XML Data",
        ExportFormat.Html => "HTML Web Page",
        ExportFormat.Markdown => "Markdown",
        _ => "Unknown"
    };

    /// <summary>
    /// Gets the CSS class for an icon representing this format.
    /// </summary>
    public static string GetIconCss(this ExportFormat format) => format switch
    {
        ExportFormat.Pdf => "fas fa-file-pdf text-red-500",
        ExportFormat.Csv => "fas fa-file-csv text-green-500",
        ExportFormat.Excel => "fas fa-file-excel text-emerald-500",
        ExportFormat.Text => "fas fa-file-alt text-gray-500",
        ExportFormat.Json => "fas fa-file-code text-amber-500",
        ExportFormat.Xml => "fas fa-file-code text-purple-500",
        ExportFormat.Html => "fas fa-file-code text-orange-500",
        ExportFormat.Markdown => "fas fa-file-alt text-blue-500",
        _ => "fas fa-file"
    };
}

// ============================================
// GAMIFICATION DTOs
// ============================================

/// <summary>
/// User points summary across all timeframes.
/// </summary>
public class UserPointsDto
{
    /// <summary>
    /// The user ID this points summary belongs to.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Total all-time points.
    /// </summary>
    public int TotalPoints { get; set; }

    /// <summary>
    /// Points earned today.
    /// </summary>
    public int DailyPoints { get; set; }

    /// <summary>
    /// Points earned this week.
    /// </summary>
    public int WeeklyPoints { get; set; }

    /// <summary>
    /// Points earned this month.
    /// </summary>
    public int MonthlyPoints { get; set; }

    /// <summary>
    /// Last time daily points were reset.
    /// </summary>
    public DateTime LastResetDaily { get; set; }

    /// <summary>
    /// Last time weekly points were reset.
    /// </summary>
    public DateTime LastResetWeekly { get; set; }

    /// <summary>
    /// Last time monthly points were reset.
    /// </summary>
    public DateTime LastResetMonthly { get; set; }
}

// ============================================
// IMAGE WITH METADATA (for multi-image processing)
// ============================================

/// <summary>
/// Represents an image with optional camera position metadata.
/// Used for processing layouts, train photos, etc. where camera angle matters.
/// </summary>
public record ImageWithMetadata
{
    /// <summary>
    /// The blob storage URI for the image.
    /// </summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// Camera position relative to the subject (if set).
    /// </summary>
    public PhotoPosition? Position { get; init; }

    /// <summary>
    /// Original filename (optional).
    /// </summary>
    public string? FileName { get; init; }

    /// <summary>
    /// Raw image bytes (optional, for direct processing without URL fetch).
    /// </summary>
    public byte[]? Data { get; init; }

    /// <summary>
    /// Parameterless constructor lets object initializers and serializers build the record; Url
    /// then stays the empty string and every other member stays null.
    /// </summary>
    public ImageWithMetadata()
    {
    }

    /// <summary>
    /// Only the URL is required; position, file name and bytes default to null, so a caller can
    /// supply any subset of the metadata.
    /// </summary>
    public ImageWithMetadata(
        string url, 
        PhotoPosition? position = null, 
        string? fileName = null, 
        byte[]? data = null)
    {
        // Stored as given, so a null or empty URL is not rejected here.
        Url = url;
        Position = position;
        FileName = fileName;
        // The array reference is stored, not copied, so later changes to the caller's array show
        // through this record.
        Data = data;
    }

    /// <summary>
    /// Creates an ImageWithMetadata from just a URL (no position info).
    /// </summary>
    public static ImageWithMetadata FromUrl(string url) => new(url);

    /// <summary>
    /// Creates an ImageWithMetadata from URL with position.
    /// </summary>
    public static ImageWithMetadata FromUrlWithPosition(string url, PhotoPosition position) => new(url, position);

    /// <summary>
    /// Creates an ImageWithMetadata from raw data.
    /// </summary>
    public static ImageWithMetadata FromDataWithPosition(byte[] data, string fileName, PhotoPosition? position = null) 
        => new(fileName, position, fileName, data);
}
