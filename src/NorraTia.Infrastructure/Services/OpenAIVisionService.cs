/*
 * Sends images of model railroad equipment to the OpenAI chat completions endpoint as base64 data
 * URLs, together with a fixed prompt that asks for a JSON answer, and maps the reply into a
 * VisionAnalysisResult. Every public entry point turns its input into a byte array and hands it to
 * AnalyzeImageDataAsync. That method fetches the API key lazily, posts the request, reads the
 * response envelope, and then parses the model's own JSON text, falling back to regex helpers when
 * strict deserialization throws. The instance keeps mutable state across calls: the cached key and
 * an index that cycles through the five model names. Failures inside the core analysis come back
 * as results whose DetectedIssues explain the problem rather than as exceptions; stream copying
 * and URL downloading happen before that point and can still throw.
 */
using System.Text;
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// OpenAI GPT-4 Vision implementation for analyzing images of model railroad equipment
/// Rotates through several OpenAI vision models across requests
/// </summary>
public class OpenAIVisionService : IVisionAnalysisService
{
    /// <summary>
    /// Shared by every call; its DefaultRequestHeaders are cleared and rewritten on each analysis
    /// request.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<OpenAIVisionService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ISecretManagerService _secretManager;
    /// <summary>
    /// Null means the secret has not been fetched yet; an empty string means it was fetched and
    /// absent, and that empty value stays cached so the secret manager is not asked again.
    /// </summary>
    private string? _apiKey;
    /// <summary>
    /// Position in _modelsToTest for the next request. It advances only after a successful parse or
    /// a non-success HTTP status, not after a missing key, empty reply content, an unparsable reply
    /// or an exception.
    /// </summary>
    private int _currentModelIndex = 0;

    // Available OpenAI models to try in order
    private readonly string[] _modelsToTest = new[]
    {
        "gpt-4o",
        "gpt-4o-mini",
        "gpt-4-turbo",
        "gpt-4-vision-preview",
        "gpt-4-1106-vision-preview"
    };

    /// <summary>
    /// Only stores its dependencies; no secret lookup or network call happens until the first
    /// analysis.
    /// </summary>
    public OpenAIVisionService(HttpClient httpClient, ILogger<OpenAIVisionService> logger, IConfiguration configuration, ISecretManagerService secretManager)
    {
        _httpClient = httpClient;
        _logger = logger;
        _configuration = configuration;
        _secretManager = secretManager;
    }

    /// <summary>
    /// On the first call this asks the secret manager for "openai-api-key" and caches the result,
    /// with null turned into an empty string, so later calls return the cached value without
    /// retrying.
    /// </summary>
    private async Task<string> GetApiKeyAsync()
    {
        if (_apiKey == null)
        {
            var key = await _secretManager.GetSecretAsync("openai-api-key");
            _apiKey = key ?? string.Empty;
        }
        return _apiKey;
    }

    /// <summary>
    /// Buffers the whole stream from its current position into memory, outside the core try block,
    /// so read failures or cancellation here reach the caller as exceptions.
    /// </summary>
    public async Task<VisionAnalysisResult> AnalyzeImageAsync(Stream imageStream, string fileName, CancellationToken cancellationToken = default)
    {
        using var memoryStream = new MemoryStream();
        await imageStream.CopyToAsync(memoryStream, cancellationToken);
        var imageData = memoryStream.ToArray();

        return await AnalyzeImageDataAsync(imageData, fileName, cancellationToken);
    }

    public async Task<VisionAnalysisResult> AnalyzeImageAsync(byte[] imageData, string fileName, CancellationToken cancellationToken = default)
    {
        return await AnalyzeImageDataAsync(imageData, fileName, cancellationToken);
    }

