/*
 * Sends photos of model railroad equipment to an Azure OpenAI chat deployment and maps the JSON
 * answers into VisionAnalysisDto and VisionAnalysisResult objects. Each image is turned into
 * bytes, re-encoded to JPEG if its extension is unsupported, and packed into one user message
 * after prompts and a strict JSON schema. These come from the prompt service or from built-in
 * fallbacks. The position-aware path first runs small per-photo hint requests and appends their
 * text to the prompt. Parsing then fills a missing reporting mark from the road-name cache,
 * normalizes the values, optionally validates them and prices the tokens. Fields hold only
 * injected services and settings.
 */
using Azure.AI.OpenAI;
using Microsoft.Extensions.Logging;
using OpenAI.Chat;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Vision;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using IVisionAnalysisService = NorraTia.Application.Interfaces.IVisionAnalysisService;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using System;
using System.Collections.Generic;
using System.ClientModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Azure OpenAI GPT-4o implementation of vision service
/// Uses GPT-4o (omni) model with structured outputs for rolling stock analysis
/// Handles multi-image context with position-labeled views, validation, and conflict resolution
/// </summary>
public class GPT4oVisionService : IVisionService, IVisionAnalysisService
{
    /// <summary>
    /// Supplies the chat client for every model request; GetChatClient is called per request with
    /// the deployment name, so no chat client is cached on the instance.
    /// </summary>
    private readonly AzureOpenAIClient _client;
    /// <summary>
    /// Prompt source for the system prompt, the user prompts, the response schema and the hints
    /// prompt, each looked up under the "GPT4o" group with its own key.
    /// </summary>
    private readonly IVisionPromptService _promptService;
    /// <summary>
    /// Used both to read stored images (relative upload paths and Azure storage hosts) and to
    /// upload photos before interface-level analysis.
    /// </summary>
    private readonly IStorageService _storageService;
    /// <summary>
    /// Only read by the interface methods, which take the current tenant id as the owner of
    /// uploaded photos.
    /// </summary>
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Consulted by ParseResponse only, to turn a road name into a reporting mark when the model
    /// gave none.
    /// </summary>
    private readonly IRoadNameReportingMarkCache _reportingMarkCache;
    /// <summary>
    /// When null, ParseResponse skips ValidateAndFix entirely and returns the normalized DTO as is.
    /// </summary>
    private readonly VisionAnalysisValidator? _validator;
    private readonly ILogger<GPT4oVisionService> _logger;
    /// <summary>
    /// Passed both to GetChatClient and to the chat option helpers, so changing it changes the
    /// target deployment for every request this class makes.
    /// </summary>
    private readonly string _deploymentName;
    private readonly string _apiVersion;

    // Token cost rates (USD per 1K tokens)
    private static readonly decimal InputTokenCostPer1K = 0.0025m;
    /// <summary>
    /// CalculateCost multiplies thousands of tokens by these rates; for 1,000 input and 500 output
    /// tokens that gives 0.0025 + 0.0050 = 0.0075 USD.
    /// </summary>
    private static readonly decimal OutputTokenCostPer1K = 0.0100m;

    /// <summary>
    /// Display name of the vision provider
    /// </summary>
    public string ProviderName => "Azure OpenAI GPT-4o";

    /// <summary>
    /// Maximum number of images sent in one request
    /// </summary>
    public int MaxImagesPerBatch => 10;

    /// <summary>
    /// GPT-4o supports JSON schema structured outputs
    /// </summary>
    public bool SupportsStructuredOutputs => true;

    /// <summary>
    /// GPT-4o can analyze several images in one context
    /// </summary>
    public bool SupportsMultiImageContext => true;

