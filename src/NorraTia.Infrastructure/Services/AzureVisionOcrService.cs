using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using Azure;
using Azure.AI.Vision.ImageAnalysis;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for extracting text from images using Azure Computer Vision OCR.
/// Used primarily for manufacturer plate text extraction from bottom views.
/// </summary>
public class AzureVisionOcrService
{
    private readonly ImageAnalysisClient _client;
    private readonly IStorageService _storageService;
    private readonly ILogger<AzureVisionOcrService> _logger;

    public AzureVisionOcrService(
        ImageAnalysisClient client,
        IStorageService storageService,
        ILogger<AzureVisionOcrService> logger)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Extract text from an image URL using Azure Computer Vision OCR
    /// </summary>
    /// <param name="imageUrl">URL of the image to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>OCR result containing extracted text and confidence</returns>
    public async Task<OcrResult?> ExtractTextAsync(string imageUrl, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting OCR text extraction for image: {ImageUrl}", imageUrl);

            // Download image bytes
            byte[]? imageData = await DownloadImageAsync(imageUrl, cancellationToken);
            if (imageData == null)
            {
                _logger.LogError("Failed to download image for OCR: {ImageUrl}", imageUrl);
                return null;
            }

            // Analyze image with OCR (Read API)
            var visualFeatures = VisualFeatures.Read;
            
            var options = new ImageAnalysisOptions
            {
                Language = "en"
            };

            // Pass cancellationToken so the HTTP request is cancelled with the operation
            var response = await _client.AnalyzeAsync(
                BinaryData.FromBytes(imageData), 
                visualFeatures, 
                options,
                cancellationToken);

            stopwatch.Stop();

            // Extract text from OCR result
            var extractedLines = new List<string>();
            string fullText = string.Empty;

            if (response.Value.Read?.Blocks != null)
            {
                foreach (var block in response.Value.Read.Blocks)
                {
                    foreach (var line in block.Lines)
                    {
                        extractedLines.Add(line.Text);
                    }
                }

                fullText = string.Join("\n", extractedLines);
            }

            var result = new OcrResult
            {
                Text = fullText,
                Lines = extractedLines,
                ConfidenceLevel = CalculateAverageConfidence(response.Value.Read),
                ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds,
                Success = extractedLines.Count > 0
            };

            _logger.LogInformation(
                "OCR extraction completed in {ElapsedMs}ms - Extracted {LineCount} lines, Confidence: {Confidence:F2}%",
                stopwatch.ElapsedMilliseconds,
                extractedLines.Count,
                result.ConfidenceLevel * 100);

            if (extractedLines.Count > 0)
            {
                _logger.LogInformation(
                    "OCR Extracted Text:\n{ExtractedText}",
                    string.Join("\n  ", extractedLines.Select(line => $"- {line}")));
            }

            return result;
        }
        catch (RequestFailedException ex)
        {
            stopwatch.Stop();
            _logger.LogError(
                ex,
                "Azure Vision OCR request failed after {ElapsedMs}ms - Status: {Status}, Error: {ErrorCode}",
                stopwatch.ElapsedMilliseconds,
                ex.Status,
                ex.ErrorCode);

            return new OcrResult
            {
                Text = string.Empty,
                Lines = new List<string>(),
                ConfidenceLevel = 0,
                ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds,
                Success = false,
                ErrorMessage = $"OCR failed: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(
                ex,
                "Unexpected error during OCR extraction after {ElapsedMs}ms",
                stopwatch.ElapsedMilliseconds);

            return new OcrResult
            {
                Text = string.Empty,
                Lines = new List<string>(),
                ConfidenceLevel = 0,
                ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds,
                Success = false,
                ErrorMessage = $"OCR error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Extract text from an image byte array using Azure Computer Vision OCR
    /// </summary>
    /// <param name="imageData">Image byte array</param>
    /// <param name="imageName">Name of the image for logging</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>OCR result containing extracted text and confidence</returns>
    public async Task<OcrResult?> ExtractTextFromBytesAsync(byte[] imageData, string imageName, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting OCR text extraction for image: {ImageName} (from byte[] data)", imageName);

            // Analyze image with OCR (Read API)
            var visualFeatures = VisualFeatures.Read;
            
            var options = new ImageAnalysisOptions
            {
                Language = "en"
            };

            // Pass cancellationToken so the HTTP request is cancelled with the operation
            var response = await _client.AnalyzeAsync(
                BinaryData.FromBytes(imageData), 
                visualFeatures, 
                options,
                cancellationToken);

            stopwatch.Stop();

            // Extract text from OCR result
            var extractedLines = new List<string>();
            string fullText = string.Empty;

            if (response.Value.Read?.Blocks != null)
            {
                foreach (var block in response.Value.Read.Blocks)
                {
                    foreach (var line in block.Lines)
                    {
                        extractedLines.Add(line.Text);
                    }
                }

                fullText = string.Join("\n", extractedLines);
            }

            var result = new OcrResult
            {
                Text = fullText,
                Lines = extractedLines,
                ConfidenceLevel = CalculateAverageConfidence(response.Value.Read),
                ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds,
                Success = extractedLines.Count > 0
            };

            _logger.LogInformation(
                "OCR extraction completed in {ElapsedMs}ms - Extracted {LineCount} lines, Confidence: {Confidence:F2}%",
                stopwatch.ElapsedMilliseconds,
                extractedLines.Count,
                result.ConfidenceLevel * 100);

            if (extractedLines.Count > 0)
            {
                _logger.LogInformation(
                    "OCR Extracted Text:\n{ExtractedText}",
                    string.Join("\n  ", extractedLines.Select(line => $"- {line}")));
            }

            return result;
        }
        catch (RequestFailedException ex)
        {
            stopwatch.Stop();
            _logger.LogError(
                ex,
                "Azure Vision OCR request failed after {ElapsedMs}ms - Status: {Status}, Error: {ErrorCode}",
                stopwatch.ElapsedMilliseconds,
                ex.Status,
                ex.ErrorCode);

            return new OcrResult
            {
                Text = string.Empty,
                Lines = new List<string>(),
                ConfidenceLevel = 0,
                ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds,
                Success = false,
                ErrorMessage = $"OCR failed: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(
                ex,
                "Unexpected error during OCR extraction after {ElapsedMs}ms",
                stopwatch.ElapsedMilliseconds);

            return new OcrResult
            {
                Text = string.Empty,
                Lines = new List<string>(),
                ConfidenceLevel = 0,
                ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds,
                Success = false,
                ErrorMessage = $"OCR error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Extract text from multiple images in batch
    /// </summary>
    /// <param name="imageUrls">List of image URLs to analyze</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary mapping image URLs to OCR results</returns>
    public async Task<Dictionary<string, OcrResult>> ExtractTextBatchAsync(
        IEnumerable<string> imageUrls,
        CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<string, OcrResult>();

        foreach (var imageUrl in imageUrls)
        {
            var result = await ExtractTextAsync(imageUrl, cancellationToken);
            if (result != null)
            {
                results[imageUrl] = result;
            }
        }

        return results;
    }

    /// <summary>
    /// Identify and extract manufacturer-specific text from a bottom view image
    /// Focuses on DCC diagrams, wiring labels, and manufacturer marks
    /// </summary>
    /// <param name="bottomViewImageUrl">URL of the bottom view image</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Manufacturer-relevant text lines, or null if none were found</returns>
    public async Task<string?> GetManufacturerPlateHintsAsync(
        string bottomViewImageUrl,
        CancellationToken cancellationToken = default)
    {
        var ocrResult = await ExtractTextAsync(bottomViewImageUrl, cancellationToken);

        if (ocrResult == null || !ocrResult.Success || string.IsNullOrEmpty(ocrResult.Text))
        {
            return null;
        }

        // Filter and format text that is likely to contain manufacturer info
        var hints = new List<string>
        {
            "OCR extracted from bottom view:"
        };

        foreach (var line in ocrResult.Lines)
        {
            if (IsManufacturerRelevant(line))
            {
                hints.Add($"- {line}");
            }
        }

        return hints.Count > 1 ? string.Join("\n", hints) : null;
    }

    /// <summary>
    /// Download image from URL to byte array. Handles both external URLs and internal /uploads/ paths.
    /// </summary>
    private async Task<byte[]?> DownloadImageAsync(string imageUrl, CancellationToken cancellationToken)
    {
        try
        {
            // Check if this is an internal storage path (starts with /uploads/ or uploads/)
            if (imageUrl.StartsWith("/uploads/") || imageUrl.StartsWith("uploads/"))
            {
                var stream = await _storageService.DownloadFileAsync(imageUrl);
                using var memoryStream = new MemoryStream();
                await stream.CopyToAsync(memoryStream, cancellationToken);
                return memoryStream.ToArray();
            }

            // If it's a valid external URL
            if (imageUrl.StartsWith("http://") || imageUrl.StartsWith("https://"))
            {
                using var httpClient = new HttpClient();
                return await httpClient.GetByteArrayAsync(imageUrl, cancellationToken);
            }

            // Check if it's a local file path (fallback for legacy)
            if (File.Exists(imageUrl))
            {
                return await File.ReadAllBytesAsync(imageUrl, cancellationToken);
            }

            _logger.LogWarning("Unsupported image URL format for OCR: {ImageUrl}", imageUrl);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download image for OCR: {ImageUrl}", imageUrl);
            return null;
        }
    }

    /// <summary>
    /// Calculate average confidence across all detected text
    /// </summary>
    private decimal CalculateAverageConfidence(ReadResult? readResult)
    {
        if (readResult?.Blocks == null || readResult.Blocks.Count == 0)
        {
            return 0;
        }

        var allWords = readResult.Blocks
            .SelectMany(block => block.Lines)
            .SelectMany(line => line.Words)
            .ToList();

        if (allWords.Count == 0)
        {
            return 0;
        }

        return (decimal)allWords.Average(word => word.Confidence);
    }

    /// <summary>
    /// Determine if extracted text is relevant for manufacturer identification
    /// </summary>
    private bool IsManufacturerRelevant(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var upperText = text.ToUpperInvariant();

        // Manufacturer keywords
        var relevantKeywords = new[]
        {
            "ATHEARN", "WALTHERS", "BACHMANN", "ATLAS", "KATO", "RAPIDO",
            "BROADWAY LIMITED", "BLI", "INTERMOUNTAIN", "BOWSER", "EXACTRAIL",
            "TANGENT", "MOLOCO", "SCALETRAINS", "FOX VALLEY", "MICRO-TRAINS",
            "RIVAROSSI", "LIMA", "ROCO", "FLEISCHMANN", "PIKO", "MARKLIN",
            "TOMIX", "MICROACE", "GREENMAX"
        };

        // Check for manufacturer keywords
        foreach (var keyword in relevantKeywords)
        {
            if (upperText.Contains(keyword))
            {
                return true;
            }
        }

        // Check for model number patterns
        if (Regex.IsMatch(text, @"[A-Z]{0,3}\d{3,6}"))
        {
            return true;
        }

        // Check for UPC codes
        if (Regex.IsMatch(text, @"\d{12,13}"))
        {
            return true;
        }

        // Check for scale indicators
        foreach (var scale in new[] { "HO", "N", "O", "S", "Z", "G", "1:87", "1:160" })
        {
            if (Regex.IsMatch(upperText, $@"(?<![A-Z0-9]){Regex.Escape(scale)}(?![A-Z0-9])"))
            {
                return true;
            }
        }

        // Check for manufacturer-specific terms
        var manufacturerTerms = new[]
        {
            "DCC", "SOUND", "DECODER", "MOTOR", "MADE IN", "PATENT", "COPYRIGHT",
            "CHINA", "USA", "JAPAN", "GERMANY", "MODEL", "LOT", "DATE"
        };

        foreach (var term in manufacturerTerms)
        {
            if (upperText.Contains(term))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Result of OCR text extraction operation
/// </summary>
public class OcrResult
{
    /// <summary>Full extracted text as a single string</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Individual text lines extracted from the image</summary>
    public List<string> Lines { get; set; } = new();

    /// <summary>Average confidence score (0-1) across all detected text</summary>
    public decimal ConfidenceLevel { get; set; }

    /// <summary>Time taken to process in milliseconds</summary>
    public int ProcessingTimeMs { get; set; }

    /// <summary>Whether the OCR operation was successful</summary>
    public bool Success { get; set; }

    /// <summary>Error message if operation failed</summary>
    public string? ErrorMessage { get; set; }
}
