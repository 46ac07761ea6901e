/*
 * Builds text prompts for ad, social and email copy and for rewriting tasks, sends each one to an
 * Azure OpenAI chat-completions deployment, and turns the reply into result objects. Every public
 * method goes through CallGptAsync, which reads the endpoint, key and deployment from
 * configuration, posts a fixed system message plus the prompt, and returns the first choice's text
 * with its token count. List-style results pass through GenerateWithGptAsync, which splits the
 * reply on a separator and keeps at most the requested number of pieces. JSON-style results (full
 * ad copy, email sequences, analysis) parse the reply with System.Text.Json and fall back to
 * defaults, line matching or an empty list when parsing throws. Beyond the injected dependencies
 * no state is kept, so calls are independent.
 */
using NorraTia.Application.DTOs.Dpp;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Dpp.AI;

/// <summary>
/// AI-powered copy generation service using Azure OpenAI GPT-4o.
/// Handles headlines, descriptions, CTAs, social posts, and email copy.
/// </summary>
public class DppCopyGenerationService : IDppCopyGenerationService
{
    /// <summary>
    /// Source of the AzureOpenAI:Endpoint, AzureOpenAI:ApiKey and AzureOpenAI:GptDeployment values,
    /// which CallGptAsync reads on each call.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Supplies the named "AzureOpenAI" client; CallGptAsync asks for a client on every call and
    /// adds the api-key header to that instance.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Written to only when the email sequence reply cannot be parsed.
    /// </summary>
    private readonly ILogger<DppCopyGenerationService> _logger;

    public DppCopyGenerationService(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<DppCopyGenerationService> logger)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    #region Display Ad Copy

    /// <summary>
    /// The prompt comes from BuildHeadlinePrompt. The reply is split on newlines, and at most
    /// VariationCount non-blank lines are kept.
    /// </summary>
    public async Task<GeneratedCopy> GenerateHeadlinesAsync(CopyGenerationRequest request, CancellationToken ct = default)
    {
        var prompt = BuildHeadlinePrompt(request);
        return await GenerateWithGptAsync(prompt, request.VariationCount, ct);
    }

    public async Task<GeneratedCopy> GenerateDescriptionsAsync(CopyGenerationRequest request, CancellationToken ct = default)
    {
        var prompt = BuildDescriptionPrompt(request);
        return await GenerateWithGptAsync(prompt, request.VariationCount, ct);
    }

    /// <summary>
    /// An optional field that is null still leaves an empty line in the prompt. A null Platform is
    /// written into the text as Instagram.
    /// </summary>
    public async Task<GeneratedCopy> GenerateCallToActionAsync(CopyGenerationRequest request, CancellationToken ct = default)
    {
        var prompt = $"""
            Generate {request.VariationCount} compelling call-to-action phrases for:
            Product: {request.ProductName}
            {(request.ProductDescription != null ? $"Description: {request.ProductDescription}" : "")}
            {(request.Objective.HasValue ? $"Campaign Objective: {request.Objective}" : "")}
            {(request.Tone != null ? $"Tone: {request.Tone}" : "")}

            Requirements:
            - Each CTA should be 2-5 words
            - Action-oriented and urgent
            - Platform: {request.Platform ?? DppPlatform.Instagram}

            Provide only the CTAs, one per line, without numbering.
            """;

        return await GenerateWithGptAsync(prompt, request.VariationCount, ct);
    }

