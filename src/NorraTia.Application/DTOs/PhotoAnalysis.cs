/*
 * Per-photo record identified by PhotoIndex and PhotoSide, holding detected text, named feature
 * values, two independent confidence figures, thumbnail and file name, and processing time in
 * milliseconds.
 */
namespace NorraTia.Application.DTOs
{
    /// <summary>
    /// Result of analyzing a single uploaded photo.
    /// </summary>
    public class PhotoAnalysis
    {
        public int PhotoIndex { get; set; }
        public string PhotoSide { get; set; } = string.Empty;
        public string? DetectedText { get; set; }
        public decimal Confidence { get; set; }
        public Dictionary<string, string> DetectedFeatures { get; set; } = new();
        public string? ThumbnailUrl { get; set; }
        public string? FileName { get; set; }
        public decimal AnalysisConfidence { get; set; }
        public int ProcessingTimeMs { get; set; }
    }
}