    /// <summary>
    /// The download uses the same shared HttpClient and is not wrapped in the core error handling.
    /// The file name is the text after the last separator, so ".../photos/gp9.jpg" gives "gp9.jpg".
    /// </summary>
    public async Task<VisionAnalysisResult> AnalyzeImageUrlAsync(string imageUrl, CancellationToken cancellationToken = default)
    {
        var imageData = await _httpClient.GetByteArrayAsync(imageUrl, cancellationToken);
        var fileName = Path.GetFileName(imageUrl);
        return await AnalyzeImageDataAsync(imageData, fileName, cancellationToken);
    }

    /// <summary>
    /// Images are analysed one after another, each with its own request and model rotation step.
    /// Results are keyed by file name, so a repeated name keeps only the later result, and empty
    /// input gives an empty dictionary.
    /// </summary>
    public async Task<Dictionary<string, VisionAnalysisResult>> AnalyzeBatchAsync(IEnumerable<(byte[] Data, string FileName)> images, CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<string, VisionAnalysisResult>();

        foreach (var (imageData, fileName) in images)
        {
            results[fileName] = await AnalyzeImageDataAsync(imageData, fileName, cancellationToken);
        }

        return results;
    }

    /// <summary>
    /// Core pipeline. startTime and currentModel are set before the try so that every failure
    /// result, including the one built in the catch, can report the elapsed time and the model
    /// used.
    /// </summary>
    private async Task<VisionAnalysisResult> AnalyzeImageDataAsync(byte[] imageData, string fileName, CancellationToken cancellationToken)
    {
        var startTime = DateTime.UtcNow;
        // Read once here so that logs and metadata name the model actually used, even after the
        // index advances further down.
        var currentModel = _modelsToTest[_currentModelIndex];

        try
        {
            var apiKey = await GetApiKeyAsync();
            // No request is made in this case; ProcessingTimeMs is reported as 0 and the model
            // index is not advanced.
            if (string.IsNullOrEmpty(apiKey))
            {
                _logger.LogError("OpenAI API key not found");
                return new VisionAnalysisResult
                {
                    ExtractedText = new List<string>(),
                    DetectedObjects = new Dictionary<string, decimal>(),
                    ExtractedData = new Dictionary<string, object>(),
                    Description = "API key not configured",
                    ConditionAssessment = "Unknown",
                    DetectedIssues = new List<string> { "OpenAI API key not found" },
                    Metadata = new AnalysisMetadata
                    {
                        ModelVersion = currentModel,
                        ProcessingTimeMs = 0,
                        ImageCount = 1,
                        AnalyzedAt = DateTime.UtcNow
                    }
                };
            }

            // Convert image to base64
            var base64Image = Convert.ToBase64String(imageData);

            // Prepare the request
            var requestBody = new
            {
                model = currentModel,
                messages = new[]
                {
                    new
                    {
                        // One user message whose content array holds a text part with the prompt
                        // and an image_url part with the data URL, the multi-part form the chat
                        // completions API takes for vision input.
                        role = "user",
                        content = new object[]
                        {
                            new
                            {
                                type = "text",
                                text = GetPrompt()
                            },
                            new
                            {
                                type = "image_url",
                                image_url = new
                                {
                                    url = $"data:image/jpeg;base64,{base64Image}",
                                    detail = "high"
                                }
                            }
                        }
                    }
                },
                max_tokens = 1000,
                temperature = 0.7
            };

            // Serialized with default options, so the anonymous property names such as image_url
            // and max_tokens go out exactly as written, in the snake_case form the API expects.
            var jsonContent = JsonSerializer.Serialize(requestBody);
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            // Set up the request
            _httpClient.DefaultRequestHeaders.Clear();
            // Headers are cleared first so that repeated calls do not stack up several
            // Authorization values.
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");

            _logger.LogInformation("Testing OpenAI model: {Model}", currentModel);

            // Make the API call
            var response = await _httpClient.PostAsync("https://api.openai.com/v1/chat/completions", content, cancellationToken);
            
            // The error body is logged and the index moves to the next model for the following
            // call, wrapping with the modulo: from index 4 of the five names it returns to 0.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("OpenAI API error for model {Model}: {StatusCode} - {Error}", 
                    currentModel, response.StatusCode, errorContent);
                
                // Move to next model for next attempt
                _currentModelIndex = (_currentModelIndex + 1) % _modelsToTest.Length;
                
                return new VisionAnalysisResult
                {
                    ExtractedText = new List<string>(),
                    DetectedObjects = new Dictionary<string, decimal>(),
                    ExtractedData = new Dictionary<string, object>(),
                    Description = "API error",
                    ConditionAssessment = "Unknown",
                    DetectedIssues = new List<string> { $"OpenAI API error: {response.StatusCode}" },
                    Metadata = new AnalysisMetadata
                    {
                        ModelVersion = currentModel,
                        ProcessingTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds,
                        ImageCount = 1,
                        AnalyzedAt = DateTime.UtcNow
                    }
                };
            }

