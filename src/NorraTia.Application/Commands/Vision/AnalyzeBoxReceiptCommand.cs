/*
 * Turns a photo of a product box or a purchase receipt into structured product fields by asking a
 * vision service to answer a JSON-shaped prompt. The handler sets the tenant, checks the
 * organization's AI analysis quota, picks a prompt from the scan type, sends the image as a JPEG
 * data URL and then parses the reply. Parsing reads the span from the first to the last brace as
 * JSON through GetStringProperty. If that JSON is malformed, ExtractFromText falls back to keyword
 * regexes over the raw text. Every failure path, thrown exceptions included, comes back as a
 * failed Result instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Vision;

/// <summary>
/// Command to analyze a box or receipt photo to extract product information
/// </summary>
public class AnalyzeBoxReceiptCommand : ICommand<Result<BoxReceiptAnalysisResult>>, ITrackedCommand
{
    /// <summary>
    /// The tenant whose quota is checked. It becomes the current tenant before the vision call.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>ITrackedCommand: operation code for subscription tracking.</summary>
    public string OperationCode => "AI_BOX_RECEIPT";

    /// <summary>
    /// The raw image bytes, always sent labelled as JPEG whatever their real format. An empty array
    /// still produces a data URL, just with no payload.
    /// </summary>
    public byte[] ImageData { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Only the exact, case-sensitive value "Receipt" selects the receipt prompt. Any other value,
    /// this default included, gets the product box prompt.
    /// </summary>
    public string ScanType { get; set; } = "ProductBox";
    public string FileName { get; set; } = string.Empty;
}

/// <summary>
/// Fields stay null when the reply lacks them. Confidence comes from the vision service, not the
/// parsed JSON. ProcessingTimeMs covers the handler's run from its start until parsing finishes.
/// </summary>
public class BoxReceiptAnalysisResult
{
    public string? ProductName { get; set; }
    public string? Manufacturer { get; set; }
    public string? CatalogNumber { get; set; }
    public string? UPC { get; set; }
    public string? Scale { get; set; }
    public string? RoadName { get; set; }
    public string? RoadNumber { get; set; }
    public decimal? Price { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string? StoreName { get; set; }
    public double Confidence { get; set; }
    public string? RawResponse { get; set; }
    public long ProcessingTimeMs { get; set; }
}

public class AnalyzeBoxReceiptCommandHandler : ICommandHandler<AnalyzeBoxReceiptCommand, Result<BoxReceiptAnalysisResult>>
{
    private readonly IVisionService _visionService;
    private readonly ITenantService _tenantService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<AnalyzeBoxReceiptCommandHandler> _logger;

    public AnalyzeBoxReceiptCommandHandler(
        IVisionService visionService,
        ITenantService tenantService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<AnalyzeBoxReceiptCommandHandler> logger)
    {
        _visionService = visionService;
        _tenantService = tenantService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    /// <summary>
    /// Order matters. The tenant is set before the quota check and the vision call, so both run
    /// under the command's organization. The quota is checked before any image is encoded or sent,
    /// so a denied request costs no vision call. The stopwatch starts first, so the recorded time
    /// includes the quota lookup, encoding, the vision round trip and parsing.
    /// </summary>
    public async Task<Result<BoxReceiptAnalysisResult>> HandleAsync(AnalyzeBoxReceiptCommand command, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            _logger.LogInformation("Starting box/receipt analysis for {ScanType} in organization {OrganizationId}",
                command.ScanType, command.OrganizationId);

            // Set the tenant context for the analysis
            _tenantService.SetCurrentTenant(command.OrganizationId);

            // Validate usage quota for AI analyses against subscription plan limits
            var quotaResult = await _subscriptionEnforcement.CanPerformAiAnalysisAsync(
                command.OrganizationId,
                cancellationToken);

            if (!quotaResult.IsAllowed)
            {
                _logger.LogWarning(
                    "AI analysis quota limit reached for organization {OrganizationId}",
                    command.OrganizationId);
                // Uses a generic message when the enforcement service gives no reason.
                return Result<BoxReceiptAnalysisResult>.Failure(
                    quotaResult.DenialReason ?? "You have reached your plan's AI analysis limit");
            }

            // Build the appropriate prompt based on scan type
            var prompt = command.ScanType == "Receipt"
                ? BuildReceiptPrompt()
                : BuildProductBoxPrompt();

            // Convert image bytes to base64
            var base64Image = Convert.ToBase64String(command.ImageData);
            var imageDataUrl = $"data:image/jpeg;base64,{base64Image}";

            // Send to vision service
            var visionResult = await _visionService.AnalyzeImageWithPromptAsync(
                imageDataUrl,
                prompt,
                cancellationToken);

            // A null result and an empty reply both count as no analysis, and nothing is parsed.
            if (visionResult == null || string.IsNullOrEmpty(visionResult.RawResponse))
            {
                return Result<BoxReceiptAnalysisResult>.Failure("Vision analysis returned no results");
            }

            // Parse the response
            var analysisResult = ParseAnalysisResponse(visionResult.RawResponse, command.ScanType);
            analysisResult.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
            analysisResult.RawResponse = visionResult.RawResponse;
            // Logged below as a percentage: 0.87 is multiplied by 100 and formatted with no
            // decimals, giving 87.
            analysisResult.Confidence = (double)visionResult.Confidence;

            _logger.LogInformation(
                "Box/receipt analysis complete for {ScanType}. Manufacturer: {Manufacturer}, Catalog: {Catalog}, Confidence: {Confidence}%",
                command.ScanType, analysisResult.Manufacturer, analysisResult.CatalogNumber, (analysisResult.Confidence * 100).ToString("F0"));

            return Result<BoxReceiptAnalysisResult>.Success(analysisResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error analyzing box/receipt image");
            // This catch also takes cancellation and any non-JSON error from parsing, so callers
            // get a failed Result carrying the exception message instead of an exception.
            return Result<BoxReceiptAnalysisResult>.Failure($"Analysis failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The JSON keys named in this prompt are the ones ParseAnalysisResponse reads. msrp is this
    /// prompt's only price key, and the parser uses it when no price key is present.
    /// </summary>
    private static string BuildProductBoxPrompt()
    {
        return @"Analyze this model railroad product box image and extract all visible product information.

Return a JSON object with these fields (use null for fields you cannot determine):
{
    ""productName"": ""Full product name as shown on box"",
    ""manufacturer"": ""Brand name (e.g., Athearn, Walthers, Kato, Atlas, Broadway Limited)"",
    ""catalogNumber"": ""Manufacturer's catalog/item number"",
    ""upc"": ""UPC barcode number if visible"",
    ""scale"": ""Model scale (e.g., HO, N, O, G, Z)"",
    ""roadName"": ""Railroad company name (e.g., Union Pacific, BNSF, Santa Fe)"",
    ""roadNumber"": ""Equipment number on the model"",
    ""msrp"": ""Suggested retail price if shown"",
    ""productType"": ""Type of item (e.g., Locomotive, Boxcar, Passenger Car, Track)"",
    ""description"": ""Any additional description text""
}

Focus on accuracy. If text is unclear or partially visible, indicate uncertainty by lowering confidence.
Common manufacturer prefixes: ATH (Athearn), WAL/WH (Walthers), KAT (Kato), ATL (Atlas), BLI (Broadway Limited), MTL (Micro-Trains), RAP (Rapido), BAC (Bachmann), SXT (ScaleTrains).";
    }

    /// <summary>
    /// This prompt asks for both price and total. The parser prefers price and uses total only when
    /// price and msrp are both absent.
    /// </summary>
    private static string BuildReceiptPrompt()
    {
        return @"Analyze this purchase receipt and extract model railroad product purchase information.

Return a JSON object with these fields (use null for fields you cannot determine):
{
    ""productName"": ""Product name/description from receipt"",
    ""manufacturer"": ""Brand if identifiable from product name"",
    ""catalogNumber"": ""SKU or item number from receipt"",
    ""upc"": ""UPC if printed on receipt"",
    ""price"": ""Purchase price (number only, no currency symbol)"",
    ""purchaseDate"": ""Date of purchase in YYYY-MM-DD format"",
    ""storeName"": ""Store or retailer name"",
    ""quantity"": ""Number of items if more than 1"",
    ""subtotal"": ""Subtotal before tax"",
    ""tax"": ""Tax amount"",
    ""total"": ""Total amount paid""
}

Focus on model railroad related items. If the receipt contains multiple items, extract the most relevant model train item.
Common retailers: Walthers, Model Train Stuff, TrainWorld, Hobbytown, local hobby shops.";
    }

    /// <summary>
    /// Returns a result with only the parsed fields set; the caller adds timing, raw text and
    /// confidence. When the reply contains no brace pair, no fallback runs and every field stays
    /// null. Only a JsonException from malformed JSON triggers ExtractFromText.
    /// </summary>
    private BoxReceiptAnalysisResult ParseAnalysisResponse(string rawResponse, string scanType)
    {
        var result = new BoxReceiptAnalysisResult();

        try
        {
            // Try to extract JSON from the response
            var jsonMatch = Regex.Match(rawResponse, @"\{[\s\S]*\}", RegexOptions.Multiline);
            // The greedy pattern spans from the first { to the last }, so prose or fences around a
            // single object are dropped. For example, 'Here it is: {...} Done' yields just {...}.
            if (jsonMatch.Success)
            {
                var jsonString = jsonMatch.Value;
                // The document is disposed at the end of this block; the values are copied out as
                // strings before that.
                using var jsonDoc = JsonDocument.Parse(jsonString);
                var root = jsonDoc.RootElement;

                result.ProductName = GetStringProperty(root, "productName");
                result.Manufacturer = GetStringProperty(root, "manufacturer");
                result.CatalogNumber = GetStringProperty(root, "catalogNumber");
                result.UPC = GetStringProperty(root, "upc");
                result.Scale = GetStringProperty(root, "scale");
                result.RoadName = GetStringProperty(root, "roadName");
                result.RoadNumber = GetStringProperty(root, "roadNumber");

                // Parse price
                var priceStr = GetStringProperty(root, "price") ?? GetStringProperty(root, "msrp") ?? GetStringProperty(root, "total");
                // Everything except digits and dots is stripped before parsing with the invariant
                // culture, so "$1,299.99" becomes 1299.99. A value with no digits, or with two
                // dots, fails TryParse and leaves Price null.
                if (!string.IsNullOrEmpty(priceStr) && decimal.TryParse(Regex.Replace(priceStr, @"[^\d.]", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
                {
                    result.Price = price;
                }

                // Parse purchase date
                var dateStr = GetStringProperty(root, "purchaseDate");
                // A date that fails to parse leaves PurchaseDate null instead of failing the
                // analysis.
                if (!string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, out var date))
                {
                    result.PurchaseDate = date;
                }

                result.StoreName = GetStringProperty(root, "storeName");
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse JSON from vision response, attempting text extraction");
            // Fallback: try to extract key information from text
            result = ExtractFromText(rawResponse, scanType);
        }

        return result;
    }

    /// <summary>
    /// Each field is taken from the first match of its own case-insensitive pattern, independently
    /// of the others. Only manufacturer, catalog number, UPC, scale and price can be recovered this
    /// way.
    /// </summary>
    private BoxReceiptAnalysisResult ExtractFromText(string text, string scanType)
    {
        var result = new BoxReceiptAnalysisResult();

        // Common manufacturer patterns
        var manufacturerMatch = Regex.Match(text, @"(?:manufacturer|brand)[:\s]*([A-Za-z\s]+)", RegexOptions.IgnoreCase);
        if (manufacturerMatch.Success)
        {
            // The capture runs over letters and whitespace, line breaks included, until the first
            // other character. Trimming removes the trailing break, so "Brand: Acme\n12" gives
            // Acme.
            result.Manufacturer = manufacturerMatch.Groups[1].Value.Trim();
        }

        // Catalog/SKU patterns
        var catalogMatch = Regex.Match(text, @"(?:catalog|item|sku|product)[#:\s]*([A-Z0-9\-]+)", RegexOptions.IgnoreCase);
        // Takes the first run of letters, digits and hyphens after one of the keywords; "SKU#
        // 12-345" gives 12-345.
        if (catalogMatch.Success)
        {
            result.CatalogNumber = catalogMatch.Groups[1].Value.Trim();
        }

        // UPC pattern (12-13 digits)
        var upcMatch = Regex.Match(text, @"(?:UPC|barcode)[:\s]*(\d{12,13})", RegexOptions.IgnoreCase);
        // Needs 12 or 13 consecutive digits right after the keyword and separator. A code with
        // spaces or fewer digits is not captured.
        if (upcMatch.Success)
        {
            result.UPC = upcMatch.Groups[1].Value;
        }

        // Scale pattern
        var scaleMatch = Regex.Match(text, @"\b(HO|N|O|G|Z|S|TT)\s*(?:scale|gauge)?\b", RegexOptions.IgnoreCase);
        // The earliest listed scale code standing alone as a word wins and is upper-cased, so "ho
        // gauge" gives HO.
        if (scaleMatch.Success)
        {
            result.Scale = scaleMatch.Groups[1].Value.ToUpper();
        }

        // Price pattern
        var priceMatch = Regex.Match(text, @"\$(\d+\.?\d*)", RegexOptions.IgnoreCase);
        // Takes the first dollar amount in the text, so "$24.99" gives 24.99.
        if (priceMatch.Success && decimal.TryParse(priceMatch.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
        {
            result.Price = price;
        }

        return result;
    }

    /// <summary>
    /// Returns string values as they are and numbers as their raw JSON text, so 24.99 becomes
    /// "24.99" and numeric replies still reach the price parser. A missing key, a JSON null, a
    /// boolean, an array or an object yields null.
    /// </summary>
    private static string? GetStringProperty(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var property))
        {
            if (property.ValueKind == JsonValueKind.String)
            {
                return property.GetString();
            }
            if (property.ValueKind == JsonValueKind.Number)
            {
                return property.GetRawText();
            }
        }
        return null;
    }
}
