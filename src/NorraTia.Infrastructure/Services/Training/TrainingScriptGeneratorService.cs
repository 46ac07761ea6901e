/*
 * Produces narrated training scripts for certification modules by sending a prompt to an Azure
 * OpenAI chat-completions deployment and turning the reply into scenes, visual cues and knowledge
 * checks. GenerateModuleScriptAsync builds the prompt from the module and its certification and
 * calls CallGptAsync. ParseScriptResponse then splits the reply on ### headers, and
 * CalculateDuration turns word counts into seconds at the shared 150 words-per-minute rate. The
 * prompt asks for exactly the header and bracket markers the parser looks for, so the two must
 * change together. GenerateCertificationScriptsAsync runs that module path for each module in
 * sequence order, one at a time.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Training;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services.Training;

/// <summary>
/// Service for generating training video scripts using GPT
/// </summary>
public class TrainingScriptGeneratorService : ITrainingScriptGeneratorService
{
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TrainingScriptGeneratorService> _logger;

    // Average speaking rate for training videos (words per minute)
    private const int WordsPerMinute = 150;

    public TrainingScriptGeneratorService(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<TrainingScriptGeneratorService> logger)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<TrainingScriptResult> GenerateModuleScriptAsync(
        CertificationModule module,
        CertificationDefinition certification,
        CancellationToken ct = default)
    {
        // The result is created before the call so its identifying fields are filled even when
        // generation fails. IsSuccessful is set only at the end of the success path, so a failed
        // run returns with only ErrorMessage added.
        var result = new TrainingScriptResult
        {
            ModuleId = module.Id,
            ModuleCode = module.ModuleCode,
            ModuleTitle = module.Title
        };

        try
        {
            var prompt = BuildScriptPrompt(module, certification);
            var response = await CallGptAsync(prompt, ct);

            // An empty reply is reported as a failure without parsing. CallGptAsync turns a null
            // content into an empty string, so both cases end here.
            if (string.IsNullOrEmpty(response))
            {
                result.ErrorMessage = "AI service returned empty response";
                return result;
            }

            var parsedScript = ParseScriptResponse(response);

            result.Script = parsedScript.FullScript;
            result.Scenes = parsedScript.Scenes;
            result.VisualCues = parsedScript.VisualCues;
            result.KnowledgeChecks = parsedScript.KnowledgeChecks;
            // Duration comes from the full script, which also holds the cue and check marker
            // lines. It can therefore differ from the sum of the scene durations, which count only
            // narration.
            result.EstimatedDurationSeconds = CalculateDuration(result.Script);
            result.IsSuccessful = true;

            _logger.LogInformation(
                "Generated training script for {ModuleCode}: {Duration}s, {SceneCount} scenes",
                module.ModuleCode, result.EstimatedDurationSeconds, result.Scenes.Count);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation and HTTP or JSON failures from CallGptAsync,
            // is logged and folded into the result instead of propagating, so one module's failure
            // does not stop a batch.
            _logger.LogError(ex, "Failed to generate script for module {ModuleCode}", module.ModuleCode);
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    public async Task<List<TrainingScriptResult>> GenerateCertificationScriptsAsync(
        CertificationDefinition certification,
        CancellationToken ct = default)
    {
        var results = new List<TrainingScriptResult>();

        // Modules run one at a time in SequenceOrder. A failed module still yields an entry, so
        // the list holds one result per module.
        foreach (var module in certification.Modules.OrderBy(m => m.SequenceOrder))
        {
            // Cancellation is checked here and in the delay below, where it throws. Because
            // GenerateModuleScriptAsync swallows its own exceptions, these are the points at which
            // a cancelled batch stops, and the results gathered so far are lost with the
            // exception.
            ct.ThrowIfCancellationRequested();

            var result = await GenerateModuleScriptAsync(module, certification, ct);
            results.Add(result);

            // Small delay between API calls to avoid rate limiting
            await Task.Delay(500, ct);
        }

        _logger.LogInformation(
            "Generated {Count} scripts for certification {Code}",
            results.Count, certification.Code);

        return results;
    }

    public async Task<string?> GenerateKnowledgeCheckScriptAsync(
        CertificationModule module,
        int questionCount,
        CancellationToken ct = default)
    {
        // Unlike the module path, this reply is returned raw without parsing. Nothing here catches
        // errors, so an HTTP or JSON failure in CallGptAsync propagates to the caller.
        var prompt = $@"Generate {questionCount} knowledge check questions for a training module.

Module: {module.Title}
Description: {module.Description}
Learning Objectives: {module.ObjectivesJson}

For each question, provide:
1. Question text (spoken by narrator)
2. 4 multiple choice options (A, B, C, D)
3. Correct answer
4. Brief explanation of why it's correct

Format as a natural script where the narrator asks the question, pauses for thinking,
then reveals and explains the answer.

Make questions test both general knowledge AND NorraTia platform usage where applicable.";

        return await CallGptAsync(prompt, ct);
    }

    #region Private Methods

    private async Task<string?> CallGptAsync(string prompt, CancellationToken ct)
    {
        // Endpoint and key are read from configuration on every call, and only the deployment name
        // has a fallback value.
        var endpoint = _configuration["AzureOpenAI:Endpoint"];
        var apiKey = _configuration["AzureOpenAI:ApiKey"];
        var deploymentName = _configuration["AzureOpenAI:GptDeployment"] ?? "gpt-4o";

        var client = _httpClientFactory.CreateClient("AzureOpenAI");
        // The key is sent in the api-key header that Azure OpenAI expects, not as a bearer token.
        client.DefaultRequestHeaders.Add("api-key", apiKey);

        var request = new
        {
            messages = new object[]
            {
                new
                {
                    // The system message fixes the persona and tone for every request, and the
                    // caller's prompt goes in as the single user message.
                    role = "system",
                    content = "You are a professional training content developer for NorraTia University. Create engaging, educational video scripts that teach both industry knowledge and platform usage. Your scripts should be professional, accurate, and easy to follow."
                },
                new { role = "user", content = prompt }
            },
            max_tokens = 4000,
            temperature = 0.7
        };

        var response = await client.PostAsync(
            $"{endpoint}/openai/deployments/{deploymentName}/chat/completions?api-version=2024-02-01",
            new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json"),
            ct);

        // A non-success status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Reads choices[0].message.content from the chat-completions reply. A missing property or
        // an empty choices array throws, and a null content becomes an empty string.
        return result.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    private string BuildScriptPrompt(CertificationModule module, CertificationDefinition certification)
    {
        // A null objectives value is shown to the model as an empty JSON array.
        var objectives = module.ObjectivesJson ?? "[]";

        // The word target is DurationMinutes × 150, so a 10-minute module asks for about 1500
        // words. The ### headers and the [VISUAL CUE: ...] and [KNOWLEDGE CHECK] markers requested
        // here are the exact prefixes that ParseScriptResponse matches on.
        return $@"You are creating a professional training video script for NorraTia University.

CERTIFICATION: {certification.Name} ({certification.Code})
Department: {certification.Department}
Description: {certification.Description}

MODULE: {module.Title} ({module.ModuleCode})
Description: {module.Description}
Target Duration: {module.DurationMinutes} minutes
Learning Objectives: {objectives}
Knowledge Checks Required: {module.KnowledgeCheckCount}

Create a complete video script that covers TWO aspects:

## PART 1: GENERAL POSITION KNOWLEDGE (approximately 70% of content)
Cover the real-world knowledge someone needs for this role:
- Industry procedures and best practices
- Regulations and safety requirements
- Technical skills and terminology
- Common scenarios and how to handle them

## PART 2: NORRATIA PLATFORM TRAINING (approximately 30% of content)
Show how to apply this knowledge using NorraTia:
- How to use the Operations Gaming module for this role
- Platform controls and interface walkthrough
- Practice scenarios available in the simulator
- How to track progress and earn certifications

## SCRIPT REQUIREMENTS:
1. Write in a conversational, engaging tone suitable for video narration
2. Include [VISUAL CUE: description] markers for graphics/animations
3. Include {module.KnowledgeCheckCount} knowledge check pause points marked as [KNOWLEDGE CHECK]
4. Start with a welcome and module overview
5. End with a summary and call-to-action to practice in the simulator
6. Aim for approximately {module.DurationMinutes * WordsPerMinute} words ({module.DurationMinutes} minutes at {WordsPerMinute} words/minute)

## OUTPUT FORMAT:
Return the script in sections:

### INTRODUCTION
[Script text here]

### SECTION 1: [Topic Name]
[Script text here]
[VISUAL CUE: description]

### PLATFORM DEMO: [Feature Name]
[Script text here showing NorraTia usage]

### KNOWLEDGE CHECK 1
[Question and pause point]

### SUMMARY
[Wrap-up and call to action]

Begin the script now:";
    }

    /// <summary>
    /// Walks the reply line by line, starting a new scene at each '### ' header and routing bracket
    /// markers to the cue and check lists. Header lines survive only as a scene's ScreenText and
    /// are not written to FullScript.
    /// </summary>
    private ParsedScript ParseScriptResponse(string response)
    {
        var result = new ParsedScript();
        var currentContent = new StringBuilder();
        // Scene 1 collects any narration before the first header, and the counter then rises with
        // each header. If the reply opens with a header, that first scene is numbered 2 and scene
        // 1 is never added.
        var currentScene = new ScriptScene { SceneNumber = 1 };
        var sceneCount = 1;
        var checkCount = 1;

        foreach (var line in response.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();

            // Detect section headers
            if (trimmed.StartsWith("### "))
            {
                // Save previous scene
                if (!string.IsNullOrEmpty(currentScene.SpeakerText))
                {
                    // A scene is kept only if it gathered narration. A header followed only by
                    // cues or checks is dropped along with its VisualDescription, though its cues
                    // remain in VisualCues.
                    currentScene.EstimatedDurationSeconds = CalculateDuration(currentScene.SpeakerText);
                    result.Scenes.Add(currentScene);
                }

                sceneCount++;
                // Substring(4) removes the '### ' prefix, e.g. '### SUMMARY' gives the title
                // 'SUMMARY'.
                var title = trimmed.Substring(4).Trim();
                currentScene = new ScriptScene
                {
                    SceneNumber = sceneCount,
                    ScreenText = title,
                    SceneType = DetermineSceneType(title)
                };
            }
            // Detect visual cues
            else if (trimmed.StartsWith("[VISUAL CUE:"))
            {
                // Strips the brackets and the label, e.g. '[VISUAL CUE: Safety signage]' becomes
                // 'Safety signage'. TrimStart and TrimEnd remove every leading or trailing
                // bracket, not just one.
                var cue = trimmed.TrimStart('[').TrimEnd(']').Replace("VISUAL CUE:", "").Trim();
                result.VisualCues.Add(cue);
                currentScene.VisualDescription += cue + " ";
                // Cues and checks are kept in the full script text but not added to SpeakerText,
                // so they do not count toward a scene's estimated duration.
                currentContent.AppendLine(trimmed);
            }
            // Detect knowledge checks
            else if (trimmed.StartsWith("[KNOWLEDGE CHECK"))
            {
                // Only a placeholder question is stored, numbered from 1. The lines after the
                // marker are treated as ordinary narration for the current scene.
                result.KnowledgeChecks.Add(new ScriptKnowledgeCheck
                {
                    SequenceOrder = checkCount++,
                    Question = "Interactive knowledge check - see module"
                });
                currentContent.AppendLine(trimmed);
            }
            else
            {
                // Narration lines are joined with spaces into SpeakerText, and only this text
                // drives the scene's duration.
                currentScene.SpeakerText += trimmed + " ";
                currentContent.AppendLine(trimmed);
            }
        }

        // Add final scene
        if (!string.IsNullOrEmpty(currentScene.SpeakerText))
        {
            // The last scene has no following header to close it, so it is saved here under the
            // same non-empty rule.
            currentScene.EstimatedDurationSeconds = CalculateDuration(currentScene.SpeakerText);
            result.Scenes.Add(currentScene);
        }

        result.FullScript = currentContent.ToString();
        return result;
    }

    /// <summary>
    /// Keywords are tested in a fixed order and the first hit wins. For example, 'PLATFORM DEMO:
    /// Quiz Tools' is PlatformTraining, not KnowledgeCheck, and 'KNOWLEDGE CHECK 1' is
    /// KnowledgeCheck. A title with no keyword, such as 'SECTION 1: Safety Rules', falls back to
    /// GeneralKnowledge.
    /// </summary>
    private static ScriptSceneType DetermineSceneType(string title)
    {
        var lower = title.ToLowerInvariant();
        if (lower.Contains("introduction") || lower.Contains("welcome"))
            return ScriptSceneType.Introduction;
        if (lower.Contains("platform") || lower.Contains("norratia") || lower.Contains("demo"))
            return ScriptSceneType.PlatformTraining;
        if (lower.Contains("knowledge check") || lower.Contains("quiz"))
            return ScriptSceneType.KnowledgeCheck;
        if (lower.Contains("summary") || lower.Contains("conclusion"))
            return ScriptSceneType.Summary;
        if (lower.Contains("practice") || lower.Contains("hands-on"))
            return ScriptSceneType.Demonstration;
        return ScriptSceneType.GeneralKnowledge;
    }

    private static int CalculateDuration(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var wordCount = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // At 150 words per minute the rate is 2.5 words per second, and the result is rounded up.
        // So 100 words give 40 s and 101 words give ceil(40.4) = 41 s. Null or empty text gives 0.
        return (int)Math.Ceiling(wordCount / (WordsPerMinute / 60.0));
    }

    /// <summary>
    /// Internal carrier from ParseScriptResponse to GenerateModuleScriptAsync. Its lists start
    /// empty rather than null, so an unparsed section leaves an empty collection.
    /// </summary>
    private class ParsedScript
    {
        public string FullScript { get; set; } = string.Empty;
        public List<ScriptScene> Scenes { get; set; } = new();
        public List<string> VisualCues { get; set; } = new();
        public List<ScriptKnowledgeCheck> KnowledgeChecks { get; set; } = new();
    }

    #endregion
}