    /// <summary>
    /// Unlike the line-based generators, this asks for a JSON array so that each variation's
    /// headline, description and CTA come back together.
    /// </summary>
    public async Task<GeneratedAdCopy> GenerateFullAdCopyAsync(CopyGenerationRequest request, CancellationToken ct = default)
    {
        var prompt = $"""
            Generate complete ad copy for:
            Product: {request.ProductName}
            {(request.ProductDescription != null ? $"Description: {request.ProductDescription}" : "")}
            {(request.TargetAudience != null ? $"Target Audience: {request.TargetAudience}" : "")}
            {(request.Objective.HasValue ? $"Campaign Objective: {request.Objective}" : "")}
            {(request.Tone != null ? $"Tone: {request.Tone}" : "")}
            Platform: {request.Platform ?? DppPlatform.Instagram}

            Generate {request.VariationCount} variations. For each variation provide:
            - HEADLINE: (max 30 chars for Google, 40 chars for Meta)
            - DESCRIPTION: (max 90 chars for Google, 125 chars for Meta)
            - CTA: (2-5 words)

            Format as JSON array with objects containing headline, description, cta fields.
            """;

        // The raw call is used instead of GenerateWithGptAsync because the reply is parsed as
        // JSON, not split into lines; HTTP failures from it propagate to the caller.
        var result = await CallGptAsync(prompt, ct);
        
        // Any exception in this block, such as a reply that is not a bare JSON array or a field
        // holding a non-string value, throws away partial results. Control then moves to the
        // fallback, which keeps whole lines containing the uppercase labels, label text included.
        try
        {
            // Deserialize throws when text surrounds the array, which sends control to the catch
            // branch.
            var copies = JsonSerializer.Deserialize<List<JsonElement>>(result.Content);
            var adCopy = new GeneratedAdCopy { Provider = "AzureOpenAI", TokensUsed = result.TokensUsed };
            
            if (copies != null)
            {
                foreach (var copy in copies)
                {
                    // Each field is optional per object. A missing field adds nothing, so the
                    // three lists can differ in length, and index i of one list need not belong to
                    // the same variation as index i of another.
                    if (copy.TryGetProperty("headline", out var headline))
                        adCopy.Headlines.Add(headline.GetString() ?? "");
                    if (copy.TryGetProperty("description", out var desc))
                        adCopy.Descriptions.Add(desc.GetString() ?? "");
                    if (copy.TryGetProperty("cta", out var cta))
                        adCopy.CallToActions.Add(cta.GetString() ?? "");
                }
            }
            
            return adCopy;
        }
        catch
        {
            // Fallback to simple parsing
            return new GeneratedAdCopy
            {
                Headlines = result.Content.Split('\n').Where(l => l.Contains("HEADLINE")).ToList(),
                Descriptions = result.Content.Split('\n').Where(l => l.Contains("DESCRIPTION")).ToList(),
                CallToActions = result.Content.Split('\n').Where(l => l.Contains("CTA")).ToList(),
                Provider = "AzureOpenAI",
                TokensUsed = result.TokensUsed
            };
        }
    }

    #endregion

    #region Social Media Copy

    /// <summary>
    /// The posts are separated by "---", so a post that spans several lines stays in one piece.
    /// </summary>
    public async Task<GeneratedCopy> GenerateSocialPostAsync(SocialCopyRequest request, CancellationToken ct = default)
    {
        // Only MaxChars is used from the tuple. For example, Reddit gives 40000 and an unlisted
        // platform gives 2000.
        var charLimits = GetPlatformCharacterLimits(request.Platform);
        
        var prompt = $"""
            Generate {request.VariationCount} social media posts for {request.Platform}:
            Topic: {request.Topic}
            {(request.Content != null ? $"Context: {request.Content}" : "")}
            {(request.Tone != null ? $"Tone: {request.Tone}" : "")}

            Requirements:
            - Maximum {charLimits.MaxChars} characters
            {(request.IncludeEmojis ? "- Include relevant emojis" : "- No emojis")}
            {(request.IncludeHashtags ? $"- Include up to {request.MaxHashtags ?? 5} relevant hashtags" : "- No hashtags")}
            {(request.CallToAction != null ? $"- Include call to action: {request.CallToAction}" : "")}

            Provide only the posts, separated by ---
            """;

        // The custom separator is passed so that newlines inside a post do not split it into
        // several variations.
        return await GenerateWithGptAsync(prompt, request.VariationCount, ct, "---");
    }

