/*
 * Loads up to 100 non-deleted rolling stock records for one organization, summarizes them into a
 * text prompt, and asks an Azure OpenAI chat deployment for wishlist suggestions returned as a
 * JSON array. HandleAsync builds the prompt and wraps the outcome in a Result. CallOpenAIAsync
 * reads the connection settings, posts the chat request, takes the first choice's message text,
 * strips code fences and deserializes it into recommendation DTOs. An empty collection returns
 * before any configuration is read or any HTTP call is made. Any exception from the AI call path
 * is logged and turned into a failed Result rather than thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to trigger AI-powered wishlist recommendations for an organization.
/// Analyzes collection patterns and suggests complementary items.
/// </summary>
public class GenerateWishlistRecommendationsCommand : ICommand<Result<GenerateWishlistRecommendationsResultDto>>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Fixed value exposed through ITrackedCommand; every instance reports the same code.
    /// </summary>
    public string OperationCode => "WISH_RECO";
    /// <summary>
    /// Only interpolated into the prompt as the requested count; nothing checks how many items the
    /// model actually returns, so the list can be longer or shorter.
    /// </summary>
    public int MaxRecommendations { get; set; } = 10;
}

/// <summary>
/// Handler that generates AI-powered wishlist recommendations using Azure OpenAI.
/// </summary>
public class GenerateWishlistRecommendationsCommandHandler : ICommandHandler<GenerateWishlistRecommendationsCommand, Result<GenerateWishlistRecommendationsResultDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<GenerateWishlistRecommendationsCommandHandler> _logger;

    public GenerateWishlistRecommendationsCommandHandler(
        IApplicationDbContext context,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<GenerateWishlistRecommendationsCommandHandler> logger)
    {
        _context = context;
        // Uses the named client, so any defaults or handlers registered under this name apply; the
        // full URL is built per request in CallOpenAIAsync.
        _httpClient = httpClientFactory.CreateClient("AzureOpenAI");
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// The query applies no ordering, so for larger collections an arbitrary 100 rows are
    /// summarized, and TotalCollectionItems later reports that loaded count rather than the full
    /// collection size.
    /// </summary>
    public async Task<Result<GenerateWishlistRecommendationsResultDto>> HandleAsync(
        GenerateWishlistRecommendationsCommand command,
        CancellationToken cancellationToken = default)
    {
        // Get user's current collection
        var collectionItems = await _context.RollingStocks
            .Where(r => r.OrganizationId == command.OrganizationId && r.DeletedAt == null)
            .Select(r => new
            {
                r.ReportingMark,
                r.RoadName,
                r.Type,
                r.Scale,
                r.Manufacturer,
                r.ModelNumber
            })
            .Take(100)
            .ToListAsync(cancellationToken);

        // With no items this returns success with an empty list and a zero count, without
        // contacting the AI service, so missing endpoint or key settings are not detected on this
        // path.
        if (!collectionItems.Any())
        {
            return Result<GenerateWishlistRecommendationsResultDto>.Success(
                new GenerateWishlistRecommendationsResultDto
                {
                    Recommendations = new List<WishlistRecommendationDto>(),
                    TotalCollectionItems = 0,
                    GeneratedAt = DateTime.UtcNow
                });
        }

        // Build prompt for AI analysis
        var collectionSummary = string.Join("\n", collectionItems.Select(i =>
            $"- {i.Type} {i.RoadName} {i.ReportingMark} (Scale: {i.Scale}, Manufacturer: {i.Manufacturer ?? "Unknown"})"));

        // Verbatim interpolated string: doubled quotes and doubled braces become literal quotes
        // and braces, so the JSON example reaches the model intact and names the keys the
        // deserializer must bind. Each summary line has the form "- {Type} {RoadName}
        // {ReportingMark} (Scale: ..., Manufacturer: ...)", with a null Manufacturer written as
        // Unknown and other null fields left blank.
        var prompt = $@"Based on this model railroad collection ({collectionItems.Count} items):

{collectionSummary}

Suggest {command.MaxRecommendations} REAL, CURRENTLY AVAILABLE products this collector should add to their wishlist.

CRITICAL REQUIREMENTS:
1. ONLY suggest products that actually exist from major manufacturers
2. Use ACCURATE manufacturer product numbers - do NOT invent or guess numbers
3. If unsure of exact model number, set ModelNumber to null rather than guessing
4. Focus on products currently in production or commonly available used

Product Number Format Guide:
- Athearn: ATH12345, ATH-G12345 (Genesis)
- Walthers: 910-##### (current), 920-##### (Proto)
- Kato: 176-####, 106-#### (sets)
- Broadway Limited: BLI-####
- ScaleTrains: SXT#####
- Atlas: ATL-######
- Bachmann: BAC-#####
- Rapido: RPI-######

Consider suggesting:
1. Complementary rolling stock (matching road names, eras)
2. Missing car types (if they have locomotives but few freight cars, suggest freight)
3. Currently manufactured items from same brand
4. Operational needs (cabooses, maintenance-of-way)

Return ONLY a JSON array (no markdown, no explanation) with this exact format:
[
  {{
    ""Name"": ""Descriptive product name matching real catalog entry"",
    ""Manufacturer"": ""Exact brand name (Athearn, Walthers, Kato, etc.)"",
    ""ModelNumber"": ""Real catalog number or null if uncertain"",
    ""Scale"": ""HO or N or O etc"",
    ""EstimatedPrice"": 149.99,
    ""Reason"": ""Brief reason why this fits their collection"",
    ""ConfidenceScore"": 85
  }}
]

IMPORTANT: Only include ModelNumber if you are certain it is the correct, real product number. It's better to return null than an incorrect number.";

        // Only the AI call sits in the try, so configuration errors, HTTP failures, unexpected
        // response shapes, JSON errors and cancellation exceptions all end up in the catch.
        try
        {
            // Call Azure OpenAI
            var recommendations = await CallOpenAIAsync(prompt, cancellationToken);

            return Result<GenerateWishlistRecommendationsResultDto>.Success(
                new GenerateWishlistRecommendationsResultDto
                {
                    Recommendations = recommendations,
                    TotalCollectionItems = collectionItems.Count,
                    GeneratedAt = DateTime.UtcNow
                });
        }
        catch (Exception ex)
        {
            // The exception message is copied into the failure text, so callers see the underlying
            // error wording.
            _logger.LogError(ex, "Failed to generate wishlist recommendations");
            return Result<GenerateWishlistRecommendationsResultDto>.Failure(
                $"AI recommendation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the parsed list, or an empty list when the model's reply text is blank or the JSON
    /// literal null; every other problem surfaces as an exception for HandleAsync to catch.
    /// </summary>
    private async Task<List<WishlistRecommendationDto>> CallOpenAIAsync(
        string prompt,
        CancellationToken cancellationToken)
    {
        // Endpoint and key are required and throw InvalidOperationException when absent; the
        // deployment name falls back to a default. The endpoint is concatenated directly into the
        // URL, so it is expected without a trailing slash.
        var endpoint = _configuration["AzureOpenAI:Endpoint"]
            ?? throw new InvalidOperationException("Azure OpenAI endpoint not configured");
        var apiKey = _configuration["AzureOpenAI:ApiKey"]
            ?? throw new InvalidOperationException("Azure OpenAI API key not configured");
        var deploymentName = _configuration["AzureOpenAI:DeploymentName"] ?? "gpt-4o";

        // Serialized with default System.Text.Json options, so the lowercase member names become
        // the exact JSON keys of the chat completions body. The low temperature favours repeatable
        // answers, and max_tokens caps the reply, so a long list can be cut off and then fail to
        // deserialize.
        var requestBody = new
        {
            messages = new[]
            {
                new
                {
                    role = "system",
                    content = @"You are a model railroad product expert with deep knowledge of HO, N, and O scale trains from manufacturers like Athearn, Walthers, Kato, Broadway Limited, ScaleTrains, Atlas, Bachmann, and Rapido.

CRITICAL: You must ONLY recommend products that actually exist with accurate manufacturer catalog numbers. Never invent or guess product numbers. If you're not 100% certain of a model number, return null for that field. Accuracy is more important than completeness.

Return only valid JSON arrays with no additional text."
                },
                new { role = "user", content = prompt }
            },
            max_tokens = 2000,
            temperature = 0.3
        };

        var request = new HttpRequestMessage(HttpMethod.Post,
            $"{endpoint}/openai/deployments/{deploymentName}/chat/completions?api-version=2024-02-01");
        // Azure OpenAI key authentication uses the api-key header rather than a bearer token.
        request.Headers.Add("api-key", apiKey);
        request.Content = new StringContent(
            JsonSerializer.Serialize(requestBody),
            System.Text.Encoding.UTF8,
            "application/json");

        var response = await _httpClient.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException, which HandleAsync reports as a failed
        // Result.
        response.EnsureSuccessStatusCode();

        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        // The using disposes the document's pooled buffers; the needed text is copied out as a
        // string before that happens.
        using var document = JsonDocument.Parse(responseJson);

        // Reads choices[0].message.content; an empty choices array or a missing property throws,
        // and a JSON null content yields a null string.
        var content = document.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();

        if (string.IsNullOrWhiteSpace(content))
        {
            return new List<WishlistRecommendationDto>();
        }

        // Parse JSON response
        content = content.Trim();
        // Removes a leading ```json or ``` fence and a trailing ``` when the model wraps its
        // output; for example "```json\n[...]\n```" becomes "[...]" after the final Trim.
        if (content.StartsWith("```json")) content = content.Substring(7);
        if (content.StartsWith("```")) content = content.Substring(3);
        if (content.EndsWith("```")) content = content.Substring(0, content.Length - 3);
        content = content.Trim();

        // Case-insensitive binding tolerates key casing that differs from the DTO's property
        // names; any text left outside the array, or malformed JSON, throws JsonException.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var recommendations = JsonSerializer.Deserialize<List<WishlistRecommendationDto>>(content, options);

        return recommendations ?? new List<WishlistRecommendationDto>();
    }
}