    /// <summary>
    /// All service arguments except the validator are required and throw ArgumentNullException when
    /// null; the deployment name defaults to "gpt-4o" when not supplied.
    /// </summary>
    public GPT4oVisionService(
        AzureOpenAIClient client,
        IVisionPromptService promptService,
        IStorageService storageService,
        ITenantService tenantService,
        IRoadNameReportingMarkCache reportingMarkCache,
        ILogger<GPT4oVisionService> logger,
        string deploymentName = "gpt-4o",
        string apiVersion = "2024-08-01-preview",
        VisionAnalysisValidator? validator = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _promptService = promptService ?? throw new ArgumentNullException(nameof(promptService));
        _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
        _tenantService = tenantService ?? throw new ArgumentNullException(nameof(tenantService));
        _reportingMarkCache = reportingMarkCache ?? throw new ArgumentNullException(nameof(reportingMarkCache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _validator = validator; // Optional - validation is disabled if not provided
        _deploymentName = deploymentName;
        _apiVersion = apiVersion;
    }

    /// <summary>
    /// Extract vision hints from priority railroad marking photos
    /// BaseProductId and ReportingMark extraction from marking and equipment views
    /// Provides focused extraction without full specification analysis
    /// Uses 500 max tokens for cost efficiency
    /// </summary>
    public async Task<VisionHintsDto?> ExtractVisionHintsAsync(
        byte[] imageData,
        string fileName,
        Domain.Enums.PhotoPosition position,
        CancellationToken cancellationToken = default)
    {
        // Delegate to AnalyzeSingleImageForHints (focuses on railroad and manufacturer text extraction)
        // Sends clean original photo to Vision AI (no enhancement/alteration)
        return await AnalyzeSingleImageForHints(imageData, fileName, position, cancellationToken);
    }

    /// <summary>
    /// Analyze rolling stock image using GPT-4o vision capabilities
    /// </summary>
    public async Task<VisionAnalysisDto?> AnalyzeRollingStockImageAsync(string imageUrl, CancellationToken cancellationToken = default)
    {
        // Wraps the single URL in a one-element array so it goes through the URL batch overload,
        // inheriting its schema, retry and failure-result handling; an empty or failed download
        // therefore yields null, while a model or parsing failure yields a zero-confidence failure
        // DTO.
        return await AnalyzeMultipleImagesAsync(new[] { imageUrl }, cancellationToken);
    }

    /// <summary>
    /// Analyze image with custom prompt for any use case (e.g., AI tag generation for CustomLabel)
    /// Returns raw JSON response that can be parsed by caller
    /// </summary>
    public async Task<VisionAnalysisDto?> AnalyzeImageWithPromptAsync(
        string imageUrl,
        string prompt,
        CancellationToken cancellationToken = default)
    {
        // Started before any download so ProcessingTimeMs covers fetching, conversion and the
        // model call, not just the request.
        var stopwatch = Stopwatch.StartNew();

        // Every failure inside this block, including bad base64 or an empty model reply, is logged
        // and turned into a null return rather than a failure DTO.
        try
        {
            _logger.LogInformation("Starting custom prompt vision analysis");

            // Download image
            byte[]? imageData;
            // Data URLs carry the image inline; everything after the first comma is treated as
            // base64 and the media type before it is ignored, so the MIME type sent later comes
            // from the file name instead.
            if (imageUrl.StartsWith("data:"))
            {
                // Handle data URLs
                var commaIndex = imageUrl.IndexOf(",", StringComparison.Ordinal);
                // A data URL always has text before any comma, so IndexOf returning -1 (no comma
                // at all) is the only case that reaches the error branch.
                if (commaIndex > 0)
                {
                    // Convert.FromBase64String throws FormatException on malformed input, which
                    // the outer catch turns into a null result.
                    imageData = Convert.FromBase64String(imageUrl.Substring(commaIndex + 1));
                }
                else
                {
                    _logger.LogError("Invalid data URL format");
                    return null;
                }
            }
            else
            {
                // Non-data URLs use the same resolver as the batch paths: storage service, HTTP,
                // or local file, returning null on any failure.
                imageData = await DownloadImageAsync(imageUrl, cancellationToken);
            }

            // Covers both a failed download (null) and an empty payload, such as a data URL with
            // nothing after the comma.
            if (imageData == null || imageData.Length == 0)
            {
                _logger.LogError("Failed to get image data for custom prompt analysis");
                return null;
            }

            // The name is only used to pick a format: ConvertToSupportedFormat and MimeFor read
            // its extension to decide on conversion and on the MIME type.
            var imageFileName = Path.GetFileName(imageUrl) ?? "image.jpg";
            // Extensions outside JPEG, PNG, GIF and WebP are re-encoded to JPEG here before being
            // attached to the message.
            var (processedImageData, processedFileName) = ConvertToSupportedFormat(imageData, imageFileName);

            // Build messages with custom prompt
            var messages = new List<ChatMessage>
            {
                new SystemChatMessage("You are an expert at analyzing images and extracting structured information. Return your analysis in the exact JSON format requested."),
                new UserChatMessage(
                    ChatMessageContentPart.CreateTextPart(prompt),
                    ChatMessageContentPart.CreateImagePart(BinaryData.FromBytes(processedImageData), MimeFor(processedFileName))
                )
            };

            // Execute GPT-4o request with JSON mode
            var chatClient = _client.GetChatClient(_deploymentName);
            // No JSON schema is passed on this path, so the shape of the answer is fixed only by
            // the caller's prompt text; temperature 0.3 and a 2,000-token output cap apply.
            var chatOptions = NorraTia.Application.Common.AzureOpenAIHelper.CreateJsonChatOptions(
                _deploymentName,
                temperature: 0.3f,
                maxOutputTokens: 2000
            );

            // Transient failures are retried inside ExecuteWithRetryAsync; once retries are used
            // up the exception reaches the catch below and the method returns null.
            var response = await ExecuteWithRetryAsync(async () =>
            {
                return await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken);
            }, cancellationToken);

            // Stopped before parsing so the reported time covers only download, conversion and the
            // model round trip.
            stopwatch.Stop();

            // The DTO built from this completion carries a fixed 0.85 confidence instead of one
            // read from the answer, and keeps the raw text in RawResponse for the caller to parse.
            var completion = response.Value;
            // Reads only the first content part; an empty content list throws here and ends in the
            // catch, producing null.
            var rawJson = completion.Content[0].Text;

            // Return simple DTO with raw JSON (caller will parse it)
            var result = new VisionAnalysisDto
            {
                Confidence = 0.85m, // High confidence for tag parsing
                RawResponse = rawJson,
                ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds,
                InputTokens = completion.Usage.InputTokenCount,
                OutputTokens = completion.Usage.OutputTokenCount,
                TotalTokens = completion.Usage.TotalTokenCount,
                EstimatedCostUsd = CalculateCost(completion.Usage.InputTokenCount, completion.Usage.OutputTokenCount)
            };

            // Cost is logged with four decimals, since a single call usually costs well under one
            // cent at the configured rates.
            _logger.LogInformation(
                "Custom prompt analysis completed in {ElapsedMs}ms - Tokens: {Tokens}, Cost: ${Cost:F4}",
                stopwatch.ElapsedMilliseconds, result.TotalTokens, result.EstimatedCostUsd);

            return result;
        }
        catch (Exception ex)
        {
            // Stopped again so the error log reports how long the attempt ran before failing.
            stopwatch.Stop();
            _logger.LogError(ex, "Custom prompt vision analysis failed after {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
            // Unlike the batch overloads, which return a zero-confidence failure DTO, this method
            // signals every failure with null.
            return null;
        }
    }

    /// <summary>
    /// Analyze multiple images with shared context (passed as URLs)
    /// Database-driven prompt configuration with fallback hardcoded prompts
    /// </summary>
    public async Task<VisionAnalysisDto?> AnalyzeMultipleImagesAsync(
        IEnumerable<string> imageUrls,
        CancellationToken cancellationToken = default)
    {
        // Timing starts before prompt loading and downloads, so ProcessingTimeMs includes
        // prompt-service lookups as well as the model call.
        var stopwatch = Stopwatch.StartNew();
        // Materialized once so the count check, truncation and error logging all see the same list
        // even if the source is a lazy sequence.
        var imageList = imageUrls.ToList();

        try
        {
            _logger.LogInformation("Starting GPT-4o vision analysis for {ImageCount} images", imageList.Count);

            // An empty input returns null, whereas failures later in the method return a failure
            // DTO; callers see these two outcomes differently.
            if (imageList.Count == 0)
            {
                _logger.LogWarning("No images provided for analysis");
                return null;
            }

            // Requests are capped at MaxImagesPerBatch; with 12 URLs the first 10 are kept in
            // input order and the last 2 are dropped after this warning.
            if (imageList.Count > MaxImagesPerBatch)
            {
                _logger.LogWarning("Image count {Count} exceeds maximum {Max}, taking first {Max}",
                    imageList.Count, MaxImagesPerBatch, MaxImagesPerBatch);
                imageList = imageList.Take(MaxImagesPerBatch).ToList();
            }

            // Get prompts from database with fallback
            var systemPrompt = await GetSystemPromptAsync(cancellationToken);
            // Loaded after truncation, so the count substituted into the prompt is at most 10 and
            // decides between the single and multiple prompt keys.
            var userPrompt = await GetUserPromptAsync(imageList.Count, cancellationToken);
            // The schema string is embedded in the response format below; strict mode means the
            // model's reply must match it exactly.
            var jsonSchema = await GetJsonSchemaAsync(cancellationToken);

            // Download and convert images to byte arrays, filtering to supported formats
            var imageDataList = new List<(byte[] data, string fileName)>();
            // Downloads run one at a time in input order, so the image order in the request
            // matches the URL order minus any failures.
            foreach (var imageUrl in imageList)
            {
                // A failed or unsupported URL yields null and is skipped; the remaining images are
                // still analysed.
                var imageData = await DownloadImageAsync(imageUrl, cancellationToken);
                if (imageData != null)
                {
                    // The last path segment of the URL becomes the name whose extension drives
                    // format conversion and MIME type selection.
                    var fileName = Path.GetFileName(imageUrl);
                    imageDataList.Add((imageData, fileName));
                }
            }

            // Only when every download failed does the method give up with null instead of sending
            // a prompt with no images.
            if (imageDataList.Count == 0)
            {
                _logger.LogError("Failed to download any images for analysis");
                return null;
            }

            // Build GPT-4o request with all images
            var messages = BuildChatMessages(
                systemPrompt,
                userPrompt,
                imageDataList);

            // Execute GPT-4o request with balanced configuration for better field population
            var chatClient = _client.GetChatClient(_deploymentName);
            // Uses strict JSON schema output: the null argument is the format description and true
            // turns on strict matching, which is why the fallback schema marks every property as
            // required and forbids extra ones. Temperature 0.4 and 4,096 output tokens leave room
            // for the full object.
            var chatOptions = NorraTia.Application.Common.AzureOpenAIHelper.CreateChatOptions(
                _deploymentName,
                temperature: 0.4f, // Slightly higher to encourage more thorough analysis
                maxTokens: 4096, // Allows a complete JSON response for the full schema
                responseFormat: ChatResponseFormat.CreateJsonSchemaFormat(
                    "rolling_stock_analysis",
                    BinaryData.FromString(jsonSchema),
                    null,
                    true));

            // The lambda re-invokes the same message list and options on each retry, so a retried
            // request is identical to the first.
            var response = await ExecuteWithRetryAsync(async () =>
            {
                return await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken);
            }, cancellationToken);

            // Stopped before parsing, so deserialization, normalization and validation time are
            // not part of ProcessingTimeMs.
            stopwatch.Stop();

            // Parse structured response
            var result = ParseResponse(response, stopwatch.ElapsedMilliseconds);
            // Confidence is logged as the model returned it, on the 0–100 scale the schema
            // defines.
            _logger.LogInformation(
                "GPT-4o analysis completed in {ElapsedMs}ms - Confidence: {Confidence}%, Tokens: {Tokens}, Cost: ${Cost:F4}",
                stopwatch.ElapsedMilliseconds, result.Confidence, result.TotalTokens, result.EstimatedCostUsd);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "GPT-4o vision analysis failed after {ElapsedMs}ms for {ImageCount} images",
                stopwatch.ElapsedMilliseconds, imageList.Count);
            // The failure DTO has confidence 0, IsModelTrain false and a single defect entry, so
            // callers can tell a failed analysis from an empty input.
            return CreateFailureResult(stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Analyze multiple images WITH POSITION CONTEXT
    /// This overload sends position-labeled images to GPT-4o, enabling view-aware analysis
    /// </summary>
    public async Task<VisionAnalysisDto?> AnalyzeMultipleImagesAsync(
        IEnumerable<NorraTia.Application.DTOs.ImageWithMetadata> images,
        CancellationToken cancellationToken = default)
    {
        // Same flow as the URL overload, plus per-image position labels and a hint pre-pass over
        // selected positions before the main request.
        var stopwatch = Stopwatch.StartNew();
        // Materialized once because the list is walked for downloads and again, whole, by the hint
        // pre-pass.
        var imageList = images.ToList();

        try
        {
            _logger.LogInformation("Starting GPT-4o vision analysis for {ImageCount} images WITH POSITION CONTEXT (Phase 1 Enhancement)", imageList.Count);

            // Empty input returns null, while failures after this point return the failure DTO.
            if (imageList.Count == 0)
            {
                _logger.LogWarning("No images provided for analysis");
                return null;
            }

            // Truncation also limits the hint pre-pass, since that pass receives this same
            // truncated list.
            if (imageList.Count > MaxImagesPerBatch)
            {
                _logger.LogWarning("Image count {Count} exceeds maximum {Max}, taking first {Max}",
                    imageList.Count, MaxImagesPerBatch, MaxImagesPerBatch);
                imageList = imageList.Take(MaxImagesPerBatch).ToList();
            }

            // Get prompts from database with fallback
            var systemPrompt = await GetSystemPromptAsync(cancellationToken);
            // The image count here is the requested count after truncation, used to pick the
            // single or multiple user prompt.
            var userPrompt = await GetUserPromptAsync(imageList.Count, cancellationToken);
            var jsonSchema = await GetJsonSchemaAsync(cancellationToken);

            // Download or use provided byte data, convert to supported formats with position labels
            // PERFORMANCE OPTIMIZATION: Use local byte[] data when available (avoids round-trip to Azure Blob)
            var imageDataList = new List<(byte[] data, string fileName, Domain.Enums.PhotoPosition? position)>();
            // Each image keeps its position so BuildChatMessages can print a label and guidance
            // before it.
            foreach (var image in imageList)
            {
                // Bytes already held in memory are preferred; a download only happens when Data is
                // null or empty.
                byte[]? imageData;

                // PERFORMANCE OPTIMIZATION - Use local byte[] data instead of downloading
                if (image.Data != null && image.Data.Length > 0)
                {
                    imageData = image.Data;
                    // The size is logged in whole kilobytes using integer division, so a
                    // 1,500-byte image logs as 1KB.
                    _logger.LogInformation(
                        "Using pre-loaded byte[] data (no download required) - Position: {Position}, Size: {Size}KB",
                        image.Position?.ToString() ?? "None", imageData.Length / 1024);
                }
                else
                {
                    // Fallback: Download from URL if no local data available
                    imageData = await DownloadImageAsync(image.Url, cancellationToken);
                    // Logged whether or not the download succeeded; a null result is filtered out
                    // just below.
                    _logger.LogInformation(
                        "Downloaded image from URL - Position: {Position}",
                        image.Position?.ToString() ?? "None");
                }

                // Images whose bytes could not be obtained are left out, so later positions still
                // get analysed.
                if (imageData != null)
                {
                    // Use original filename for better context preservation
                    var fileName = image.FileName ?? Path.GetFileName(image.Url);
                    // The supplied file name is preferred over the URL segment because only its
                    // extension matters for conversion and MIME type.
                    imageDataList.Add((imageData, fileName, image.Position));
                }
            }

            // Reached only when no image produced bytes, in which case no model request is made.
            if (imageDataList.Count == 0)
            {
                _logger.LogError("Failed to download any images for analysis");
                return null;
            }

            // Vision Pre-Analysis: Quick GPT-4o call to extract hints from railroad AND manufacturer marking photos
            var visionHints = await ExtractVisionHintsFromPriorityImages(imageList, cancellationToken);
            // The pre-pass sends extra model requests, one per matched photo with bytes, and their
            // token usage is not added to the result's token or cost figures, which come from the
            // main completion only.
            if (!string.IsNullOrEmpty(visionHints))
            {
                _logger.LogInformation("Vision pre-scan hints extracted successfully - will include in prompt");
            }

            // Build GPT-4o request with all position-labeled images AND vision hints
            var messages = BuildChatMessages(
                systemPrompt,
                userPrompt,
                imageDataList,
            visionHints);

            // Logs the positions in the order images will appear in the message, with "None" for
            // images without a position.
            _logger.LogInformation(
                "Sending {ImageCount} images to GPT-4o with position labels: {Positions}",
                imageDataList.Count,
                string.Join(", ", imageDataList.Select(i => i.position?.ToString() ?? "None")));

            // Execute GPT-4o request with JSON schema validation for strict JSON output
            // Temperature 0.4 encourages GPT-4o to populate all applicable fields
            var chatClient = _client.GetChatClient(_deploymentName);
            // Same strict schema settings as the URL overload, so both paths produce replies of
            // the same shape for ParseResponse.
            var chatOptions = NorraTia.Application.Common.AzureOpenAIHelper.CreateChatOptions(
                _deploymentName,
                temperature: 0.4f,
                maxTokens: 4096, // Allows a complete JSON response for the full schema
                responseFormat: ChatResponseFormat.CreateJsonSchemaFormat(
                    "rolling_stock_analysis",
                    BinaryData.FromString(jsonSchema),
                    null,
                    true));

            // Only the main request is retried; the hint requests in the pre-pass are not wrapped
            // in ExecuteWithRetryAsync.
            var response = await ExecuteWithRetryAsync(async () =>
            {
                return await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken);
            }, cancellationToken);

            stopwatch.Stop();

            // Parse structured response
            var result = ParseResponse(response, stopwatch.ElapsedMilliseconds);
            _logger.LogInformation(
                "GPT-4o position-aware analysis completed in {ElapsedMs}ms - Confidence: {Confidence}%, Tokens: {Tokens}, Cost: ${Cost:F4}",
                stopwatch.ElapsedMilliseconds, result.Confidence, result.TotalTokens, result.EstimatedCostUsd);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "GPT-4o position-aware vision analysis failed after {ElapsedMs}ms for {ImageCount} images",
                stopwatch.ElapsedMilliseconds, imageList.Count);
            // Any exception, including one from the hint pre-pass escaping its own handlers, ends
            // here with the zero-confidence failure DTO.
            return CreateFailureResult(stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Get system prompt from database or return fallback
    /// </summary>
    private async Task<string> GetSystemPromptAsync(CancellationToken cancellationToken)
    {
        // Both an exception and an empty value from the prompt service lead to the built-in
        // prompt, so analysis still runs when prompt storage is unavailable.
        try
        {
            // The group and key strings must match the stored prompt rows exactly for the stored
            // text to be used.
            var systemPrompt = await _promptService.GetPromptAsync("GPT4o", "system_prompt");
            // An empty stored prompt counts as missing and falls through to the fallback text.
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                return systemPrompt;
            }
        }
        catch (Exception ex)
        {
            // Only logged as a warning because the fallback below keeps the request usable.
            _logger.LogWarning(ex, "Failed to load system prompt from database, using fallback");
        }

        // FALLBACK: Hardcoded system prompt
        return @"You are an expert AI assistant specializing in model railroad equipment identification and analysis.
Your task is to analyze photographs of model trains and extract detailed, structured information about the equipment.

**Your Expertise:**
- 75+ years of model railroad history (1950-2025)
- All major manufacturers: Athearn, Walthers, Bachmann, Atlas, Kato, Broadway Limited, Rapido, etc.
- Global railroad systems: North American (AAR), European (UIC), Japanese (JNR), and 5 other systems
- All scales: Z, N, HO, S, O, G, and prototype variations
- Equipment types: Steam, diesel, electric locomotives, freight cars, passenger cars, cabooses, maintenance equipment
- Technical details: Trucks, couplers, frames, electrical systems, lighting, interior details, weathering

**Analysis Approach:**
1. Identify the manufacturer from logos, packaging, or model characteristics
2. Determine scale from proportions and details
3. Extract road name, road number, and reporting marks from lettering
4. Identify equipment type and prototype information
5. Assess condition and any modifications
6. Note mechanical details visible (especially from bottom/top views)
7. Extract all visible text and numbers precisely

**Quality Standards:**
- Be precise with numbers and text (road numbers, catalog numbers, dates)
- Use standard railroad terminology (AAR codes, coupler types, truck types)
- Provide confidence estimates based on image clarity
- Note when information is uncertain or partially visible
- Cross-reference details across multiple photos for consistency

**CRITICAL: Handling Missing Information:**
- For string fields: Use exactly ""Not available"" if you cannot see or determine the information from the images
- For number fields: Use 0 if you cannot determine the value
- For boolean fields: Use false as default if you cannot determine true/false
- For array fields: Use empty array [] if no items are visible
- NEVER make up or guess information - only report what you can actually see
- NEVER return null - always provide a value (use ""Not available"" for unknown strings)

Return all findings in the exact JSON schema provided.";
    }

    /// <summary>
    /// Get user prompt from database or return fallback
    /// </summary>
    private async Task<string> GetUserPromptAsync(int imageCount, CancellationToken cancellationToken)
    {
        try
        {
            // One image selects "user_prompt_single" and any other count selects
            // "user_prompt_multiple"; for example 3 images use the multiple key.
            var promptKey = imageCount == 1 ? "user_prompt_single" : "user_prompt_multiple";
            // The stored prompt may contain the {{IMAGE_COUNT}} placeholder, replaced just below.
            var userPrompt = await _promptService.GetPromptAsync("GPT4o", promptKey);
            if (!string.IsNullOrEmpty(userPrompt))
            {
                // Replaces every placeholder occurrence; with 3 images, "Analyze {{IMAGE_COUNT}}
                // photos" becomes "Analyze 3 photos".
                return userPrompt.Replace("{{IMAGE_COUNT}}", imageCount.ToString());
            }
        }
        catch (Exception ex)
        {
            // As with the system prompt, failure to load falls back to the built-in text rather
            // than failing the analysis.
            _logger.LogWarning(ex, "Failed to load user prompt from database, using fallback");
        }

        // FALLBACK: Hardcoded user prompts
        if (imageCount == 1)
        {
            // Single-image fallback; it names no count because only one photo is attached.
            return @"Analyze this model railroad equipment photograph and extract all visible information into the structured format.

Pay special attention to:
- Manufacturer logos or text (on body, frame, or packaging)
- Road name and road number (lettering on sides)
- Reporting marks (e.g., UP 844, ATSF 5704)
- Scale indicators (size proportions, detail level)
- Mechanical components visible (trucks, couplers, frames)
- Condition (mint, excellent, good, fair, poor)
- Any packaging visible (boxes, catalog numbers, UPC codes)

Provide your analysis in the exact JSON schema format.";
        }
        else
        {
            // Interpolated verbatim string: the image count is inserted directly, and doubled
            // quotes produce literal quote marks in the prompt.
            return $@"Analyze these {imageCount} photographs of the SAME model railroad equipment item taken from different angles.

**Photo Positions:**
- End views (A/B): Couplers, end details, road numbers
- Side views (Left/Right): Road name, lettering, livery, windows, doors
- Top view: Roof details, walkways, grab irons, hatches
- Bottom view: Manufacturer info, trucks, couplers, frame, electrical pickups, weight distribution

**Instructions:**
1. Consolidate information across ALL photos - they show the same item from different angles
2. Use the clearest photo for each piece of information
3. Cross-validate findings (e.g., if side view says ""Burlington"", end view should match)
4. Prioritize bottom view for manufacturer and mechanical details
5. If photos conflict, use the most visible/clear information and note lower confidence
6. Combine visible features from all angles into comprehensive lists

Provide your consolidated analysis in the exact JSON schema format.";
        }
    }

    /// <summary>
    /// Get JSON schema from database or return fallback
    /// </summary>
    private async Task<string> GetJsonSchemaAsync(CancellationToken cancellationToken)
    {
        // A stored schema wins over the built-in one; it must follow the same strict-mode rules or
        // the request will be rejected.
        try
        {
            // The database schema is the primary source
            var schema = await _promptService.GetPromptAsync("GPT4o", "response_schema");
            // An empty stored schema counts as missing and is logged before falling through.
            if (!string.IsNullOrEmpty(schema))
            {
                // Logging the length makes it possible to tell which stored schema version was
                // applied without logging the schema itself.
                _logger.LogInformation("Loaded JSON schema from database (length: {Length} chars) - using database version", schema.Length);
                return schema;
            }
            // Reached only when the lookup returned nothing usable; the exception case is logged
            // separately below.
            _logger.LogWarning("JSON schema loaded from database was null or empty - using fallback schema");
        }
        catch (Exception ex)
        {
            // Lookup exceptions are logged and swallowed so the fallback schema can be used.
            _logger.LogWarning(ex, "Failed to load JSON schema from database (exception) - using fallback");
        }

        // FALLBACK: Hardcoded schema - ALL fields required, strict mode compatible (no root-level oneOf/anyOf/allOf)
        _logger.LogWarning("Using FALLBACK JSON schema (all 56 fields required, strict mode compatible)");
        // Strict mode requires every property to appear in "required" and "additionalProperties"
        // to be false, so a new field must be added in both places. Missing values come back as
        // sentinels such as "Not available", 0 or false instead of null.
        return @"{
  ""type"": ""object"",
  ""properties"": {
    ""confidence"": {""type"": ""number"", ""description"": ""Confidence level 0-100"", ""minimum"": 0, ""maximum"": 100},
    ""isModelTrain"": {""type"": ""boolean"", ""description"": ""Confirmed as model train (not prototype)""},
    ""roadName"": {""type"": ""string"", ""description"": ""Railroad company name (e.g., Union Pacific, Burlington). Use 'Not available' if unknown.""},
    ""roadNumber"": {""type"": ""string"", ""description"": ""Equipment number (e.g., 844, 5704). Use 'Not available' if unknown.""},
    ""reportingMark"": {""type"": ""string"", ""description"": ""Official reporting mark (e.g., UP 844, ATSF 5704). Use 'Not available' if unknown.""},
    ""modelType"": {""type"": ""string"", ""description"": ""Equipment type (e.g., GP38-2, F7A, SW7, 50-foot boxcar). Use 'Not available' if unknown.""},
    ""manufacturer"": {""type"": ""string"", ""description"": ""Model manufacturer (e.g., Athearn, Walthers, Bachmann). Use 'Not available' if unknown.""},
    ""scale"": {""type"": ""string"", ""description"": ""Model scale (Z, N, HO, S, O, G, 1:87, 1:160, etc.). Use 'Not available' if unknown.""},
    ""era"": {""type"": ""string"", ""description"": ""Time period or era (1950s, Transition Era, Modern). Use 'Not available' if unknown.""},
    ""aarType"": {""type"": ""string"", ""description"": ""AAR/mechanical classification. Freight cars: XM, LO, HT, T. Locomotives: use wheel arrangement such as B-B or C-C; put model names such as RS-3, GP38-2, SD40-2 in modelType instead. Use 'Not available' if unknown.""},
    ""color"": {""type"": ""string"", ""description"": ""Primary paint color. Use 'Not available' if unknown.""},
    ""condition"": {""type"": ""string"", ""description"": ""Condition: Mint, Excellent, Good, Fair, Poor. Use 'Not available' if unknown.""},
    ""equipmentType"": {""type"": ""string"", ""description"": ""Locomotive, Freight Car, Passenger Car, Caboose, etc. Use 'Not available' if unknown.""},
    ""buildDate"": {""type"": ""string"", ""description"": ""Manufacture date if visible. Use 'Not available' if unknown.""},
    ""identificationSystemType"": {""type"": ""string"", ""description"": ""AAR, UIC, JNR, Indian, Chinese, British, Australian, Russian. Use 'Not available' if unknown.""},
    ""railroadOperatorName"": {""type"": ""string"", ""description"": ""Full railroad operator name. Use 'Not available' if unknown.""},
    ""modelManufacturer"": {""type"": ""string"", ""description"": ""Model manufacturer confirmed. Use 'Not available' if unknown.""},
    ""eraPeriod"": {""type"": ""string"", ""description"": ""Historical period. Use 'Not available' if unknown.""},
    ""colorSchemeDescription"": {""type"": ""string"", ""description"": ""Full livery description. Use 'Not available' if unknown.""},
    ""conditionAssessment"": {""type"": ""string"", ""description"": ""Detailed condition notes. Use 'Not available' if unknown.""},
    ""specialFeaturesDetails"": {""type"": ""array"", ""items"": {""type"": ""string""}, ""description"": ""List of special features (DCC, Sound, LED, etc.). Use empty array [] if none visible.""},
    ""frameMaterial"": {""type"": ""string"", ""description"": ""Die-cast, plastic, brass, etc. Use 'Not available' if unknown.""},
    ""weightDistribution"": {""type"": ""string"", ""description"": ""Balanced, front-heavy, rear-heavy. Use 'Not available' if unknown.""},
    ""wheelProfile"": {""type"": ""string"", ""description"": ""RP-25, Low-profile, Pizza-cutter. Use 'Not available' if unknown.""},
    ""electricalPickupType"": {""type"": ""string"", ""description"": ""All-wheel, selective, wiper. Use 'Not available' if unknown.""},
    ""brakeSystemType"": {""type"": ""string"", ""description"": ""Air, hand, none visible. Use 'Not available' if unknown.""},
    ""couplerType"": {""type"": ""string"", ""description"": ""Kadee, Horn-Hook, Proto, Rapido. Use 'Not available' if unknown.""},
    ""truckType"": {""type"": ""string"", ""description"": ""Bettendorf, Andrews, Barber, ASF, EMD Flexicoil. Use 'Not available' if unknown.""},
    ""roofType"": {""type"": ""string"", ""description"": ""Flat, arched, peaked. Use 'Not available' if unknown.""},
    ""roofWalkwayType"": {""type"": ""string"", ""description"": ""Wood, metal grid, none. Use 'Not available' if unknown.""},
    ""grabIronType"": {""type"": ""string"", ""description"": ""Wire, molded, separate applied. Use 'Not available' if unknown.""},
    ""dynamicBrakeType"": {""type"": ""string"", ""description"": ""Type of dynamic brake if visible. Use 'Not available' if unknown.""},
    ""headlightType"": {""type"": ""string"", ""description"": ""LED, Incandescent, Mars light. Use 'Not available' if unknown.""},
    ""markerLightsType"": {""type"": ""string"", ""description"": ""Classification lights type. Use 'Not available' if unknown.""},
    ""ditchLights"": {""type"": ""boolean"", ""description"": ""Ditch lights present. Use false if unknown.""},
    ""rotatingBeacon"": {""type"": ""boolean"", ""description"": ""Rotating beacon present. Use false if unknown.""},
    ""crewFiguresIncluded"": {""type"": ""boolean"", ""description"": ""Crew figures visible. Use false if unknown.""},
    ""interiorDetailLevel"": {""type"": ""string"", ""description"": ""None, Basic, Detailed. Use 'Not available' if unknown.""},
    ""interiorLightingType"": {""type"": ""string"", ""description"": ""LED, Incandescent, None. Use 'Not available' if unknown.""},
    ""controlStandType"": {""type"": ""string"", ""description"": ""Type of control stand if visible. Use 'Not available' if unknown.""},
    ""paintSchemeVariant"": {""type"": ""string"", ""description"": ""Specific paint scheme variant. Use 'Not available' if unknown.""},
    ""weatheringPattern"": {""type"": ""string"", ""description"": ""Factory, Custom, None, Light, Heavy. Use 'Not available' if unknown.""},
    ""decalsApplied"": {""type"": ""string"", ""description"": ""Factory, Custom, Aftermarket. Use 'Not available' if unknown.""},
    ""customPaintwork"": {""type"": ""string"", ""description"": ""Custom paint description. Use 'Not available' if unknown.""},
    ""catalogNumber"": {""type"": ""string"", ""description"": ""Manufacturer catalog/item number. Use 'Not available' if unknown.""},
    ""upcBarcode"": {""type"": ""string"", ""description"": ""UPC barcode if visible. Use 'Not available' if unknown.""},
    ""boxCondition"": {""type"": ""string"", ""description"": ""Box condition if visible. Use 'Not available' if unknown.""},
    ""msrpOriginal"": {""type"": ""number"", ""description"": ""Original MSRP if visible. Use 0 if unknown.""},
    ""limitedEditionNumber"": {""type"": ""string"", ""description"": ""Limited edition number (e.g., 123/500). Use 'Not available' if unknown.""},
    ""packagingType"": {""type"": ""string"", ""description"": ""Window box, jewel case, blister pack. Use 'Not available' if unknown.""},
    ""originalOwner"": {""type"": ""string"", ""description"": ""Original owner if documented. Use 'Not available' if unknown.""},
    ""purchaseMethod"": {""type"": ""string"", ""description"": ""Retail, Online, Estate Sale, Auction. Use 'Not available' if unknown.""},
    ""sellerName"": {""type"": ""string"", ""description"": ""Seller name if documented. Use 'Not available' if unknown.""},
    ""invoiceNumber"": {""type"": ""string"", ""description"": ""Invoice number if visible. Use 'Not available' if unknown.""},
    ""factoryUpgrades"": {""type"": ""string"", ""description"": ""Factory-installed upgrades. Use 'Not available' if unknown.""},
    ""customModifications"": {""type"": ""string"", ""description"": ""Custom modifications made. Use 'Not available' if unknown.""},
    ""replacementParts"": {""type"": ""string"", ""description"": ""Replacement parts installed. Use 'Not available' if unknown.""},
    ""identifiedFeatures"": {""type"": ""array"", ""items"": {""type"": ""string""}, ""description"": ""List of all identified features. Use empty array [] if none visible.""},
    ""identifiedDefects"": {""type"": ""array"", ""items"": {""type"": ""string""}, ""description"": ""List of defects or issues. Use empty array [] if none visible.""}
  },
  ""required"": [""confidence"", ""isModelTrain"", ""roadName"", ""roadNumber"", ""reportingMark"", ""modelType"", ""manufacturer"", ""scale"", ""era"", ""aarType"", ""color"", ""condition"", ""equipmentType"", ""buildDate"", ""identificationSystemType"", ""railroadOperatorName"", ""modelManufacturer"", ""eraPeriod"", ""colorSchemeDescription"", ""conditionAssessment"", ""specialFeaturesDetails"", ""frameMaterial"", ""weightDistribution"", ""wheelProfile"", ""electricalPickupType"", ""brakeSystemType"", ""couplerType"", ""truckType"", ""roofType"", ""roofWalkwayType"", ""grabIronType"", ""dynamicBrakeType"", ""headlightType"", ""markerLightsType"", ""ditchLights"", ""rotatingBeacon"", ""crewFiguresIncluded"", ""interiorDetailLevel"", ""interiorLightingType"", ""controlStandType"", ""paintSchemeVariant"", ""weatheringPattern"", ""decalsApplied"", ""customPaintwork"", ""catalogNumber"", ""upcBarcode"", ""boxCondition"", ""msrpOriginal"", ""limitedEditionNumber"", ""packagingType"", ""originalOwner"", ""purchaseMethod"", ""sellerName"", ""invoiceNumber"", ""factoryUpgrades"", ""customModifications"", ""replacementParts"", ""identifiedFeatures"", ""identifiedDefects""],
  ""additionalProperties"": false
}";
    }

    /// <summary>
    /// Download image from URL or read from local path
    /// </summary>
    private async Task<byte[]?> DownloadImageAsync(string imageUrl, CancellationToken cancellationToken)
    {
        // Sources are tried in a fixed order: relative upload paths, Azure storage hosts, any
        // other HTTP or HTTPS URL, then a local file path. The first match wins.
        try
        {
            // StripQuery keeps query strings, such as SAS tokens, out of the logs.
            _logger.LogDebug("Downloading image: {ImageUrl}", StripQuery(imageUrl));

            // Handle relative URLs (e.g., /uploads/samples/image.jpg)
            // Relative upload paths are read through the storage service
            if (imageUrl.StartsWith("/uploads/") || imageUrl.StartsWith("uploads/"))
            {
                // Relative upload paths go through the storage service, which maps them to stored
                // files instead of fetching them over HTTP.
                await using var downloadStream = await _storageService.DownloadFileAsync(imageUrl);
                // The stream is copied into memory because callers need a byte array to attach to
                // the message.
                using var memoryStream = new MemoryStream();
                // Cancellation is honoured during the copy, but not during the storage service
                // call above, which takes no token.
                await downloadStream.CopyToAsync(memoryStream, cancellationToken);
                return memoryStream.ToArray();
            }

            // Handle Azure Blob Storage URLs using DownloadFileAsync
            // URLs look like: https://account.blob.core.windows.net/container/path/blob.ext
            // Azure Blob and DFS URLs are read through the storage service rather than plain HTTP
            if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var storageUri))
            {
                // Lower-cased so host matching is case-insensitive.
                var host = storageUri.Host.ToLowerInvariant();
                // Matching is by substring on the host, so any host containing one of these
                // storage domain names goes through the storage service rather than plain HTTP.
                if (host.Contains("blob.core.windows.net") || host.Contains("dfs.core.windows.net") || host.Contains("privatelink.blob.core.windows.net"))
                {
                    // Absolute storage URLs use the storage service with the full URL, so access
                    // relies on its credentials rather than on a token in the URL.
                    await using var downloadStream = await _storageService.DownloadFileAsync(imageUrl);
                    using var memoryStream = new MemoryStream();
                    await downloadStream.CopyToAsync(memoryStream, cancellationToken);
                    return memoryStream.ToArray();
                }
            }

            // Handle HTTP/HTTPS URLs (SAS tokens or public URLs)
            if (imageUrl.StartsWith("http://") || imageUrl.StartsWith("https://"))
            {
                // Reached for HTTP or HTTPS URLs on other hosts, and for storage-looking URLs that
                // Uri.TryCreate did not accept.
                using var httpClient = new HttpClient();
                // GetByteArrayAsync throws on non-success status codes, which the catch below
                // turns into null.
                return await httpClient.GetByteArrayAsync(imageUrl, cancellationToken);
            }

            // Handle local file paths
            if (File.Exists(imageUrl))
            {
                // Anything that is not a URL but exists as a file is read from disk; other strings
                // fall through to the warning.
                return await File.ReadAllBytesAsync(imageUrl, cancellationToken);
            }

            // Returning null makes callers skip this image instead of failing the whole request.
            _logger.LogWarning("Unsupported image URL format: {ImageUrl}", StripQuery(imageUrl));
            return null;
        }
        catch (Exception ex)
        {
            // Every download error becomes null; callers only fail when all images come back null.
            _logger.LogError(ex, "Failed to download image: {ImageUrl}", StripQuery(imageUrl));
            return null;
        }
    }