    /// <summary>
    /// The hashtag ceiling written into the prompt is 30 for Instagram, 0 for Reddit and 10 for
    /// every other platform.
    /// </summary>
    public async Task<GeneratedCopy> GenerateHashtagsAsync(string content, DppPlatform platform, CancellationToken ct = default)
    {
        var maxHashtags = platform switch
        {
            DppPlatform.Instagram => 30,
            DppPlatform.Reddit => 0,
            _ => 10
        };

        // For Reddit this returns an empty result without calling the service, so TokensUsed keeps
        // its default.
        if (maxHashtags == 0)
            return new GeneratedCopy { Variations = new List<string>(), Provider = "AzureOpenAI" };

        var prompt = $"""
            Generate relevant hashtags for this content on {platform}:
            {content}

            Requirements:
            - Provide up to {maxHashtags} hashtags
            - Mix of popular and niche hashtags
            - Relevant to the content
            - No # prefix, just the words

            Provide hashtags separated by spaces.
            """;

        var result = await CallGptAsync(prompt, ct);
        // Because the split is on spaces, newlines, commas and '#', both "tag" and "#tag" come out
        // as "#tag". For example, "#summer, beach\n#sun" gives "#summer", "#beach", "#sun". Trim
        // removes characters left over that are not in the split set, such as '\r' from CRLF line
        // endings.
        var hashtags = result.Content.Split(new[] { ' ', '\n', ',', '#' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(h => $"#{h.Trim()}")
            .ToList();
        
        return new GeneratedCopy { Variations = hashtags, Provider = "AzureOpenAI", TokensUsed = result.TokensUsed };
    }

    #endregion

    #region Email Copy

    /// <summary>
    /// The reply is split one subject per line and capped at VariationCount.
    /// </summary>
    public async Task<GeneratedCopy> GenerateEmailSubjectAsync(EmailCopyRequest request, CancellationToken ct = default)
    {
        var prompt = $"""
            Generate {request.VariationCount} email subject lines:
            Purpose: {request.Purpose}
            {(request.ProductName != null ? $"Product: {request.ProductName}" : "")}
            {(request.RecipientType != null ? $"Recipient: {request.RecipientType}" : "")}
            {(request.Tone != null ? $"Tone: {request.Tone}" : "")}

            Requirements:
            - Maximum 60 characters
            - Compelling and relevant
            - Avoid spam trigger words
            - Mix of curiosity, urgency, and value propositions

            Provide only the subject lines, one per line.
            """;

        return await GenerateWithGptAsync(prompt, request.VariationCount, ct);
    }

    /// <summary>
    /// The bodies are multi-line HTML, so they are split on "---" instead of newlines.
    /// </summary>
    public async Task<GeneratedCopy> GenerateEmailBodyAsync(EmailCopyRequest request, CancellationToken ct = default)
    {
        var prompt = $"""
            Generate {request.VariationCount} email bodies:
            Purpose: {request.Purpose}
            {(request.ProductName != null ? $"Product: {request.ProductName}" : "")}
            {(request.ProductDescription != null ? $"Description: {request.ProductDescription}" : "")}
            {(request.RecipientType != null ? $"Recipient: {request.RecipientType}" : "")}
            {(request.Tone != null ? $"Tone: {request.Tone}" : "")}
            {(request.CallToAction != null ? $"Call to Action: {request.CallToAction}" : "")}

            Requirements:
            - Professional but engaging
            - Clear value proposition
            - Include a clear CTA
            - Keep under 200 words
            - Use simple HTML formatting (paragraphs, bold for emphasis)

            Provide each email separated by ---
            """;

        return await GenerateWithGptAsync(prompt, request.VariationCount, ct, "---");
    }

    /// <summary>
    /// One prompt asks for the whole sequence as a JSON array. The gap list is never sent to the
    /// model; it is applied only to the emails that parse.
    /// </summary>
    public async Task<GeneratedEmailSequence> GenerateEmailSequenceAsync(EmailSequenceRequest request, CancellationToken ct = default)
    {
        // The caller's DaysBetweenEmails list wins when it is given. Otherwise the gaps are 0,
        // 2, 4, then 7 for every email after that. For example, 5 emails give send days [0, 2, 6, 13, 20].
        var daysBetween = request.DaysBetweenEmails ?? Enumerable.Range(0, request.NumberOfEmails)
            .Select(i => i == 0 ? 0 : i == 1 ? 2 : i == 2 ? 4 : 7)
            .ToList();

        // In this single-dollar raw string, {"{"} and {"}"} produce literal braces, where a bare
        // brace would start an interpolation.
        var prompt = $"""
            Generate a {request.NumberOfEmails}-email sequence:
            Sequence Type: {request.SequenceType}
            {(request.ProductName != null ? $"Product: {request.ProductName}" : "")}
            {(request.ProductDescription != null ? $"Description: {request.ProductDescription}" : "")}
            {(request.Tone != null ? $"Tone: {request.Tone}" : "")}
            {(request.FinalGoal != null ? $"Final Goal: {request.FinalGoal}" : "")}

            For each email provide in JSON format:
            {"{"}
              "sequence_number": 1,
              "subject": "Subject line",
              "preheader": "Preview text",
              "body": "Email body with <p> tags"
            {"}"}

            The emails should build on each other and lead to the final goal.
            Provide as a JSON array.
            """;

        var result = await CallGptAsync(prompt, ct);
        // The sequence is created before parsing, so a failed parse still returns the token count
        // with whatever Emails were added.
        var sequence = new GeneratedEmailSequence { Provider = "AzureOpenAI", TokensUsed = result.TokensUsed };

        try
        {
            var emails = JsonSerializer.Deserialize<List<JsonElement>>(result.Content);
            if (emails != null)
            {
                // Sequence numbers come from array position, not from the model's
                // "sequence_number" field. An email past the end of the gap list gets a 7-day gap.
                var sendDay = 0;
                for (int i = 0; i < emails.Count; i++)
                {
                    var email = emails[i];
                    // The first gap is added too, so the first email's day equals daysBetween[0].
                    // For example, a caller list [1, 1] with three returned emails gives send days
                    // 1, 2 and 9.
                    sendDay += i < daysBetween.Count ? daysBetween[i] : 7;
                    sequence.Emails.Add(new GeneratedEmail
                    {
                        SequenceNumber = i + 1,
                        Subject = email.TryGetProperty("subject", out var s) ? s.GetString() ?? "" : "",
                        PreheaderText = email.TryGetProperty("preheader", out var p) ? p.GetString() : null,
                        Body = email.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "",
                        SendDayOffset = sendDay
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Emails added before the exception stay in the returned sequence; the exception is
            // logged and not rethrown.
            _logger.LogWarning(ex, "Failed to parse email sequence JSON, returning raw content");
        }

        return sequence;
    }

    #endregion

    #region Copy Manipulation

    /// <summary>
    /// Goes through GenerateWithGptAsync with count as the cap and returns only the strings,
    /// dropping token and cost data.
    /// </summary>
    public async Task<List<string>> GenerateVariationsAsync(string original, int count, string tone, CancellationToken ct = default)
    {
        var prompt = $"""
            Generate {count} variations of this text:
            "{original}"

            Requirements:
            - Maintain the core message
            - Tone: {tone}
            - Each variation should be distinct

            Provide only the variations, one per line.
            """;

        var result = await GenerateWithGptAsync(prompt, count, ct);
        return result.Variations;
    }

    public async Task<string> ImproveAsync(string content, string instructions, CancellationToken ct = default)
    {
        var prompt = $"""
            Improve this text according to the instructions:
            Text: "{content}"
            Instructions: {instructions}

            Provide only the improved text.
            """;

        // The reply is returned as text with only the surrounding whitespace trimmed; nothing else
        // is parsed.
        var result = await CallGptAsync(prompt, ct);
        return result.Content.Trim();
    }

    public async Task<string> TranslateAsync(string content, string targetLanguage, CancellationToken ct = default)
    {
        var prompt = $"""
            Translate this text to {targetLanguage}:
            "{content}"

            Requirements:
            - Maintain the tone and style
            - Use natural, native-sounding language
            - Preserve any technical terms where appropriate

            Provide only the translation.
            """;

        // Same handling as ImproveAsync: one call, then the trimmed reply.
        var result = await CallGptAsync(prompt, ct);
        return result.Content.Trim();
    }

    public async Task<string> SummarizeAsync(string content, int maxWords, CancellationToken ct = default)
    {
        var prompt = $"""
            Summarize this text in {maxWords} words or less:
            "{content}"

            Provide only the summary.
            """;

        // The word limit is only requested in the prompt; the reply is trimmed and not checked
        // against maxWords.
        var result = await CallGptAsync(prompt, ct);
        return result.Content.Trim();
    }

    /// <summary>
    /// The model supplies the scores, labels and lists. The character and word counts are always
    /// computed locally from the input.
    /// </summary>
    public async Task<CopyAnalysisResult> AnalyzeCopyAsync(string content, DppPlatform platform, CancellationToken ct = default)
    {
        var prompt = $"""
            Analyze this copy for {platform}:
            "{content}"

            Provide analysis in JSON format:
            {"{"}
              "readability_score": 0-100,
              "readability_level": "Easy/Medium/Hard",
              "sentiment_score": -100 to 100,
              "sentiment_label": "Positive/Neutral/Negative",
              "suggestions": ["improvement 1", "improvement 2"],
              "engagement_score": 0-100,
              "key_phrases": ["phrase1", "phrase2"],
              "has_cta": true/false,
              "platform_tips": "specific tips for this platform"
            {"}"}
            """;

        var result = await CallGptAsync(prompt, ct);
        
        try
        {
            // A non-JSON reply throws here. GetInt32 also throws for a non-integer such as 72.5.
            // Either way the catch returns the neutral defaults.
            var analysis = JsonSerializer.Deserialize<JsonElement>(result.Content);
            var analysisResult = new CopyAnalysisResult
            {
                CharacterCount = content.Length,
                WordCount = content.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length,
                ReadabilityScore = analysis.TryGetProperty("readability_score", out var r) ? r.GetInt32() : 50,
                ReadabilityLevel = analysis.TryGetProperty("readability_level", out var rl) ? rl.GetString() ?? "Medium" : "Medium",
                SentimentScore = analysis.TryGetProperty("sentiment_score", out var s) ? s.GetInt32() : 0,
                SentimentLabel = analysis.TryGetProperty("sentiment_label", out var sl) ? sl.GetString() ?? "Neutral" : "Neutral",
                EstimatedEngagementScore = analysis.TryGetProperty("engagement_score", out var e) ? e.GetInt32() : 50,
                HasCallToAction = analysis.TryGetProperty("has_cta", out var c) && c.GetBoolean(),
                PlatformOptimizationTips = analysis.TryGetProperty("platform_tips", out var t) ? t.GetString() : null
            };

            // EnumerateArray throws if the value is not an array, which discards the whole
            // analysis for the fallback.
            if (analysis.TryGetProperty("suggestions", out var sugg))
            {
                foreach (var sug in sugg.EnumerateArray())
                    analysisResult.Suggestions.Add(sug.GetString() ?? "");
            }

            if (analysis.TryGetProperty("key_phrases", out var phrases))
            {
                foreach (var phrase in phrases.EnumerateArray())
                    analysisResult.KeyPhrases.Add(phrase.GetString() ?? "");
            }

            return analysisResult;
        }
        catch
        {
            // The fallback splits on single spaces without dropping empty entries, so "a  b"
            // counts 3 words here, where the success path counts 2. No suggestions, key phrases or
            // CTA flag are set.
            return new CopyAnalysisResult
            {
                CharacterCount = content.Length,
                WordCount = content.Split(' ').Length,
                ReadabilityScore = 50,
                ReadabilityLevel = "Medium",
                SentimentScore = 0,
                SentimentLabel = "Neutral",
                EstimatedEngagementScore = 50
            };
        }
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Shared splitter for the line- and separator-based generators. Split removes empty entries.
    /// Trim and the filter also drop pieces that are only whitespace, and Take caps the count. For
    /// example, the reply "A\n  \nB\nC" with variationCount 2 gives ["A", "B"]. The result can hold
    /// fewer items than requested if the model returns fewer.
    /// </summary>
    private async Task<GeneratedCopy> GenerateWithGptAsync(string prompt, int variationCount, CancellationToken ct, string separator = "\n")
    {
        var result = await CallGptAsync(prompt, ct);
        var variations = result.Content.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Trim())
            .Where(v => !string.IsNullOrEmpty(v))
            .Take(variationCount)
            .ToList();

        // EstimatedCost is the token count times 0.00001. For example, 1500 tokens gives 0.015.
        return new GeneratedCopy
        {
            Variations = variations,
            Provider = "AzureOpenAI",
            TokensUsed = result.TokensUsed,
            EstimatedCost = result.TokensUsed * 0.00001m // Rough estimate
        };
    }

    /// <summary>
    /// This is the only network call in the class. A non-success status throws from
    /// EnsureSuccessStatusCode. A reply without choices[0].message.content throws from GetProperty
    /// or the indexer. No public method catches either.
    /// </summary>
    private async Task<(string Content, int TokensUsed)> CallGptAsync(string prompt, CancellationToken ct)
    {
        var endpoint = _configuration["AzureOpenAI:Endpoint"];
        var apiKey = _configuration["AzureOpenAI:ApiKey"];
        // The deployment name falls back to "gpt-4o" when it is not configured; the endpoint and
        // key have no defaults.
        var deployment = _configuration["AzureOpenAI:GptDeployment"] ?? "gpt-4o";

        var client = _httpClientFactory.CreateClient("AzureOpenAI");
        client.DefaultRequestHeaders.Add("api-key", apiKey);

        // The anonymous object is serialized with its property names as written, so messages,
        // max_tokens and temperature match the chat-completions request fields. The system message
        // is the same for every prompt.
        var requestBody = new
        {
            messages = new[]
            {
                new { role = "system", content = "You are a professional marketing copywriter with expertise in digital advertising, social media, and email marketing. Generate high-quality, engaging copy that drives results." },
                new { role = "user", content = prompt }
            },
            max_tokens = 2000,
            temperature = 0.8
        };

        var content = new StringContent(
            JsonSerializer.Serialize(requestBody),
            Encoding.UTF8,
            "application/json");

        // The URL is built by joining the configured endpoint with the deployment path and a fixed
        // api-version query string.
        var response = await client.PostAsync(
            $"{endpoint}/openai/deployments/{deployment}/chat/completions?api-version=2024-02-01",
            content,
            ct);

        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var messageContent = result.GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString() ?? "";

        // TokensUsed is 0 when the response has no usage.total_tokens, which also makes
        // EstimatedCost 0.
        var tokensUsed = result.TryGetProperty("usage", out var usage)
            && usage.TryGetProperty("total_tokens", out var total)
            ? total.GetInt32()
            : 0;

        return (messageContent, tokensUsed);
    }

    /// <summary>
    /// The limit is 40 for Instagram and 30 for GoogleSearch, and for these two MaxCharacters is
    /// ignored. Any other platform, including a null Platform, uses MaxCharacters or 40.
    /// </summary>
    private string BuildHeadlinePrompt(CopyGenerationRequest request)
    {
        var maxChars = request.Platform switch
        {
            DppPlatform.Instagram => 40,
            DppPlatform.GoogleSearch => 30,
            _ => request.MaxCharacters ?? 40
        };

        return $"""
            Generate {request.VariationCount} compelling ad headlines:
            Product: {request.ProductName}
            {(request.ProductDescription != null ? $"Description: {request.ProductDescription}" : "")}
            {(request.TargetAudience != null ? $"Target Audience: {request.TargetAudience}" : "")}
            {(request.Objective.HasValue ? $"Campaign Objective: {request.Objective}" : "")}
            {(request.Tone != null ? $"Tone: {request.Tone}" : "")}
            {(request.Keywords?.Count > 0 ? $"Include keywords: {string.Join(", ", request.Keywords)}" : "")}

            Requirements:
            - Maximum {maxChars} characters each
            - Attention-grabbing and relevant
            - Platform: {request.Platform ?? DppPlatform.Instagram}

            Provide only the headlines, one per line, without numbering.
            """;
    }

    /// <summary>
    /// Same scheme as the headline limits, with 125 for Instagram and 90 for GoogleSearch. Keywords
    /// are not added to this prompt.
    /// </summary>
    private string BuildDescriptionPrompt(CopyGenerationRequest request)
    {
        var maxChars = request.Platform switch
        {
            DppPlatform.Instagram => 125,
            DppPlatform.GoogleSearch => 90,
            _ => request.MaxCharacters ?? 125
        };

        return $"""
            Generate {request.VariationCount} compelling ad descriptions:
            Product: {request.ProductName}
            {(request.ProductDescription != null ? $"Description: {request.ProductDescription}" : "")}
            {(request.TargetAudience != null ? $"Target Audience: {request.TargetAudience}" : "")}
            {(request.Objective.HasValue ? $"Campaign Objective: {request.Objective}" : "")}
            {(request.Tone != null ? $"Tone: {request.Tone}" : "")}

            Requirements:
            - Maximum {maxChars} characters each
            - Highlight key benefits
            - Include a call to action
            - Platform: {request.Platform ?? DppPlatform.Instagram}

            Provide only the descriptions, one per line, without numbering.
            """;
    }

    /// <summary>
    /// Returns the post, headline and description limits for each platform; only MaxChars is read
    /// in this class.
    /// </summary>
    private static (int MaxChars, int MaxHeadline, int MaxDescription) GetPlatformCharacterLimits(DppPlatform platform)
    {
        return platform switch
        {
            DppPlatform.Instagram => (2200, 40, 125),
            DppPlatform.GoogleSearch => (5000, 30, 90),
            DppPlatform.Reddit => (40000, 300, 500),
            DppPlatform.YouTube => (5000, 100, 500),
            _ => (2000, 50, 150)
        };
    }

    #endregion
}
