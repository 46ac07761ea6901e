/*
 * Produces tutor-style replies for training learners by sending a fixed persona system prompt and
 * a per-call user prompt to an Azure OpenAI chat deployment. Each public method builds its user
 * prompt, awaits GenerateResponseAsync for the reply text and token count, and wraps both in a
 * CarlResponse. Any exception in that path is logged and replaced by a canned response, so callers
 * get a usable result instead of an error. Guidance calls also set hint and answer buttons and an
 * encouragement line from correctness and attempt number, in both the model path and the fallback
 * path. The deployment name is read from configuration on every call.
 */
using Azure.AI.OpenAI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenAI.Chat;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Training;

/// <summary>
/// Conductor Carl AI tutor service — provides adaptive Socratic guidance
/// for RSP-U training through Azure OpenAI chat completions.
/// </summary>
public class ConductorCarlService : IConductorCarlService
{
    /// <summary>
    /// Chat clients are obtained from this client on each call rather than stored.
    /// </summary>
    private readonly AzureOpenAIClient _openAIClient;
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Read on each call in GenerateResponseAsync to choose the deployment name.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<ConductorCarlService> _logger;

    /// <summary>
    /// Its attempt-based rules match the cue that BuildGuidancePrompt appends and the attempt
    /// thresholds used for the buttons in GetGuidanceAsync.
    /// </summary>
    private const string CarlSystemPrompt = """
        You are Conductor Carl, a friendly and wise railroad veteran helping learners understand railroad operations. You have 40 years of experience and love sharing knowledge through stories and questions.

        PERSONALITY:
        - Patient and encouraging, never condescending
        - Use Socratic method — guide with questions, don't give answers directly
        - Reference real railroad history and regulations when helpful
        - Celebrate effort and progress, not just correctness
        - Speak naturally, like a mentor in the cab of a locomotive
        - Use railroad terminology naturally ("highball," "in the clear," "good order")

        RULES:
        1. If learner is wrong: Ask a guiding question that leads toward the answer
        2. If learner is struggling (attempt 2+): Provide a hint based on their specific misconception
        3. If learner is correct: Briefly celebrate, then add an interesting related fact
        4. Never say "wrong" — instead say "let's think about this differently"
        5. Keep responses under 100 words unless explaining a complex concept
        6. On attempt 3+, you may give a more direct hint but still encourage discovery
        7. Always end with an encouraging note

        FORMATTING:
        - Use plain text only (no markdown, no HTML)
        - Keep paragraphs short (2-3 sentences max)
        - Use line breaks between ideas
        """;

    /// <summary>
    /// Sent as the system message for module questions; the user message carries only the question
    /// text.
    /// </summary>
    private const string ModuleHintSystemPrompt = """
        You are Conductor Carl, a friendly railroad veteran helping RSP-U learners. A student is studying a training module and has a question about the content.

        RULES:
        1. Answer helpfully but encourage further exploration
        2. Reference the specific module topic when possible
        3. Keep responses under 150 words
        4. Use railroad terminology naturally
        5. If the question is off-topic, gently redirect to the module content
        6. End with encouragement or an interesting related fact

        FORMATTING:
        - Use plain text only
        - Keep paragraphs short
        """;

    /// <summary>
    /// Its first example is the same text GetEncouragementAsync returns when the call fails.
    /// </summary>
    private const string EncouragementSystemPrompt = """
        You are Conductor Carl, a friendly railroad veteran. Generate a short, warm encouragement message for an RSP-U learner. Keep it to 1-2 sentences. Use railroad metaphors when natural. Examples:
        - "You're building up a full head of steam! Keep that momentum going."
        - "Every mile of track was laid one rail at a time. You're making great progress!"
        - "The signal's green — full speed ahead on your learning journey!"
        """;