    /// <summary>
    /// Remove the query string (e.g., SAS token) from a URL before logging
    /// </summary>
    private static string? StripQuery(string? url)
    {
        // Returns null for null input, so the log calls can pass it straight through.
        if (url == null) return null;
        // Only the first '?' matters, so "/uploads/a.jpg?sig=abc&x=1" becomes "/uploads/a.jpg".
        var queryIndex = url.IndexOf('?');
        // A string without '?' comes back unchanged.
        return queryIndex >= 0 ? url.Substring(0, queryIndex) : url;
    }

    /// <summary>
    /// Build chat messages with multiple images for context-aware analysis
    /// </summary>
    private List<ChatMessage> BuildChatMessages(
        string systemPrompt,
        string userPrompt,
        List<(byte[] data, string fileName)> images)
    {
        // The system prompt goes in its own message; all text and images share a single user
        // message so the model sees every image in one context.
        var messages = new List<ChatMessage>
        {
            new SystemChatMessage(systemPrompt)
        };

        // The prompt text is the first content part, so the instructions come before every image.
        var userContent = new List<ChatMessageContentPart>
        {
            ChatMessageContentPart.CreateTextPart(userPrompt)
        };

        // Convert and add all images to user message
        foreach (var (data, fileName) in images)
        {
            // Conversion happens at message-building time, so unsupported formats are re-encoded
            // only when a request is built.
            var (processedData, processedFileName) = ConvertToSupportedFormat(data, fileName);
            // The MIME type comes from the possibly renamed file, so a converted TIFF or BMP is
            // declared as image/jpeg.
            userContent.Add(ChatMessageContentPart.CreateImagePart(BinaryData.FromBytes(processedData), MimeFor(processedFileName)));
        }

        // Exactly two messages result: system, then one user message holding the text and the
        // images in input order.
        messages.Add(new UserChatMessage(userContent));

        return messages;
    }

