/*
 * Turns a certification module's source fields into stored lesson content and then into
 * illustrations, in two separate passes. GenerateModuleContentAsync asks the Azure OpenAI chat
 * endpoint for the lesson JSON, has the script generator write the video script, turns each of the
 * script's visual cues into an image prompt without a URL, and saves all three on the module with
 * a SHA-256 hash of the source fields. GenerateIllustrationsOnlyAsync later reads those saved
 * prompts, makes and uploads an image for each prompt that still lacks a URL, and writes the URLs
 * back into the same prompt JSON. GetContentStatusAsync reads that JSON and the stored hash to
 * report what each module has, what is pending and whether its source has changed.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Interfaces.Training;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Training;

/// <summary>
/// Generates a certification module's lesson document (GPT on Azure OpenAI, as JSON with sections
/// and knowledge checks), its video script (handed on to <see cref="ITrainingScriptGeneratorService"/>)
/// and image prompts from the script's visual cues; illustrations for those prompts come from FLUX
/// and are uploaded to storage. The hash of the module's source fields marks content as stale.
/// </summary>
public class TrainingContentGeneratorService : ITrainingContentGeneratorService
{
    private readonly TenantDbContext _context;
    private readonly ITrainingScriptGeneratorService _scriptGenerator;
    private readonly IFluxImageGenerationClient _imageClient;
    private readonly IStorageService _storage;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TrainingContentGeneratorService> _logger;

    public TrainingContentGeneratorService(
        TenantDbContext context,
        ITrainingScriptGeneratorService scriptGenerator,
        IFluxImageGenerationClient imageClient,
        IStorageService storage,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<TrainingContentGeneratorService> logger)
    {
        _context = context;
        _scriptGenerator = scriptGenerator;
        _imageClient = imageClient;
        _storage = storage;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Every handled failure returns Success false with an ErrorMessage and saves nothing. Errors
    /// from CallGptAsync or the JSON check are thrown to the caller, not reported in the result.
    /// Content that is kept gives Success true with DocumentGenerated and VideoScriptGenerated left
    /// false.
    /// </summary>
    public async Task<ContentGenerationResult> GenerateModuleContentAsync(Guid moduleId, bool forceRegenerate = false, CancellationToken ct = default)
    {
        var result = new ContentGenerationResult { ModuleId = moduleId, GeneratedAt = DateTime.UtcNow };
        // The definition is loaded because both the prompt and the script generator read it.
        var module = await _context.CertificationModules.Include(m => m.CertificationDefinition)
            .FirstOrDefaultAsync(m => m.Id == moduleId, ct);
        if (module == null)
        {
            result.ErrorMessage = "Module not found";
            return result;
        }

        result.ModuleCode = module.ModuleCode;
        result.ModuleTitle = module.Title;
        // Computed before generating, so the stored hash describes the source the new content was
        // made from.
        var hash = SourceHash(module);
        // Content that exists and was made from the current source is kept.
        if (!forceRegenerate && module.HasStructuredContent && module.VideoScriptJson != null && !module.NeedsContentRegeneration(hash))
        {
            result.Success = true;
            return result;
        }

        var document = await CallGptAsync(BuildDocumentPrompt(module), ct);
        if (string.IsNullOrEmpty(document))
        {
            result.ErrorMessage = "AI service returned empty response";
            return result;
        }
        // Invalid JSON throws JsonException out of the method before anything is saved.
        using (JsonDocument.Parse(document)) { } // the lesson is stored only if it is JSON

        // If the script fails, the lesson generated above is discarded, since nothing is saved
        // until both succeed.
        var script = await _scriptGenerator.GenerateModuleScriptAsync(module, module.CertificationDefinition, ct);
        if (!script.IsSuccessful)
        {
            result.ErrorMessage = script.ErrorMessage;
            return result;
        }

        // Each cue becomes one prompt with a null ImageUrl, so the illustration pass sees all of
        // them as pending. Regenerating replaces the list, so URLs from earlier illustrations are
        // dropped.
        var imagePrompts = JsonSerializer.Serialize(script.VisualCues.Select(c => new ImagePrompt { Prompt = c }).ToList());
        // Written in the shape the video generator reads (Scenes with Index, Title, Content).
        var videoScript = JsonSerializer.Serialize(new
        {
            Scenes = script.Scenes.Select((s, i) => new { Index = i, Title = s.ScreenText ?? string.Empty, Content = s.SpeakerText?.Trim() ?? string.Empty }),
            script.Script,
            script.EstimatedDurationSeconds
        });
        // Both setters get the same prompts and hash, and the single save below writes the lesson
        // and the script together.
        module.SetStructuredContent(document, imagePrompts, hash);
        module.SetVideoScript(videoScript, imagePrompts, hash);
        await _context.SaveChangesAsync(ct);

        result.Success = true;
        result.DocumentGenerated = true;
        result.VideoScriptGenerated = true;
        result.ImagePromptsCount = script.VisualCues.Count;
        return result;
    }

    /// <summary>
    /// Modules run one after another in SequenceOrder because they share this DbContext, which EF
    /// Core does not allow concurrent operations on. An exception from any module ends the loop and
    /// loses the results gathered so far.
    /// </summary>
    public async Task<List<ContentGenerationResult>> GenerateCertificationContentAsync(Guid certificationId, bool forceRegenerate = false, CancellationToken ct = default)
    {
        var moduleIds = await _context.CertificationModules
            .Where(m => m.CertificationDefinitionId == certificationId && m.IsActive)
            .OrderBy(m => m.SequenceOrder)
            .Select(m => m.Id)
            .ToListAsync(ct);
        var results = new List<ContentGenerationResult>();
        foreach (var moduleId in moduleIds)
            results.Add(await GenerateModuleContentAsync(moduleId, forceRegenerate, ct));
        return results;
    }

    public async Task<List<ModuleContentStatus>> GetContentStatusAsync(Guid? certificationId = null, CancellationToken ct = default)
    {
        // With certificationId null, every active module of every certification is reported.
        var modules = await _context.CertificationModules.AsNoTracking().Include(m => m.CertificationDefinition)
            .Where(m => m.IsActive && (certificationId == null || m.CertificationDefinitionId == certificationId))
            .ToListAsync(ct);
        return modules.Select(m =>
        {
            var prompts = ReadPrompts(m.ImagePromptsJson);
            return new ModuleContentStatus
            {
                ModuleId = m.Id,
                CertificationId = m.CertificationDefinitionId,
                CertificationName = m.CertificationDefinition.Name,
                ModuleCode = m.ModuleCode,
                ModuleTitle = m.Title,
                HasDocument = m.HasStructuredContent,
                HasVideoScript = !string.IsNullOrEmpty(m.VideoScriptJson),
                HasImagePrompts = prompts.Count > 0,
                HasGeneratedImages = prompts.Any(p => p.ImageUrl != null),
                PendingImageCount = prompts.Count(p => p.ImageUrl == null),
                ContentGeneratedAt = m.ContentGeneratedAt,
                ContentGenerationHash = m.ContentGenerationHash,
                // Only generated content can go stale; a module without any is simply missing it.
                NeedsRegeneration = m.ContentGenerationHash != null && m.NeedsContentRegeneration(SourceHash(m))
            };
        }).ToList();
    }

    /// <summary>
    /// One failed image does not stop the loop. It is counted and logged, and the remaining prompts
    /// are still tried. Success is true only when nothing failed, so a module with no pending
    /// prompts succeeds with zero images.
    /// </summary>
    public async Task<IllustrationGenerationResult> GenerateIllustrationsOnlyAsync(Guid moduleId, CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new IllustrationGenerationResult { ModuleId = moduleId };
        var module = await _context.CertificationModules.FirstOrDefaultAsync(m => m.Id == moduleId, ct);
        if (module == null)
        {
            result.ErrorMessage = "Module not found";
            return result;
        }

        result.ModuleCode = module.ModuleCode;
        var prompts = ReadPrompts(module.ImagePromptsJson);
        result.ImagesFound = prompts.Count;
        // The file name comes from the prompt's position, so retrying the same prompt uploads to
        // the same path. For example, the third prompt of module MOD-101 goes to
        // training/mod-101/illustration-3.png.
        for (var i = 0; i < prompts.Count; i++)
        {
            // Prompts that already have a URL are skipped, so a rerun only fills the gaps left by
            // failures.
            if (prompts[i].ImageUrl != null)
                continue;
            try
            {
                var image = await _imageClient.GenerateAsync(new FluxImageGenerationRequest { Prompt = prompts[i].Prompt }, ct);
                prompts[i].ImageUrl = await _storage.UploadFileAsync(image.ImageBytes,
                    $"training/{module.ModuleCode.ToLowerInvariant()}/illustration-{i + 1}.png", image.ContentType, ct);
                result.GeneratedUrls.Add(prompts[i].ImageUrl!);
                result.ImagesGenerated++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                result.ImagesFailed++;
                _logger.LogWarning(ex, "Illustration {Index} of module {ModuleCode} failed", i + 1, module.ModuleCode);
            }
        }

        // Successful images are saved even when others failed. The serialized list still holds the
        // failed prompts with null URLs, so the next run retries only those.
        if (result.ImagesGenerated > 0)
        {
            // The script and its hash stay as they are; only the prompts gain their image URLs.
            module.SetVideoScript(module.VideoScriptJson ?? string.Empty, JsonSerializer.Serialize(prompts), module.ContentGenerationHash ?? string.Empty);
            await _context.SaveChangesAsync(ct);
        }

        result.Success = result.ImagesFailed == 0;
        result.Duration = stopwatch.Elapsed;
        return result;
    }

    /// <summary>
    /// Both the writer in GenerateModuleContentAsync and ReadPrompts use this class with default
    /// serializer options, so the stored JSON property names are Prompt and ImageUrl, matched
    /// case-sensitively on read.
    /// </summary>
    private sealed class ImagePrompt
    {
        public string Prompt { get; set; } = string.Empty;
        public string? ImageUrl { get; set; }
    }

    /// <summary>
    /// Null or empty text and the JSON literal null all give an empty list; malformed JSON throws.
    /// </summary>
    private static List<ImagePrompt> ReadPrompts(string? json) =>
        string.IsNullOrEmpty(json) ? [] : JsonSerializer.Deserialize<List<ImagePrompt>>(json) ?? [];

    /// <summary>Hash of the fields the content is generated from.</summary>
    private static string SourceHash(CertificationModule module) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',
            module.Title, module.Description, module.ObjectivesJson, module.KnowledgeCheckJson, module.Era))));

    /// <summary>
    /// The doubled braces become literal braces of the JSON template. A null ObjectivesJson becomes
    /// "[]" and a null Era becomes "any". A DurationMinutes of 0 or less is raised to 1, so the
    /// prompt asks for about 1 minute.
    /// </summary>
    private static string BuildDocumentPrompt(CertificationModule module) => $@"Write the lesson document for the training module ""{module.Title}"" ({module.ModuleCode}) of the certification ""{module.CertificationDefinition.Name}"" at NorraTia University.

Module description: {module.Description}
Learning objectives (JSON): {module.ObjectivesJson ?? "[]"}
Era: {module.Era ?? "any"}
Length: about {Math.Max(module.DurationMinutes, 1)} minutes of reading.

Reply with one JSON object only:
{{""title"": string, ""sections"": [{{""heading"": string, ""body"": string, ""examples"": [string]}}],
 ""knowledgeChecks"": [{{""id"": ""q1"", ""question"": string, ""questionType"": ""multiple-choice"", ""options"": [string], ""correctAnswer"": 0-based index, ""points"": 10}}]}}
Give 3 to 5 knowledge checks that test the objectives.";

    /// <summary>
    /// Missing endpoint or key throws before any request is sent. When no deployment is configured,
    /// gpt-4o is used.
    /// </summary>
    private async Task<string?> CallGptAsync(string prompt, CancellationToken ct)
    {
        var endpoint = _configuration["AzureOpenAI:Endpoint"];
        var apiKey = _configuration["AzureOpenAI:ApiKey"];
        var deploymentName = _configuration["AzureOpenAI:GptDeployment"] ?? "gpt-4o";
        if (string.IsNullOrEmpty(endpoint) || string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("AzureOpenAI:Endpoint and AzureOpenAI:ApiKey are not configured");

        var client = _httpClientFactory.CreateClient("AzureOpenAI");
        // IHttpClientFactory hands out a new HttpClient on each CreateClient call, so the key
        // header is added once per call rather than accumulating.
        client.DefaultRequestHeaders.Add("api-key", apiKey);
        // The json_object response format makes the service reply with a JSON object, which the
        // caller then checks with JsonDocument.Parse.
        var request = new
        {
            messages = new object[]
            {
                new { role = "system", content = "You are a professional training content developer for NorraTia University. You write accurate, well-structured lessons on model railroad operations and the NorraTia platform." },
                new { role = "user", content = prompt }
            },
            response_format = new { type = "json_object" }
        };
        using var response = await client.PostAsJsonAsync(
            $"{endpoint}/openai/deployments/{deploymentName}/chat/completions?api-version=2024-02-01", request, ct);
        // A non-success status throws HttpRequestException here instead of returning null.
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // A missing property throws, while a null content yields null, which the caller treats as
        // an empty response.
        return reply.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
    }
}