            // Parse the response
            var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken);
            // SnakeCaseLower maps prompt_tokens, completion_tokens and total_tokens onto the Usage
            // properties; the single-word keys choices, message and content map unchanged.
            var visionResponse = JsonSerializer.Deserialize<OpenAIResponse>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            });

            // The null-conditional chain plus the type pattern covers a null envelope, missing or
            // empty choices, and null content in one check. An empty string still passes here.
            if (visionResponse?.Choices?.FirstOrDefault()?.Message?.Content is not string outputText)
            {
                _logger.LogWarning("No content in OpenAI response for model {Model}", currentModel);
                
                return new VisionAnalysisResult
                {
                    ExtractedText = new List<string>(),
                    DetectedObjects = new Dictionary<string, decimal>(),
                    ExtractedData = new Dictionary<string, object>(),
                    Description = "No response content",
                    ConditionAssessment = "Unknown",
                    DetectedIssues = new List<string> { "No content in OpenAI response" },
                    Metadata = new AnalysisMetadata
                    {
                        ModelVersion = currentModel,
                        ProcessingTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds,
                        ImageCount = 1,
                        AnalyzedAt = DateTime.UtcNow
                    }
                };
            }

            // Extract the structured data from the AI response
            var outputString = visionResponse?.Choices?.FirstOrDefault()?.Message?.Content ?? string.Empty;
            _logger.LogInformation("OpenAI {Model} response received, parsing JSON", currentModel);

            OpenAIAnalysisResult? analysisResult = null;
            try
            {
                // Case-insensitive matching lets camelCase keys such as "roadName" bind to
                // RoadName. A reply wrapped in markdown code fences, an empty string, or a value
                // of the wrong type (confidence 85.5 into an int) throws JsonException and sends
                // the text to the regex fallback.
                analysisResult = JsonSerializer.Deserialize<OpenAIAnalysisResult>(outputString, new JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true 
                });
            }
            catch (JsonException jsonEx)
            {
                _logger.LogWarning(jsonEx, "Failed to parse OpenAI response, attempting fallback parsing");
                
                // Try to extract key data with regex as fallback
                analysisResult = ExtractDataFromJson(outputString);
            }

            // Reached when the text deserializes to null, for example a reply that is just the
            // JSON literal null, or when the fallback returns null. The raw reply is kept as the
            // Description.
            if (analysisResult == null)
            {
                _logger.LogWarning("Could not parse OpenAI response");
                
                return new VisionAnalysisResult
                {
                    ExtractedText = new List<string>(),
                    DetectedObjects = new Dictionary<string, decimal>(),
                    ExtractedData = new Dictionary<string, object>(),
                    Description = outputString,
                    ConditionAssessment = "Unknown",
                    DetectedIssues = new List<string> { "Could not parse OpenAI response" },
                    Metadata = new AnalysisMetadata
                    {
                        ModelVersion = currentModel,
                        ProcessingTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds,
                        ImageCount = 1,
                        AnalyzedAt = DateTime.UtcNow
                    }
                };
            }

            // Measured once here, so the figure covers the key lookup, the HTTP round trip and
            // both parsing steps, but not building the result.
            var processingTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;

            // Calculate estimated cost
            decimal? estimatedCost = null;
            if (visionResponse?.Usage != null)
            {
                // Fixed rates of 0.01 per thousand prompt tokens and 0.03 per thousand completion
                // tokens, in decimal arithmetic. For example, 1200 prompt and 300 completion
                // tokens give 0.012 + 0.009 = 0.021. Without Usage the cost stays null.
                var inputCost = visionResponse.Usage.PromptTokens * 0.01m / 1000;
                var outputCost = visionResponse.Usage.CompletionTokens * 0.03m / 1000;
                estimatedCost = inputCost + outputCost;
            }

            _logger.LogInformation("Successfully analyzed image with OpenAI {Model} in {Time}ms", 
                currentModel, processingTimeMs);

            // Move to next model for next request (load balancing)
            _currentModelIndex = (_currentModelIndex + 1) % _modelsToTest.Length;

            // Missing values are replaced so that no entry is null: strings become empty, scale
            // becomes "HO" and confidence becomes 75, stored as a boxed int.
            var extractedData = new Dictionary<string, object>
            {
                ["roadName"] = analysisResult.RoadName ?? string.Empty,
                ["roadNumber"] = analysisResult.RoadNumber ?? string.Empty,
                ["reportingMark"] = analysisResult.ReportingMark ?? string.Empty,
                ["modelType"] = analysisResult.ModelType ?? string.Empty,
                ["manufacturer"] = analysisResult.Manufacturer ?? string.Empty,
                ["scale"] = analysisResult.Scale ?? "HO",
                ["era"] = analysisResult.Era ?? string.Empty,
                ["aarType"] = analysisResult.AarType ?? string.Empty,
                ["paintScheme"] = analysisResult.PaintScheme ?? string.Empty,
                ["confidence"] = analysisResult.Confidence ?? 75
            };

            // A single entry keyed by the model type, with confidence scaled to 0–1 (85 becomes
            // 0.85m). No entry is added when ModelType is null or empty.
            var detectedObjects = new Dictionary<string, decimal>();
            if (!string.IsNullOrEmpty(analysisResult.ModelType))
            {
                detectedObjects[analysisResult.ModelType] = (analysisResult.Confidence ?? 75) / 100m;
            }

            // ExtractedText keeps only the non-empty values among reporting mark and road number,
            // in that order, so it holds zero to two items. A missing condition defaults to "Good"
            // and missing defects to an empty list.
            return new VisionAnalysisResult
            {
                ExtractedText = new[] { analysisResult.ReportingMark ?? string.Empty, analysisResult.RoadNumber ?? string.Empty }
                    .Where(s => !string.IsNullOrEmpty(s)).ToList(),
                DetectedObjects = detectedObjects,
                ExtractedData = extractedData,
                Description = analysisResult.TechnicalDetails,
                ConditionAssessment = analysisResult.PhysicalCondition ?? "Good",
                DetectedIssues = analysisResult.DefectsList ?? new List<string>(),
                Metadata = new AnalysisMetadata
                {
                    ModelVersion = currentModel,
                    ProcessingTimeMs = processingTimeMs,
                    ImageCount = 1,
                    AnalyzedAt = DateTime.UtcNow,
                    InputTokens = visionResponse?.Usage?.PromptTokens,
                    OutputTokens = visionResponse?.Usage?.CompletionTokens,
                    TotalTokens = visionResponse?.Usage?.TotalTokens,
                    EstimatedCostUsd = estimatedCost
                }
            };
        }
        catch (Exception ex)
        {
            // This catch covers serialization, network and timeout failures and also cancellation,
            // which is returned as a failure result instead of being rethrown. The model index
            // does not advance on this path.
            _logger.LogError(ex, "Error analyzing image with OpenAI model {Model}", currentModel);
            
            return new VisionAnalysisResult
            {
                ExtractedText = new List<string>(),
                DetectedObjects = new Dictionary<string, decimal>(),
                ExtractedData = new Dictionary<string, object>(),
                Description = "Analysis failed",
                ConditionAssessment = "Unknown",
                DetectedIssues = new List<string> { $"Analysis error: {ex.Message}" },
                Metadata = new AnalysisMetadata
                {
                    ModelVersion = currentModel,
                    ProcessingTimeMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds,
                    ImageCount = 1,
                    AnalyzedAt = DateTime.UtcNow
                }
            };
        }
    }

    /// <summary>
    /// The sample keys in this JSON must stay in step with the OpenAIAnalysisResult property names
    /// and the field names passed to the regex helpers; renaming one without the others leaves that
    /// field empty.
    /// </summary>
    private string GetPrompt()
    {
        return """
            You are an expert model railroad collector and appraiser. Analyze this image of model railroad equipment and provide detailed information.

            Please provide your analysis in the following JSON format:
            {
              "confidence": 85,
              "roadName": "Union Pacific",
              "roadNumber": "844",
              "reportingMark": "UP 844",
              "modelType": "4-8-4 Northern Steam Locomotive",
              "manufacturer": "Athearn Genesis",
              "scale": "HO",
              "era": "1940s-1950s",
              "aarType": "Steam Locomotive",
              "paintScheme": "Black with Gray",
              "physicalCondition": "Excellent",
              "notableFeatures": ["DCC Sound", "Smoke Generator", "LED Lighting"],
              "defectsList": [],
              "technicalDetails": "Detailed technical description of the model"
            }

            Be specific and accurate in your analysis.
            """;
    }

    // Response models for OpenAI API
    public class OpenAIResponse
    {
        /// <summary>
        /// Only the parts of the chat completions envelope that the service reads are modelled;
        /// other properties in the response are ignored during deserialization.
        /// </summary>
        public List<Choice>? Choices { get; set; }
        public Usage? Usage { get; set; }
    }

    public class Choice
    {
        public Message? Message { get; set; }
    }

    public class Message
    {
        /// <summary>
        /// If the API returned content that is not a JSON string, deserializing the envelope would
        /// throw and the outer catch would turn it into a failure result.
        /// </summary>
        public string? Content { get; set; }
    }

    public class Usage
    {
        /// <summary>
        /// Filled from the snake_case usage keys through the naming policy; a missing key leaves
        /// the value at 0.
        /// </summary>
        public int PromptTokens { get; set; }
        public int CompletionTokens { get; set; }
        public int TotalTokens { get; set; }
    }

    /// <summary>
    /// Mirrors the prompt's JSON keys. Every property is nullable so that absent keys can be told
    /// apart from real values and replaced with defaults later.
    /// </summary>
    public class OpenAIAnalysisResult
    {
        public int? Confidence { get; set; }
        public string? RoadName { get; set; }
        public string? RoadNumber { get; set; }
        public string? ReportingMark { get; set; }
        public string? ModelType { get; set; }
        public string? Manufacturer { get; set; }
        public string? Scale { get; set; }
        public string? Era { get; set; }
        public string? AarType { get; set; }
        public string? PaintScheme { get; set; }
        public string? PhysicalCondition { get; set; }
        public List<string>? NotableFeatures { get; set; }
        public List<string>? DefectsList { get; set; }
        public string? TechnicalDetails { get; set; }
    }

    // Helper methods for JSON extraction
    private OpenAIAnalysisResult? ExtractDataFromJson(string jsonText)
    {
        // Builds the result one field at a time from the raw text. Each helper returns null when
        // its key is not found, and the defaults of 75, "HO" and "Good" are applied here as well.
        // The catch turns any failure into null, which the caller then reports as an unparsable
        // reply.
        try
        {
            return new OpenAIAnalysisResult
            {
                Confidence = ExtractIntValue(jsonText, "confidence") ?? 75,
                RoadName = ExtractStringValue(jsonText, "roadName"),
                RoadNumber = ExtractStringValue(jsonText, "roadNumber"),
                ReportingMark = ExtractStringValue(jsonText, "reportingMark"),
                ModelType = ExtractStringValue(jsonText, "modelType"),
                Manufacturer = ExtractStringValue(jsonText, "manufacturer"),
                Scale = ExtractStringValue(jsonText, "scale") ?? "HO",
                Era = ExtractStringValue(jsonText, "era"),
                AarType = ExtractStringValue(jsonText, "aarType"),
                PaintScheme = ExtractStringValue(jsonText, "paintScheme"),
                PhysicalCondition = ExtractStringValue(jsonText, "physicalCondition") ?? "Good",
                NotableFeatures = ExtractArrayValues(jsonText, "notableFeatures"),
                DefectsList = ExtractArrayValues(jsonText, "defectsList"),
                TechnicalDetails = ExtractStringValue(jsonText, "technicalDetails")
            };
        }
        catch
        {
            return null;
        }
    }

    private static string? ExtractStringValue(string json, string fieldName)
    {
        // Matches the quoted field name, a colon with optional whitespace, and captures a quoted
        // value up to the next quote: "era": "1940s-1950s" yields 1940s-1950s. The first
        // occurrence wins. A value that is a number or null does not match, and a value containing
        // an escaped quote is cut at that quote.
        var pattern = $@"""{fieldName}""\s*:\s*""([^""]*?)""";
        var match = System.Text.RegularExpressions.Regex.Match(json, pattern);
        return match.Success ? match.Groups[1].Value : null;
    }

    private static int? ExtractIntValue(string json, string fieldName)
    {
        // Captures only a run of unsigned digits, so "confidence": 85.5 gives 85, while a negative
        // or quoted value gives null. A run too long for int fails TryParse and also gives null.
        var pattern = $@"""{fieldName}""\s*:\s*(\d+)";
        var match = System.Text.RegularExpressions.Regex.Match(json, pattern);
        return match.Success && int.TryParse(match.Groups[1].Value, out var result) ? result : null;
    }

    private static List<string>? ExtractArrayValues(string json, string fieldName)
    {
        // Captures everything between the opening bracket and the first closing bracket, then
        // takes each quoted string inside and drops blank ones. An empty array such as
        // "defectsList": [] ends up as null, which the main path turns back into an empty list.
        var pattern = $@"""{fieldName}""\s*:\s*\[([^\]]*)\]";
        var match = System.Text.RegularExpressions.Regex.Match(json, pattern);
        if (!match.Success)
        {
            return null;
        }

        var values = System.Text.RegularExpressions.Regex.Matches(match.Groups[1].Value, @"""([^""]*?)""")
            .Select(m => m.Groups[1].Value)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();

        return values.Any() ? values : null;
    }

    /// <summary>
    /// Each photo becomes its own request through AnalyzeBatchAsync, with its own rotation step,
    /// and only one of the per-image results is returned. With no photos, FirstOrDefault yields a
    /// default pair whose Value is null, so the placeholder result with ImageCount 0 is returned
    /// instead.
    /// </summary>
    public async Task<VisionAnalysisResult> AnalyzeImagesWithPositionsAsync(IEnumerable<PhotoWithPosition> photos, NorraTia.Domain.Enums.RollingStockType? itemType = null, CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("OpenAI Vision does not support position-aware analysis. Falling back to batch processing.");
        
        // Projects each photo into the (Data, FileName) tuple shape that AnalyzeBatchAsync
        // enumerates.
        var imageData = photos.Select(p => (p.ImageData, p.FileName)).ToList();
        var results = await AnalyzeBatchAsync(imageData, cancellationToken);
        
        return results.FirstOrDefault().Value ?? new VisionAnalysisResult
        {
            ExtractedText = new(),
            DetectedObjects = new(),
            ExtractedData = new(),
            Description = "Analysis failed",
            ConditionAssessment = null,
            DetectedIssues = new List<string> { "OpenAI Vision analysis not available" },
            Metadata = new() { ProcessingTimeMs = 0, ImageCount = 0, AnalyzedAt = DateTime.UtcNow }
        };
    }
}