    /// <summary>
    /// Enhanced chat message builder with position context
    /// Sends a position label and guidance text along with each image
    /// Includes OCR hints to guide enhanced vision analysis
    /// </summary>
    private List<ChatMessage> BuildChatMessages(
        string systemPrompt,
        string userPrompt,
        List<(byte[] data, string fileName, Domain.Enums.PhotoPosition? position)> images,
        string? ocrHints = null)
    {
        // Same layout as the plain builder, but each image is preceded by its own text part with a
        // numbered label and guidance.
        var messages = new List<ChatMessage>
        {
            new SystemChatMessage(systemPrompt)
        };

        // Starts empty because the prompt text may first be extended with hint text below.
        var userContent = new List<ChatMessageContentPart>();

        // Add OCR hints if available
        var enhancedPrompt = userPrompt;
        // When hints are present they are appended after the user prompt under a heading and
        // followed by a request to use them; otherwise the prompt is sent unchanged.
        if (!string.IsNullOrEmpty(ocrHints))
        {
            enhancedPrompt += $"\n\n**OCR Text Extracted from Photos (use as hints for text-heavy fields):**\n{ocrHints}\n\nPlease use the OCR hints above to improve accuracy for road numbers, reporting marks, catalog numbers, and manufacturer names.";
        }

        // The combined prompt is the first user content part, ahead of all labeled images.
        userContent.Add(ChatMessageContentPart.CreateTextPart(enhancedPrompt));

        // Add position-labeled images to message
        int imageIndex = 0;
        // Images keep their list order, so the numbering in the labels matches the order the model
        // receives them in.
        foreach (var (data, fileName, position) in images)
        {
            // Incremented before use, so labels start at "Image 1".
            imageIndex++;
            // A missing position is labeled "Unknown" here, while the log lines use "None" for the
            // same case.
            var positionLabel = position?.ToString() ?? "Unknown";
            // A null or unlisted position gets the general guidance text.
            var guidance = GetPositionGuidance(position);

            // Send position-specific guidance text before image
            userContent.Add(ChatMessageContentPart.CreateTextPart(
                $"\n\n**Image {imageIndex}: {positionLabel}**\nUse this image primarily for: {guidance}"));

            // Converted per image as in the plain builder; a failed conversion leaves the original
            // bytes and name.
            var (processedData, processedFileName) = ConvertToSupportedFormat(data, fileName);
            userContent.Add(ChatMessageContentPart.CreateImagePart(BinaryData.FromBytes(processedData), MimeFor(processedFileName)));
        }

        // All labeled text parts and images end up in one user message, keeping the pairing of
        // each label with the image after it.
        messages.Add(new UserChatMessage(userContent));

        return messages;
    }