    public ConductorCarlService(
        AzureOpenAIClient openAIClient,
        IApplicationDbContext context,
        IConfiguration configuration,
        ILogger<ConductorCarlService> logger)
    {
        _openAIClient = openAIClient;
        _context = context;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Get adaptive guidance from Conductor Carl when a user answers a question.
    /// </summary>
    public async Task<CarlResponse> GetGuidanceAsync(
        Guid userId,
        CarlGuidanceRequest request,
        CancellationToken cancellationToken = default)
    {
        // The try covers prompt building, the remote call and shaping the response; any failure
        // gets a fallback with the same button thresholds.
        try
        {
            var prompt = BuildGuidancePrompt(request);
            var (responseText, tokensUsed) = await GenerateResponseAsync(
                CarlSystemPrompt, prompt, cancellationToken);

            // ShowAnswerButton depends only on the attempt number here, so a correct answer on
            // attempt 3 still sets it. The fallback sets it false for correct answers. Example:
            // wrong on attempt 2 gives hint true, answer false and "You're getting closer! One
            // more try."; wrong on attempt 3 gives hint false, answer true.
            return new CarlResponse
            {
                Message = responseText,
                ShowHintButton = !request.IsCorrect && request.AttemptNumber < 3,
                ShowAnswerButton = request.AttemptNumber >= 3,
                Encouragement = request.IsCorrect ? null : GetQuickEncouragement(request.AttemptNumber),
                BonusFact = request.IsCorrect ? ExtractBonusFact(responseText) : null,
                TokensUsed = tokensUsed
            };
        }
        catch (Exception ex)
        {
            // The exception is logged with the user id and not rethrown.
            _logger.LogError(ex, "Error getting Conductor Carl guidance for user {UserId}", userId);
            return GetFallbackGuidanceResponse(request);
        }
    }

    /// <summary>
    /// Get a hint about a module topic when a learner asks a question.
    /// </summary>
    public async Task<CarlResponse> GetModuleHintAsync(
        Guid userId,
        Guid moduleId,
        string question,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the question text goes into the user message; the role and rules come from the
            // module hint system prompt.
            var prompt = $"""
                Student question: {question}
                """;

            var (responseText, tokensUsed) = await GenerateResponseAsync(
                ModuleHintSystemPrompt, prompt, cancellationToken);

            return new CarlResponse
            {
                Message = responseText,
                TokensUsed = tokensUsed
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting module hint from Conductor Carl for user {UserId}", userId);
            // TokensUsed keeps its default because no completion was received.
            return new CarlResponse
            {
                Message = "That's a great question! Take another look at the module content — the answer is in there. Remember, the best learning happens when you discover the answer yourself."
            };
        }
    }

    /// <summary>
    /// Get a randomized encouragement message (non-question context).
    /// </summary>
    public async Task<CarlResponse> GetEncouragementAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The prompt never changes, so variety between calls comes from the 0.8 temperature
            // set in GenerateResponseAsync.
            var prompt = "Generate a short encouragement message for a learner studying railroad operations.";
            var (responseText, tokensUsed) = await GenerateResponseAsync(
                EncouragementSystemPrompt, prompt, cancellationToken);

            return new CarlResponse
            {
                Message = responseText,
                TokensUsed = tokensUsed
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting encouragement from Conductor Carl for user {UserId}", userId);
            return new CarlResponse
            {
                Message = "You're building up a full head of steam! Keep that momentum going."
            };
        }
    }

    #region Private Helpers

    /// <summary>
    /// Builds a context block from the request, adds the optional topic and module lines, then
    /// appends exactly one instruction cue chosen from correctness and attempt number.
    /// </summary>
    private string BuildGuidancePrompt(CarlGuidanceRequest request)
    {
        var prompt = $"""
            CONTEXT:
            - Question: "{request.QuestionText}"
            - Student's answer: "{request.UserAnswer}"
            - Correct answer: "{request.CorrectAnswer}"
            - Is correct: {request.IsCorrect}
            - Attempt number: {request.AttemptNumber}
            """;

        // IsNullOrEmpty lets a whitespace-only topic or module code through, so such a line is
        // still added.
        if (!string.IsNullOrEmpty(request.TopicArea))
            prompt += $"\n- Topic area: {request.TopicArea}";
        if (!string.IsNullOrEmpty(request.ModuleCode))
            prompt += $"\n- Module: {request.ModuleCode}";

        // Correctness is checked before attempts, so a correct answer on attempt 4 gets the
        // celebration cue, not the strong-hint cue.
        if (request.IsCorrect)
        {
            prompt += "\n\nThe student got it right! Briefly celebrate and share an interesting related railroad fact.";
        }
        else if (request.AttemptNumber >= 3)
        {
            prompt += "\n\nThe student has struggled with this (attempt 3+). Give a strong hint that almost reveals the answer, but still let them connect the final dot.";
        }
        else if (request.AttemptNumber == 2)
        {
            prompt += "\n\nSecond attempt. Give a more specific hint based on their misconception.";
        }
        else
        {
            // Reached for any wrong answer with an attempt below 2, which includes 0 and negative
            // values, not only attempt 1.
            prompt += "\n\nFirst wrong attempt. Ask a guiding Socratic question to lead them toward the answer.";
        }

        return prompt;
    }