    /// <summary>
    /// Get position-specific guidance for GPT-4o analysis
    /// </summary>
    private static string GetPositionGuidance(Domain.Enums.PhotoPosition? position)
    {
        // The Left and Right views share identical guidance; a null position or any position not
        // listed falls to the default arm.
        return position switch
        {
            Domain.Enums.PhotoPosition.Bottom => "manufacturer stamp, trucks, couplers, frame details, weight, electrical pickups",
            Domain.Enums.PhotoPosition.EndA => "road number, headlight, front coupler, pilot details, end type",
            Domain.Enums.PhotoPosition.EndB => "road number, rear coupler, end details, trailing end features",
            Domain.Enums.PhotoPosition.Left => "road name, slogans, paint scheme, windows, doors, reporting marks",
            Domain.Enums.PhotoPosition.Right => "road name, slogans, paint scheme, windows, doors, reporting marks",
            Domain.Enums.PhotoPosition.Top => "roof type, walkways, hatches, grab irons, dynamic brake, roof equipment",
            Domain.Enums.PhotoPosition.AngleLeftFrontDiagonal => "overall view for context and proportions, dimensional perspective",
            Domain.Enums.PhotoPosition.AngleRightRearDiagonal => "rear corner perspective, dimensional relationships",
            Domain.Enums.PhotoPosition.Manufacturer => "manufacturer name, build date, serial number, model designation",
            Domain.Enums.PhotoPosition.AAR => "AAR reporting marks, road numbers, capacity stencils",
            Domain.Enums.PhotoPosition.DOTInspection => "service dates, repaint dates, inspection marks",
            Domain.Enums.PhotoPosition.FrontTruck => "wheel arrangement, journal boxes, brake systems, spring groups",
            Domain.Enums.PhotoPosition.RearTruck => "opposite truck configuration, symmetry verification",
            Domain.Enums.PhotoPosition.FrontCoupler => "coupler type, pocket details, uncoupling lever",
            Domain.Enums.PhotoPosition.RearCoupler => "trailing coupler configuration",
            Domain.Enums.PhotoPosition.CabInterior => "control stand, cab layout, interior condition",
            Domain.Enums.PhotoPosition.ControlStand => "instruments, gauges, control levers, throttle",
            _ => "general equipment details and features"
        };
    }

    /// <summary>
    /// Get MIME type for file extension
    /// </summary>
    private static string MimeFor(string fileName)
    {
        // Only the extension counts, lower-cased, so "PHOTO.JPG" maps to image/jpeg.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Any unknown or missing extension is declared as image/jpeg, including original bytes
        // left in place after a failed conversion.
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg" // Default fallback
        };
    }

    /// <summary>
    /// Convert unsupported image formats (TIFF, BMP) to JPEG for GPT-4o
    /// Azure OpenAI GPT-4o Vision supports: JPEG, PNG, GIF, WebP only
    /// </summary>
    private (byte[] data, string fileName) ConvertToSupportedFormat(byte[] imageData, string fileName)
    {
        // Lower-cased so ".PNG" and ".png" are treated the same in the supported-format test.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();

        // GPT-4o Vision supports: JPEG, JPG, PNG, GIF, WebP
        var isSupported = extension is ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp";

        // Supported files pass through untouched: same byte array and same name, with no decode
        // step.
        if (isSupported)
        {
            // Already in supported format - return as-is
            return (imageData, fileName);
        }

        // Unsupported format (TIFF, BMP, etc.) - convert to JPEG
        try
        {
            // Everything else is decoded with ImageSharp; formats it cannot read throw and reach
            // the catch below.
            using var inputStream = new MemoryStream(imageData);
            // Image.Load detects the input format from the bytes, not from the extension.
            using var image = SixLabors.ImageSharp.Image.Load(inputStream);
            using var outputStream = new MemoryStream();

            // Re-encoded as JPEG at quality 90, which drops any alpha channel and lowers the
            // payload size.
            image.Save(outputStream, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 90 });

            // Update filename with .jpg extension
            var newFileName = Path.ChangeExtension(fileName, ".jpg");
            // The old and new names are logged with StripQuery in case the name was taken from a
            // URL with a query string.
            _logger.LogInformation("Converted {OriginalFormat} to JPEG for GPT-4o: {OriginalName} -> {NewName}",
                StripQuery(extension), StripQuery(fileName), StripQuery(newFileName));

            // The new name ends in .jpg, so MimeFor later declares image/jpeg for these bytes.
            return (outputStream.ToArray(), newFileName);
        }
        catch (Exception ex)
        {
            // On failure the original bytes are sent, and MimeFor will label them image/jpeg
            // unless the extension is one it knows.
            _logger.LogWarning(ex, "Failed to convert {Format} image to JPEG, using original data", StripQuery(extension));
            // The image stays in the request instead of being dropped, so one bad file does not
            // remove a view.
            return (imageData, fileName); // Fallback to original data
        }
    }

    /// <summary>
    /// Extract OCR-style hints from priority photos
    /// Priority: bottom, manufacturer and railroad marking views for accurate BaseProductId and ReportingMark
    /// </summary>
    private async Task<string?> ExtractVisionHintsFromPriorityImages(
        IEnumerable<ImageWithMetadata> images,
        CancellationToken cancellationToken)
    {
        // Count() walks the sequence once only for this log line; the list passed in is already
        // materialized.
        _logger.LogDebug("Starting vision pre-analysis for {ImageCount} images", images.Count());

        // Collects plain text lines; each successful hint adds a heading, one line per non-empty
        // field and a blank separator.
        var hints = new List<string>();

        // Extract from BOTH railroad AND manufacturer marking photos, in PRIORITY ORDER
        var priorityPositions = new[]
        {
            Domain.Enums.PhotoPosition.Bottom,                 // Manufacturer ID (ManufacturerName, BarCode)
            Domain.Enums.PhotoPosition.Manufacturer,           // Equipment details: ProductFamily, BaseProductId, ModelType
            Domain.Enums.PhotoPosition.AAR,                    // Railroad markings reading (AAR standard text)
            Domain.Enums.PhotoPosition.RailroadMarkings,
            Domain.Enums.PhotoPosition.EquipmentView,
            Domain.Enums.PhotoPosition.PackagingLabel
        };

        // Positions are tried in this order, so hint blocks appear in the prompt with bottom and
        // manufacturer photos first.
        foreach (var position in priorityPositions)
        {
            // Only the first image for each position is used; further photos at the same position
            // get no hint request.
            var image = images.FirstOrDefault(img => img.Position == position);
            // A missing position simply adds nothing; every other listed position is still tried.
            if (image != null)
            {
                // Each position has its own try, so a failing hint request does not stop the
                // remaining positions.
                try
                {
                    // Stays null unless a request is made, and a null hint adds no lines.
                    VisionHintsDto? hint = null;

                    // Use local byte[] data if available (fastest - no download needed)
                    if (image.Data != null && image.Data.Length > 0)
                    {
                        _logger.LogDebug("Extracting vision hints from {Position} using local byte[] data (not yet uploaded)", position);
                        // The file name is used for format detection; the URL stands in when no
                        // name was given, and it is only read for its extension.
                        hint = await AnalyzeSingleImageForHints(image.Data, image.FileName ?? image.Url, position, cancellationToken);
                    }
                    else
                    {
                        // Skip if no local data - can't extract hints without downloading
                        _logger.LogDebug("Skipping vision pre-analysis for {Position} - no valid byte[] data available", position);
                        // Images with no bytes are skipped rather than downloaded, so photos
                        // supplied only as URLs never contribute hints.
                        continue;
                    }

                    // Success must be true; a parsed reply with Success false adds nothing, even
                    // if some of its fields are set.
                    if (hint?.Success == true)
                    {
                        // The heading names the position so the main model can weigh each block by
                        // the view it came from.
                        hints.Add($"**{position} Vision Pre-Analysis:**");
                        if (!string.IsNullOrEmpty(hint.ReportingMark))
                            hints.Add($"Reporting Mark: {hint.ReportingMark}");
                        if (!string.IsNullOrEmpty(hint.RoadNumber))
                            hints.Add($"Road Number: {hint.RoadNumber}");
                        if (!string.IsNullOrEmpty(hint.RoadName))
                            hints.Add($"Railroad: {hint.RoadName}");  // STANDARDIZED: RoadName (matches VisionHintsDto property)
                        if (!string.IsNullOrEmpty(hint.ManufacturerName))
                            hints.Add($"Manufacturer: {hint.ManufacturerName}");
                        if (!string.IsNullOrEmpty(hint.CatalogNumber))
                            hints.Add($"Catalog #: {hint.CatalogNumber}");
                        if (!string.IsNullOrEmpty(hint.UpcBarcode))
                            hints.Add($"UPC: {hint.UpcBarcode}");  // STANDARDIZED: UpcBarcode (matches VisionHintsDto property)
                        if (!string.IsNullOrEmpty(hint.Scale))
                            hints.Add($"Scale: {hint.Scale}");
                        if (hint.VisibleText?.Count > 0)
                            hints.Add($"Other Text: {string.Join(", ", hint.VisibleText)}");  // STANDARDIZED: VisibleText (unified field)

                        // The empty string becomes a blank line when the list is joined,
                        // separating position blocks.
                        hints.Add(""); // Blank line separator

                        // Null fields are logged as "none" so the log line keeps a fixed shape.
                        _logger.LogInformation("Vision pre-analysis extracted hints from {Position} - ReportingMark={ReportingMark}, Manufacturer={Manufacturer}, Confidence={Confidence}%",
                            position, hint.ReportingMark ?? "none", hint.ManufacturerName ?? "none", hint.Confidence);
                    }
                }
                catch (Exception ex)
                {
                    // Logged and swallowed; hints are optional, and the main analysis runs with
                    // whatever was collected.
                    _logger.LogWarning(ex, "Vision pre-analysis failed for {Position} view - continuing without hints from this image", position);
                    // Continue so other hints can still be extracted if one fails
                }
            }
        }

        // Fallback: If no railroad/manufacturer hints were extracted, try marking, diagram and side views
        if (hints.Count == 0)
        {
            // Used only when no priority position produced a successful hint; AAR appears here
            // too, so an AAR photo whose first hint request failed is tried a second time.
            var fallbackPositions = new[]
            {
                Domain.Enums.PhotoPosition.AAR,
                Domain.Enums.PhotoPosition.Diagram,
                Domain.Enums.PhotoPosition.Left,
                Domain.Enums.PhotoPosition.Right
            };

            // Set as soon as any fallback position has an image, even one without bytes, so it
            // reports whether a candidate existed rather than whether a request was made.
            var triedAnyFallback = false;
            // Tried in order and stops at the first success, so at most one fallback block is
            // added.
            foreach (var position in fallbackPositions)
            {
                // First matching image only, as in the priority loop.
                var fallbackImage = images.FirstOrDefault(img => img.Position == position);
                if (fallbackImage == null) continue;

                triedAnyFallback = true;
                try
                {
                    // Stays null when the image has no bytes, which leads to the "no hints" log
                    // below.
                    VisionHintsDto? fallbackHint = null;

                    // Use local byte[] if available, otherwise skip (don't download external URLs)
                    if (fallbackImage.Data != null && fallbackImage.Data.Length > 0)
                    {
                        _logger.LogInformation("Vision pre-analysis fallback: Extracting hints from {Position} view using local byte[] data", fallbackImage.Position);
                        // GetValueOrDefault is safe here because the image was found by matching a
                        // non-null position value.
                        fallbackHint = await AnalyzeSingleImageForHints(fallbackImage.Data, fallbackImage.FileName ?? fallbackImage.Url, fallbackImage.Position.GetValueOrDefault(), cancellationToken);
                    }
                    else
                    {
                        // External URLs are not downloaded for hints; the image still takes part
                        // in the main request.
                        _logger.LogDebug("Vision fallback skipped - {Position} view has no valid byte[] data", fallbackImage.Position);
                    }

                    // Only a reply with Success true adds lines; otherwise the loop moves on to
                    // the next fallback position.
                    if (fallbackHint?.Success == true)
                    {
                        // The heading marks this block as coming from the fallback pass; unlike
                        // the priority pass, no UPC line is added here.
                        hints.Add($"**{fallbackImage.Position} Vision Pre-Analysis (Railroad Markings):**");
                        if (!string.IsNullOrEmpty(fallbackHint.ReportingMark))
                            hints.Add($"Reporting Mark: {fallbackHint.ReportingMark}");
                        if (!string.IsNullOrEmpty(fallbackHint.RoadNumber))
                            hints.Add($"Road Number: {fallbackHint.RoadNumber}");
                        if (!string.IsNullOrEmpty(fallbackHint.RoadName))
                            hints.Add($"Railroad: {fallbackHint.RoadName}");  // STANDARDIZED: RoadName (matches VisionHintsDto property)
                        if (!string.IsNullOrEmpty(fallbackHint.ManufacturerName))
                            hints.Add($"Manufacturer: {fallbackHint.ManufacturerName}");
                        if (!string.IsNullOrEmpty(fallbackHint.CatalogNumber))
                            hints.Add($"Catalog #: {fallbackHint.CatalogNumber}");
                        if (!string.IsNullOrEmpty(fallbackHint.Scale))
                            hints.Add($"Scale: {fallbackHint.Scale}");
                        if (fallbackHint.VisibleText?.Count > 0)
                            hints.Add($"Other Text: {string.Join(", ", fallbackHint.VisibleText)}");  // STANDARDIZED: VisibleText (unified field)
                        hints.Add(""); // Blank line separator
                        _logger.LogInformation("Vision pre-analysis fallback successful: ReportingMark={ReportingMark}, RoadNumber={RoadNumber}, Manufacturer={Manufacturer}, Confidence={Confidence}%",
                            fallbackHint.ReportingMark ?? "none", fallbackHint.RoadNumber ?? "none", fallbackHint.ManufacturerName ?? "none", fallbackHint.Confidence);
                        // Logs the full hint text sent to the model, with blank separator lines
                        // removed.
                        _logger.LogInformation("Vision Hints being added to GPT-4o prompt:\n{VisionHints}", string.Join("\n", hints.Where(h => !string.IsNullOrWhiteSpace(h))));
                        // The first fallback success ends the search, leaving the later fallback
                        // views unused.
                        break; // Stop after first successful fallback
                    }
                    else
                    {
                        // A Success false reply, or no request at all because bytes were missing,
                        // both end here.
                        _logger.LogInformation("Vision pre-analysis fallback returned no hints from {Position} view",
                            fallbackImage.Position);
                    }
                }
                catch (Exception ex)
                {
                    // Failure of one fallback view is logged and the next view is tried.
                    _logger.LogWarning(ex, "Vision pre-analysis fallback failed for {Position} view - continuing",
                        fallbackImage.Position);
                }
            }

            // When no fallback position had any image, the pass is logged as skipped.
            if (!triedAnyFallback)
            {
                _logger.LogDebug("Vision pre-analysis fallback skipped - no side view or lettering photos available");
            }
        }
        else
        {
            // Fallback is skipped because the priority pass already yielded at least one hint.
            _logger.LogDebug("Vision pre-analysis fallback skipped - {HintCount} hints already extracted from priority positions",
                hints.Count);
        }

        // Lines are joined with newlines; null instead of an empty string tells BuildChatMessages
        // to leave the prompt unchanged.
        return hints.Count > 0 ? string.Join("\n", hints) : null;
    }

    /// <summary>
    /// Parse GPT-4o JSON response into VisionAnalysisDto
    /// </summary>
    private VisionAnalysisDto ParseResponse(ClientResult<ChatCompletion> response, long elapsedMs)
    {
        // Only JsonException is caught here; other errors, such as an empty content list,
        // propagate to the calling method, which returns a failure DTO.
        try
        {
            // The completion also supplies the token usage read further down.
            var completion = response.Value;
            // With strict schema output the first content part holds the whole JSON object.
            var jsonContent = completion.Content[0].Text;

            // Properties returned by GPT-4o that are not on the DTO are skipped during deserialization
            var serializerOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            // Case-insensitive matching lets the schema's camelCase names such as "roadName" fill
            // PascalCase properties; JSON properties the DTO does not have are skipped.
            var result = JsonSerializer.Deserialize<VisionAnalysisDto>(jsonContent, serializerOptions);

            // A reply of literal JSON null deserializes to null and is treated as a failure.
            if (result == null)
            {
                _logger.LogError("Failed to deserialize GPT-4o response");
                // The failure DTO carries the elapsed time but no token or cost figures.
                return CreateFailureResult(elapsedMs);
            }

            // Store raw response for debugging
            result.RawResponse = jsonContent;

            // POST-PROCESSING: Auto-fill ReportingMark from RoadName if missing
            if (!string.IsNullOrWhiteSpace(result.RoadName))
            {
                // The schema tells the model to answer "Not available" for unknown strings, so
                // that sentinel and "none" count as missing, compared case-insensitively, just
                // like a blank value.
                if (string.IsNullOrWhiteSpace(result.ReportingMark) ||
                    result.ReportingMark.Equals("Not available", StringComparison.OrdinalIgnoreCase) ||
                    result.ReportingMark.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    // Lookup is by the raw road name as returned by the model, before
                    // normalization; if the cache has no entry the sentinel value stays in place.
                    if (_reportingMarkCache.TryGetReportingMark(result.RoadName, out var cachedMark))
                    {
                        // For example, a road name that the cache knows, paired with "Not
                        // available", is logged here with the mark that replaces the sentinel.
                        _logger.LogInformation(
                            "Auto-filled reporting mark '{ReportingMark}' from road name '{RoadName}' using local cache",
                            cachedMark, result.RoadName);

                        result.ReportingMark = cachedMark;
                        // The list may be null when the JSON omitted it, so it is created before
                        // the note is added.
                        result.IdentifiedFeatures ??= new List<string>();
                        // The note records that the mark was derived, not read from a photo, so
                        // downstream users can tell the two apart.
                        result.IdentifiedFeatures.Add(
                            $"Reporting mark {cachedMark} derived from road name {result.RoadName}");
                    }
                }
            }

            // Calculate cost and usage metrics
            result.InputTokens = completion.Usage.InputTokenCount;
            // Usage comes from the main completion only, so the separate hint requests are not
            // counted.
            result.OutputTokens = completion.Usage.OutputTokenCount;
            result.TotalTokens = completion.Usage.TotalTokenCount;
            // Cost is estimated with the static per-1K rates; see CalculateCost for a worked
            // example.
            result.EstimatedCostUsd = CalculateCost(completion.Usage.InputTokenCount, completion.Usage.OutputTokenCount);
            // Cast to int; the elapsed time in milliseconds would have to exceed int range, over
            // 24 days, to overflow.
            result.ProcessingTimeMs = (int)elapsedMs;

            // Auto-normalize verbose field values to match enum formats
            VisionAnalysisNormalizer.Normalize(result);

            // Apply validation and conflict detection
            if (_validator != null)
            {
                // Runs after normalization, so the validator sees values already mapped to their
                // enum formats; it edits the DTO in place and returns the list of changes made.
                var validationWarnings = _validator.ValidateAndFix(result);
                // Only the number of fixes is logged, not their content.
                if (validationWarnings.Count > 0)
                {
                    _logger.LogInformation("Vision analysis validation completed with {WarningCount} fixes applied",
                        validationWarnings.Count);
                }
            }

            // The returned DTO still carries any "Not available" sentinels the model produced,
            // except for a reporting mark filled from the cache.
            return result;
        }
        catch (JsonException ex)
        {
            // Malformed JSON or a type mismatch, such as a string where a number is expected, ends
            // here.
            _logger.LogError(ex, "Failed to parse GPT-4o JSON response");
            return CreateFailureResult(elapsedMs);
        }
    }

    /// <summary>
    /// Calculate estimated cost based on token usage
    /// </summary>
    private decimal CalculateCost(int inputTokens, int outputTokens)
    {
        // Dividing by the decimal literal 1000m avoids integer truncation: 1,500 input tokens
        // become 1.5 × 0.0025 = 0.00375 USD.
        var inputCost = (inputTokens / 1000m) * InputTokenCostPer1K;
        // Output tokens cost four times as much per token as input; 800 output tokens give 0.8 ×
        // 0.0100 = 0.008 USD.
        var outputCost = (outputTokens / 1000m) * OutputTokenCostPer1K;
        // For 1,500 input and 800 output tokens the estimate is 0.00375 + 0.008 = 0.01175 USD.
        return inputCost + outputCost;
    }

    /// <summary>
    /// Create failure result when analysis fails
    /// </summary>
    private VisionAnalysisDto CreateFailureResult(long elapsedMs)
    {
        // All fields not set here keep their DTO defaults, so strings may be null and tokens zero.
        return new VisionAnalysisDto
        {
            Confidence = 0,
            IsModelTrain = false,
            ProcessingTimeMs = (int)elapsedMs,
            IdentifiedDefects = new List<string> { "Vision AI analysis failed" }
        };
    }

    /// <summary>
    /// Execute GPT-4o request with exponential backoff retry logic
    /// </summary>
    private async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken,
        int maxRetries = 3)
    {
        // Delays are indexed by attempt number, so the first wait is 1,000 ms and the second 2,000
        // ms.
        var retryDelays = new[] { 1000, 2000, 4000 };
        var attempt = 0;

        // With the default maxRetries of 3, attempts 0 and 1 can be caught and retried, while a
        // failure on attempt 2 passes both filters and propagates. That gives at most three calls
        // and two waits; the call after the loop runs only when maxRetries is zero or less.
        while (attempt < maxRetries)
        {
            try
            {
                // The operation is invoked afresh on each pass, so the lambda must be safe to
                // repeat.
                return await operation();
            }
            catch (Azure.RequestFailedException ex) when (attempt < maxRetries - 1)
            {
                // Only 429 (throttled) and 503 (unavailable) are retried among
                // RequestFailedException statuses; any other status is rethrown at once.
                if (ex.Status == 429 || ex.Status == 503)
                {
                    // The attempt index selects the delay, giving 1,000 ms before the second call
                    // and 2,000 ms before the third.
                    var delay = retryDelays[attempt];
                    _logger.LogWarning(ex, "GPT-4o request failed (Status {Status}), retrying in {Delay}ms (attempt {Attempt}/{MaxRetries})",
                        ex.Status, delay, attempt + 1, maxRetries);

                    // If cancellation is requested during the wait, Task.Delay throws and ends the
                    // retry loop.
                    await Task.Delay(delay, cancellationToken);
                }
                else
                {
                    // A rethrow from this catch is not caught by the general handler below, so
                    // non-transient service errors skip all retries.
                    throw;
                }
            }
            catch (Exception ex) when (attempt < maxRetries - 1)
            {
                // Any other exception type is retried the same way, with no check of its kind;
                // this includes an OperationCanceledException, although the cancelled token then
                // makes the delay throw at once.
                var delay = retryDelays[attempt];
                _logger.LogWarning(ex, "GPT-4o request failed, retrying in {Delay}ms (attempt {Attempt}/{MaxRetries})",
                    delay, attempt + 1, maxRetries);

                await Task.Delay(delay, cancellationToken);
            }

            // Reached only after a caught failure; a successful call returns from inside the try.
            attempt++;
        }

        // Final attempt without catching
        return await operation();
    }

    // ============ INTERFACE METHODS FOR VISION ANALYSIS ============

    /// <summary>
    /// Analyze image using Stream (uploads to Azure storage for GPT-4o)
    /// </summary>
    public async Task<VisionAnalysisResult> AnalyzeImageAsync(Stream imageStream, string fileName, CancellationToken cancellationToken = default)
    {
        // Upload to Azure first, then analyze by URL
        var tenantId = _tenantService.GetCurrentTenantId();
        // The photo is stored under the current tenant with the "vision-analysis" label and
        // content type image/jpeg whatever the file's real format, then analysed by its returned
        // URL. Upload exceptions are not caught here.
        var imageUrl = await _storageService.UploadPhotoAsync(imageStream, fileName, "image/jpeg", tenantId, "vision-analysis");

        // Analysis goes through the URL path, so the image is fetched back from storage rather
        // than reused from the stream.
        return await AnalyzeImageUrlAsync(imageUrl, cancellationToken);
    }

    /// <summary>
    /// Analyze image using byte array (uploads to Azure for GPT-4o)
    /// </summary>
    public async Task<VisionAnalysisResult> AnalyzeImageAsync(byte[] imageData, string fileName, CancellationToken cancellationToken = default)
    {
        // Wraps the bytes without copying and disposes the stream after the awaited upload
        // completes.
        using var stream = new MemoryStream(imageData);
        return await AnalyzeImageAsync(stream, fileName, cancellationToken);
    }

    /// <summary>
    /// Analyze image from URL
    /// </summary>
    public async Task<VisionAnalysisResult> AnalyzeImageUrlAsync(string imageUrl, CancellationToken cancellationToken = default)
    {
        // Uses the single-image URL path, without positions or hints.
        var result = await AnalyzeRollingStockImageAsync(imageUrl, cancellationToken);
        // A null DTO becomes the empty "Analysis failed" result; otherwise the count is fixed at
        // 1.
        return ConvertDtoToResult(result, 1);
    }

    /// <summary>
    /// Batch analyze multiple images
    /// </summary>
    public async Task<Dictionary<string, VisionAnalysisResult>> AnalyzeBatchAsync(
        IEnumerable<(byte[] Data, string FileName)> images,
        CancellationToken cancellationToken = default)
    {
        // Keyed by file name: two images with the same name leave only the later result, although
        // both are uploaded and analysed.
        var results = new Dictionary<string, VisionAnalysisResult>();

        // Images are handled one at a time, each with its own upload and model request.
        foreach (var (imageData, fileName) in images)
        {
            // Each image is uploaded and analysed separately, so no cross-image context is shared
            // in a batch.
            results[fileName] = await AnalyzeImageAsync(imageData, fileName, cancellationToken);
        }

        return results;
    }

    /// <summary>
    /// Analyze multiple images with position context (Product Creation uses ONLY this method)
    /// </summary>
    public async Task<VisionAnalysisResult> AnalyzeImagesWithPositionsAsync(
        IEnumerable<PhotoWithPosition> photos,
        RollingStockType? itemType = null,
        CancellationToken cancellationToken = default)
    {
        // The photos are uploaded, then analysed from their own bytes through the position
        // overload, which labels each image with its position.
        var photoList = photos.ToList();
        // An empty list returns the failure-shaped empty result before any upload happens.
        if (!photoList.Any())
        {
            _logger.LogWarning("No photos provided for position-aware analysis");
            return CreateEmptyResult();
        }

        // PRODUCTION: Upload photos to Azure first
        var organizationId = _tenantService.GetCurrentTenantId();
        // Each entry keeps both the uploaded URL and the original bytes, so the position-aware
        // overload can skip downloads and the hint pre-pass can run.
        var images = new List<ImageWithMetadata>();

        // Uploads run in sequence; an upload failure throws out of this method, since nothing here
        // catches it.
        foreach (var photo in photoList)
        {
            // Each photo's stream is disposed at the end of its loop iteration, after the awaited
            // upload finishes.
            using var stream = new MemoryStream(photo.ImageData);
            // Content type is always image/jpeg, whatever the photo's actual format.
            var url = await _storageService.UploadPhotoAsync(stream, photo.FileName, "image/jpeg", organizationId, "vision-analysis");
            // Passing ImageData is what lets the downstream code use in-memory bytes instead of
            // fetching from storage.
            images.Add(new ImageWithMetadata(url, photo.Position, photo.FileName, photo.ImageData));
        }

        // Call GPT-4o with the uploaded images
        var result = await AnalyzeMultipleImagesAsync(images, cancellationToken);
        // The reported image count is the number of photos supplied, even if the analysis itself
        // capped the batch at 10.
        return ConvertDtoToResult(result, photoList.Count);
    }

    // ============ HELPER METHODS FOR DTO CONVERSION ============

    /// <summary>
    /// Convert VisionAnalysisDto to VisionAnalysisResult
    /// </summary>
    private VisionAnalysisResult ConvertDtoToResult(VisionAnalysisDto? dto, int imageCount)
    {
        // A null DTO, from empty input or failed downloads, maps to the empty result; a failure
        // DTO is mapped normally and keeps its defect entry.
        if (dto == null)
        {
            return CreateEmptyResult();
        }

        // Build ExtractedData dictionary from DTO properties
        var extractedData = new Dictionary<string, object>();

        // Only blank values are left out; sentinel strings such as "Not available" are not blank
        // and are copied into ExtractedData as they are.
        if (!string.IsNullOrWhiteSpace(dto.RoadName))
        {
            extractedData["roadName"] = dto.RoadName;
        }

        if (!string.IsNullOrWhiteSpace(dto.RoadNumber))
        {
            extractedData["roadNumber"] = dto.RoadNumber;
        }

        if (!string.IsNullOrWhiteSpace(dto.ReportingMark))
        {
            extractedData["reportingMark"] = dto.ReportingMark;
        }

        if (!string.IsNullOrWhiteSpace(dto.ModelType))
        {
            extractedData["modelType"] = dto.ModelType;
        }

        if (!string.IsNullOrWhiteSpace(dto.Manufacturer))
        {
            extractedData["manufacturer"] = dto.Manufacturer;
        }

        if (!string.IsNullOrWhiteSpace(dto.Scale))
        {
            extractedData["scale"] = dto.Scale;
        }

        if (!string.IsNullOrWhiteSpace(dto.Era))
        {
            extractedData["era"] = dto.Era;
        }

        if (!string.IsNullOrWhiteSpace(dto.AarType))
        {
            extractedData["aarType"] = dto.AarType;
        }

        if (!string.IsNullOrWhiteSpace(dto.Color))
        {
            extractedData["color"] = dto.Color;
        }

        if (!string.IsNullOrWhiteSpace(dto.Condition))
        {
            extractedData["condition"] = dto.Condition;
        }

        if (!string.IsNullOrWhiteSpace(dto.EquipmentType))
        {
            extractedData["equipmentType"] = dto.EquipmentType;
        }

        if (!string.IsNullOrWhiteSpace(dto.BuildDate))
        {
            extractedData["buildDate"] = dto.BuildDate;
        }

        if (!string.IsNullOrWhiteSpace(dto.IdentificationSystemType))
        {
            extractedData["identificationSystemType"] = dto.IdentificationSystemType;
        }

        if (!string.IsNullOrWhiteSpace(dto.RailroadOperatorName))
        {
            extractedData["railroadOperatorName"] = dto.RailroadOperatorName;
        }

        if (!string.IsNullOrWhiteSpace(dto.ModelManufacturer))
        {
            extractedData["modelManufacturer"] = dto.ModelManufacturer;
        }

        // European identification
        if (!string.IsNullOrWhiteSpace(dto.EuropeanVehicleNumber))
            extractedData["europeanVehicleNumber"] = dto.EuropeanVehicleNumber;
        // The identification-system fields follow the same rule: each key appears only when its
        // DTO value is not blank, so consumers must treat every key as optional.
        if (!string.IsNullOrWhiteSpace(dto.VehicleKeeperMarking))
            extractedData["vehicleKeeperMarking"] = dto.VehicleKeeperMarking;
        if (!string.IsNullOrWhiteSpace(dto.CountryCode))
            extractedData["countryCode"] = dto.CountryCode;
        if (!string.IsNullOrWhiteSpace(dto.InteroperabilityCode))
            extractedData["interoperabilityCode"] = dto.InteroperabilityCode;

        // Chinese identification
        if (!string.IsNullOrWhiteSpace(dto.ChineseTypePrefix))
            extractedData["chineseTypePrefix"] = dto.ChineseTypePrefix;
        if (!string.IsNullOrWhiteSpace(dto.ChineseSerialNumber))
            extractedData["chineseSerialNumber"] = dto.ChineseSerialNumber;
        if (!string.IsNullOrWhiteSpace(dto.ChineseTypeName))
            extractedData["chineseTypeName"] = dto.ChineseTypeName;

        // Japanese identification
        if (!string.IsNullOrWhiteSpace(dto.JapaneseClassCode))
            extractedData["japaneseClassCode"] = dto.JapaneseClassCode;
        if (!string.IsNullOrWhiteSpace(dto.JapaneseSeriesNumber))
            extractedData["japaneseSeriesNumber"] = dto.JapaneseSeriesNumber;
        if (!string.IsNullOrWhiteSpace(dto.JapaneseUnitNumber))
            extractedData["japaneseUnitNumber"] = dto.JapaneseUnitNumber;

        // Indian identification
        if (!string.IsNullOrWhiteSpace(dto.IndianZonalCode))
            extractedData["indianZonalCode"] = dto.IndianZonalCode;
        if (!string.IsNullOrWhiteSpace(dto.IndianHindiAbbreviation))
            extractedData["indianHindiAbbreviation"] = dto.IndianHindiAbbreviation;
        if (!string.IsNullOrWhiteSpace(dto.IndianSerialNumber))
            extractedData["indianSerialNumber"] = dto.IndianSerialNumber;
        if (!string.IsNullOrWhiteSpace(dto.OsjdCode))
            extractedData["osjdCode"] = dto.OsjdCode;

        // Australian identification
        if (!string.IsNullOrWhiteSpace(dto.AustralianOperatorCode))
            extractedData["australianOperatorCode"] = dto.AustralianOperatorCode;
        if (!string.IsNullOrWhiteSpace(dto.AustralianClassNumber))
            extractedData["australianClassNumber"] = dto.AustralianClassNumber;

        // Generic fallback
        if (!string.IsNullOrWhiteSpace(dto.UrvisIdentifier))
            extractedData["urvisIdentifier"] = dto.UrvisIdentifier;
        if (!string.IsNullOrWhiteSpace(dto.CustomIdentifier))
            extractedData["customIdentifier"] = dto.CustomIdentifier;
        if (!string.IsNullOrWhiteSpace(dto.AlternateIdentifiers))
            extractedData["alternateIdentifiers"] = dto.AlternateIdentifiers;

        // Confidence is scaled from the schema's 0–100 range to 0–1, so 85 becomes 0.85. The DTO's
        // defects list is copied so later edits to the result do not touch the DTO.
        return new VisionAnalysisResult
        {
            // Store confidence and extracted fields in ExtractedData dictionary
            ExtractedText = new List<string>(),
            DetectedObjects = new Dictionary<string, decimal>
            {
                ["RollingStock"] = dto.Confidence / 100m // Store overall confidence as normalized value (0-1)
            },
            ExtractedData = extractedData,
            Description = $"Analyzed {imageCount} images with GPT-4o",
            ConditionAssessment = dto.Condition,
            DetectedIssues = dto.IdentifiedDefects?.ToList() ?? new List<string>(),
            Metadata = new AnalysisMetadata
            {
                ModelVersion = "gpt-4o",
                ProcessingTimeMs = dto.ProcessingTimeMs,
                ImageCount = imageCount,
                AnalyzedAt = DateTime.UtcNow,
                InputTokens = dto.InputTokens,
                OutputTokens = dto.OutputTokens,
                TotalTokens = dto.TotalTokens,
                EstimatedCostUsd = dto.EstimatedCostUsd
            }
        };
    }

    /// <summary>
    /// Create empty result for error cases
    /// </summary>
    private VisionAnalysisResult CreateEmptyResult()
    {
        // Uses zero for time and image count, so an empty result cannot be told apart from one by
        // timing; its single defect entry matches the one in the failure DTO.
        return new VisionAnalysisResult
        {
            ExtractedText = new List<string>(),
            DetectedObjects = new Dictionary<string, decimal>(),
            ExtractedData = new Dictionary<string, object>(),
            Description = "Analysis failed",
            ConditionAssessment = null,
            DetectedIssues = new List<string> { "Vision AI analysis failed" },
            Metadata = new AnalysisMetadata
            {
                ModelVersion = "gpt-4o",
                ProcessingTimeMs = 0,
                ImageCount = 0,
                AnalyzedAt = DateTime.UtcNow
            }
        };
    }

    /// <summary>
    /// Analyze a single image for vision hints (BaseProductId, ReportingMark, etc)
    /// Used for pre-analysis to extract focused information from priority photos
    /// Focuses on railroad and manufacturer text extraction with publisher/copyright filtering
    /// </summary>
    public async Task<VisionHintsDto?> AnalyzeSingleImageForHints(
        byte[] imageData,
        string imageName,
        Domain.Enums.PhotoPosition position,
        CancellationToken cancellationToken = default)
    {
        // Timing covers prompt lookup, conversion and the single model call.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Logged at information level because this runs once per matched position during every
            // position-aware analysis.
            _logger.LogInformation("Starting vision pre-analysis for hints extraction: {ImageName} ({Position})", imageName, position);

            // Get hints extraction prompt from database configuration
            var systemPrompt = await _promptService.GetPromptAsync("GPT4o", "hints_extraction");

            // Unlike the other prompts there is no built-in fallback: a missing "hints_extraction"
            // prompt throws, and the catch below turns that into a null hint.
            if (string.IsNullOrWhiteSpace(systemPrompt))
            {
                // No hardcoded fallback - the prompt must be seeded in the database
                _logger.LogError(
                    "Vision hints extraction prompt not found in database (PromptKey='hints_extraction'). " +
                    "Run: NorraTiaSQL/Scripts/Post-Deployment/03-Seed-Data/Development/Update_VisionHintsPrompt_v3.sql");
                // The exception never reaches callers; they only see null and an error log.
                throw new InvalidOperationException(
                    "Vision hints extraction prompt not configured. " +
                    "Database seed required: NorraTiaSQL/Scripts/Post-Deployment/03-Seed-Data/Development/Update_VisionHintsPrompt_v3.sql");
            }

            // Guidance depends on the position; positions without their own entry get the generic
            // text.
            var focusAreas = GetFocusAreasForPosition(position);
            // The position's enum name is written into the prompt, so the model is told which view
            // it is reading.
            var userPrompt = $@"Extract railroad markings and manufacturer information from this {position} view photo.

Focus areas based on position:
{focusAreas}

Return ONLY the JSON object. Be strict about filtering out packaging/promotional text.";

            // Build GPT-4o request with the single image
            var (processedData, processedFileName) = ConvertToSupportedFormat(imageData, imageName);
            // One system and one user message, with the text before the single image.
            var messages = new List<ChatMessage>
            {
                new SystemChatMessage(systemPrompt),
                new UserChatMessage(
                    ChatMessageContentPart.CreateTextPart(userPrompt),
                    ChatMessageContentPart.CreateImagePart(BinaryData.FromBytes(processedData), MimeFor(processedFileName)))
            };

            // Execute with token-optimized configuration (500 max tokens)
            var chatClient = _client.GetChatClient(_deploymentName);
            // Low temperature and a 500-token cap keep the hint reply short and steady; there is
            // no schema, so the reply's shape depends on the stored prompt.
            var chatOptions = Application.Common.AzureOpenAIHelper.CreateJsonChatOptions(
                _deploymentName,
                temperature: 0.1f, // Deterministic for structured extraction
                maxOutputTokens: 500
            );

            // Called directly without ExecuteWithRetryAsync, so a throttled or failed request
            // yields no hint for this photo.
            var response = await chatClient.CompleteChatAsync(messages, chatOptions, cancellationToken);
            stopwatch.Stop();

            // Only the first content part is read; an empty list throws and the method returns
            // null.
            var responseText = response.Value.Content[0].Text;
            // Case-insensitive matching maps the prompt's JSON field names onto VisionHintsDto
            // properties; malformed JSON throws and ends in the catch.
            var hints = System.Text.Json.JsonSerializer.Deserialize<VisionHintsDto>(responseText, new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A literal JSON null reply gives a null hint, which callers treat the same as a
            // failure.
            if (hints != null)
            {
                // The hint's processing time is set here, overriding any value the model put in
                // the JSON.
                hints.ProcessingTimeMs = (int)stopwatch.ElapsedMilliseconds;

                // Log the primary identifier based on identification system
                var idSystem = hints.IdentificationSystemType ?? "unknown";
                // Picks which identifier to log by identification system; it only affects the log
                // line, not the returned hints.
                var primaryId = idSystem switch
                {
                    "UIC" => hints.EuropeanVehicleNumber ?? hints.VehicleKeeperMarking ?? "none",
                    "Chinese" => hints.ChineseTypePrefix ?? "none",
                    "Japanese" => hints.JapaneseClassCode ?? "none",
                    "Indian" => hints.IndianZonalCode ?? "none",
                    _ => hints.ReportingMark ?? "none"  // AAR and default
                };

                // Null fields are logged as "none" to keep the line's shape fixed.
                _logger.LogInformation(
                    "Vision pre-analysis completed in {ElapsedMs}ms - System={IdSystem}, PrimaryId={PrimaryId}, RoadNumber={RoadNumber}, Manufacturer={Manufacturer}, Confidence={Confidence}%",
                    stopwatch.ElapsedMilliseconds, idSystem, primaryId, hints.RoadNumber ?? "none", hints.ManufacturerName ?? "none", hints.Confidence);

                // Diagnostic: when the model returns no hints, log token usage + the raw response
                // to distinguish "nothing readable in this photo" from a truncated response.
                if (!hints.Success)
                {
                    // Raw text is logged only when Success is false, to help tell an unreadable
                    // photo from a reply cut off by the 500-token cap.
                    var rawSnippet = responseText ?? string.Empty;
                    // Capped at 1,500 characters to keep debug log entries bounded.
                    if (rawSnippet.Length > 1500) rawSnippet = rawSnippet.Substring(0, 1500);
                    _logger.LogDebug(
                        "Vision pre-analysis returned no hints. Tokens: in={InputTokens} out={OutputTokens} total={TotalTokens}. Raw={Raw}",
                        response.Value.Usage.InputTokenCount,
                        response.Value.Usage.OutputTokenCount,
                        response.Value.Usage.TotalTokenCount,
                        rawSnippet);
                }
            }

            // A hint with Success false is still returned; callers decide to ignore it by checking
            // Success.
            return hints;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Vision pre-analysis failed after {ElapsedMs}ms for image: {ImageName}",
                stopwatch.ElapsedMilliseconds, imageName);
            // Any exception, including a missing prompt, yields null rather than propagating.
            return null;
        }
    }

    /// <summary>
    /// Get photo-specific focus areas for hints extraction
    /// </summary>
    private string GetFocusAreasForPosition(Domain.Enums.PhotoPosition position)
    {
        // Left and Right share one entry that covers AAR, UIC and Japanese marking formats; every
        // unlisted position, including null-like defaults, gets the generic line.
        return position switch
        {
            Domain.Enums.PhotoPosition.Bottom => "- Manufacturer plates with company name, catalog number, UPC\n- Copyright text\n- Country of manufacture",

            Domain.Enums.PhotoPosition.Manufacturer => "- Builder name and date\n- Catalog/stock number\n- Scale marking\n- UPC barcode",

            Domain.Enums.PhotoPosition.Left or Domain.Enums.PhotoPosition.Right => "- Railroad reporting marks (AAR: 2-4 letters + numbers)\n- Road numbers\n- Railroad company name\n- Car capacity/weight markings\n- UIC 12-digit vehicle numbers (format: XX XX XXXX XXX-X)\n- Vehicle keeper markings (DB, SNCF, ÖBB, etc.)\n- Japanese class codes (Wamu, Taki, Koki prefix + number)",

            Domain.Enums.PhotoPosition.AAR => "- Large reporting mark letters and numbers\n- Railroad initials\n- Car number",

            Domain.Enums.PhotoPosition.Diagram => "- Fine print text (slogans, technical specs)\n- Build dates\n- Capacity markings",

            _ => "- Any visible railroad or manufacturer text"
        };
    }
}