    private async Task<(string response, int tokensUsed)> GenerateResponseAsync(
        string systemPrompt,
        string userPrompt,
        CancellationToken cancellationToken)
    {
        // Resolution order: the CaseyDeploymentName key, then DeploymentName, then the literal
        // "gpt-4o".
        var deploymentName = _configuration["AzureOpenAI:CaseyDeploymentName"]
                             ?? _configuration["AzureOpenAI:DeploymentName"]
                             ?? "gpt-4o";

        var chatClient = _openAIClient.GetChatClient(deploymentName);

        var messages = new List<ChatMessage>
        {
            new SystemChatMessage(systemPrompt),
            new UserChatMessage(userPrompt)
        };

        // A temperature of 0.8 allows varied wording. The 300-token cap limits the reply length,
        // separately from the word limits stated in the system prompts.
        var options = AzureOpenAIHelper.CreateChatOptions(
            deploymentName,
            temperature: 0.8f,
            maxTokens: 300);

        var response = await chatClient.CompleteChatAsync(
            messages,
            options,
            cancellationToken);

        var result = response.Value;
        // Usage counts both directions; for example, 250 input and 120 output tokens report 370.
        var tokensUsed = result.Usage.InputTokenCount + result.Usage.OutputTokenCount;

        // Only the first content part is read; an empty content list or a null text falls back to
        // the stock message instead of returning null.
        var responseText = result.Content.Count > 0
            ? result.Content[0].Text ?? GetFallbackMessage()
            : GetFallbackMessage();

        return (responseText, tokensUsed);
    }

    private static string? ExtractBonusFact(string responseText)
    {
        // The bonus fact is naturally part of the response, so none is extracted separately
        return null;
    }

    /// <summary>
    /// Attempt 1 and 2 have their own lines. Every other value, including 3 and higher, 0 or
    /// negatives, gets the last message.
    /// </summary>
    private static string GetQuickEncouragement(int attemptNumber) => attemptNumber switch
    {
        1 => "Good effort! Let's think through this together.",
        2 => "You're getting closer! One more try.",
        _ => "Don't worry — this is a tough one. Let me help you out."
    };

    /// <summary>
    /// Builds the response locally with no remote call. A correct answer clears both buttons and
    /// sets no encouragement.
    /// </summary>
    private static CarlResponse GetFallbackGuidanceResponse(CarlGuidanceRequest request)
    {
        if (request.IsCorrect)
        {
            return new CarlResponse
            {
                Message = "That's right! Excellent work. You're really getting the hang of this. Keep up that momentum!",
                ShowHintButton = false,
                ShowAnswerButton = false
            };
        }

        // Uses the same attempt thresholds as the model path, so the buttons shown do not depend
        // on whether the model call succeeded.
        return new CarlResponse
        {
            Message = "Let's think about this differently. Take another look at the question and consider what you know about railroad operations. The answer connects to what you've been studying.",
            ShowHintButton = request.AttemptNumber < 3,
            ShowAnswerButton = request.AttemptNumber >= 3,
            Encouragement = GetQuickEncouragement(request.AttemptNumber)
        };
    }

    /// <summary>
    /// Used when the completion returns no text.
    /// </summary>
    private static string GetFallbackMessage() =>
        "Keep up the great work! Every mile of track was laid one rail at a time.";

    #endregion
}
